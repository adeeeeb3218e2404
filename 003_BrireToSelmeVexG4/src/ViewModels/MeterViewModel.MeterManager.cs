/*
 * Supports a meter's web page and transfers by resolving the meter's time zone, converting zone
 * ids between IANA and Windows naming through NodaTime's TZDB data, resolving host names, and
 * encoding credentials carried in page messages before they are posted to the meter's SDK
 * endpoints. Cloud-storage setups are turned into rclone configurations and returned to the page
 * as script calls. File transfers run through meterModel: downloads go over HTTP, and uploads
 * follow a start, send-blocks, close sequence that shares a key issued by the meter.
 */
using BrireTo.SelmeVex.G4.Core;
using BrireTo.SelmeVex.G4.Models;
using BrireTo.SelmeVex.G4.Utilities;
using BrireTo.SelmeVex.LDCommon.Core;
using BrireTo.SelmeVex.LDCommon.Utilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NodaTime;
using NodaTime.TimeZones;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace BrireTo.SelmeVex.G4.ViewModels
{
    public partial class MeterViewModel : BaseViewModel
    {
        public static readonly bool HideCancelButton = true;

        public static readonly uint FileListPageSize = 500;

        public static readonly uint MinStableDeltaCount = 30;

        private static readonly Random randomNum = new Random();

        /// <summary>
        /// Fills the ref values from the meter's system properties when they are loaded, with a
        /// missing hour or minute correction read as 0. When the properties are null, the caller's
        /// values are kept. A blank zone name, from either source, is replaced by the host's
        /// default TZDB id.
        /// </summary>
        private void GetMeterZoneInfo(ref string tmz, ref int tmzHrs, ref int tmzMin)
        {
            var localDateTime = LocalDateTime.FromDateTime(DateTime.Now);
            // The host's TZDB default zone is the fallback id used below.
            var zone = DateTimeZoneProviders.Tzdb.GetSystemDefault();
            var zonedDateTime = localDateTime.InZoneLeniently(zone);

            if (meterModel.jSystemProperties != null)
            {
                tmz = meterModel.jSystemProperties["TAG_TIME_ZONE"]?.ToString() ?? "";
                tmzHrs = (int?)meterModel.jSystemProperties["TAG_TIMEZONECORRECTION_HRS"] ?? 0;
                tmzMin = (int?)meterModel.jSystemProperties["TAG_TIMEZONECORRECTION_MIN"] ?? 0;
            }

            if (string.IsNullOrWhiteSpace(tmz))
            {
                tmz = zone.Id;
            }

            return;
        }

        /// <summary>
        /// The UTC aliases listed here map straight to "UTC". Any other id is expanded to every
        /// TZDB id sharing its canonical form, and the first Windows mapping entry for territory
        /// "001" that lists any of them wins. With no match the result is null.
        /// </summary>
        public string IanaToWindowsZoneId(string ianaZoneId)
        {
            string windowsZoneId = null;

            if (new[] { "Etc/UTC", "Etc/UCT", "Etc/GMT", "UTC" }.Contains(ianaZoneId, StringComparer.Ordinal))
            {
                windowsZoneId = "UTC";
            }
            if (string.IsNullOrEmpty(windowsZoneId))
            {
                var source = TzdbDateTimeZoneSource.Default;

                // CanonicalIdMap maps every known id, canonical ones included, to its canonical
                // id, so this collects all aliases of the input when the input is canonical.
                var possibleZones = source.CanonicalIdMap.Where(x => x.Value == ianaZoneId).Select(x => x.Key);

                // An alias input adds its canonical id and itself, so a lookup by alias can still
                // reach the mapping entry listed under the canonical id.
                if (source.CanonicalIdMap.ContainsKey(ianaZoneId))
                {
                    possibleZones = possibleZones.Concat(new[] { source.CanonicalIdMap[ianaZoneId], ianaZoneId });
                }

                var win = source.WindowsMapping.MapZones
                    .FirstOrDefault(mapZone => mapZone.TzdbIds.Any(possibleZones.Contains) && String.Equals(mapZone.Territory, "001", StringComparison.Ordinal));
                windowsZoneId = win?.WindowsId;
            }
            return windowsZoneId;
        }

        /// <summary>
        /// "UTC" maps directly to "Etc/UTC". Other ids go through the primary Windows mapping and
        /// are then canonicalised. An unknown Windows id returns null, and a null argument throws
        /// at the Equals call.
        /// </summary>
        public string WindowsToIanaZoneId(string windowsZoneId)
        {
            string ianaZoneId = null;
            if (windowsZoneId.Equals("UTC", StringComparison.Ordinal))
            {
                ianaZoneId = "Etc/UTC";
            }
            if (string.IsNullOrEmpty(ianaZoneId))
            {
                var source = TzdbDateTimeZoneSource.Default;
                var windowsMapping = source.WindowsMapping.PrimaryMapping;
                windowsMapping.TryGetValue(windowsZoneId, out var ianaCanonicalZoneId);
                ianaZoneId = ianaCanonicalZoneId != null
                    ? source.CanonicalIdMap[ianaCanonicalZoneId]
                    : null;
                if (ianaZoneId != null)
                {
                    var altName = string.Empty;
                    // Where IanaToAltIanaMap has an entry, its name replaces the canonical one.
                    ianaZoneId = IanaToAltIanaMap.TryGetValue(ianaZoneId, out altName) ? altName : ianaZoneId;
                }
            }
            return ianaZoneId;
        }

        /// <summary>
        /// A literal address of any family is returned as parsed. Otherwise the name is resolved
        /// and the first IPv4 address is returned. A name with no IPv4 entry, or any resolver
        /// exception, yields null.
        /// </summary>
        public static IPAddress DoDNSLookup(string ipAddress)
        {
            IPAddress address = null;
            try
            {
                if (!IPAddress.TryParse(ipAddress, out address))
                {
                    IPHostEntry ip = Dns.GetHostEntry(ipAddress);
                    foreach (IPAddress addr in ip.AddressList)
                    {
                        if (addr.AddressFamily == AddressFamily.InterNetwork)
                        {
                            address = addr;
                            break;
                        }
                    }
                }
            }
            catch { }
            return address;
        }

        /// <summary>
        /// Messages carry their values as "(ssid:password)". The ssid runs from after the first '('
        /// up to the next ':', and the password runs from after the first ':' in the whole message
        /// up to the next ')'. For example, "AddWifi(Net:a:b)" gives ssid "Net" and password "a:b".
        /// </summary>
        public void InterposeEncryption(string message, Action<string> callback)
        {
            JObject jsonObject;
            byte[] bytes = null;
            var ssid = "";
            var pw = "";

            if (message.IndexOf('(') >= 0)
            {
                ssid = message.Substring(message.IndexOf('(') + 1);
                if (ssid.IndexOf(':') >= 0)
                {
                    ssid = ssid.Substring(0, ssid.IndexOf(':'));
                }
            }
            if (message.IndexOf(':') >= 0)
            {
                pw = message.Substring(message.IndexOf(':') + 1);
                if (pw.IndexOf(')') >= 0)
                {
                    pw = pw.Substring(0, pw.IndexOf(')'));
                }
            }

            // JsonConvert.ToString quotes and escapes both values, so an ssid or password
            // containing quotes still forms valid JSON. The result is reported to the page as
            // either a network refresh or an alert, and a null callback is tolerated.
            if (message.Contains("AddWifi"))
            {
                // On this model, the password is first passed through the local setup manager's
                // encode endpoint, and the value it returns is what gets posted.
                if (Is831C)
                {
                    pw = meterModel.GetBase64String("localhost", App.SetupManagerPort, "/sdk?func=encode&b64=true", pw);
                }
                var loginStr = "{\"ssid\":" + JsonConvert.ToString(ssid) + ", \"password\":" + JsonConvert.ToString(pw) + "}";
                bytes = System.Text.Encoding.UTF8.GetBytes(loginStr);
                if (meterModel.GetJSON("/sdk?func=AddWifi", bytes, "Success", out jsonObject))
                {
                    if (callback != null)
                    {
                        callback("setupNets();");
                    }
                    return;
                }
                else
                {
                    if (callback != null)
                    {
                        callback("alert(\"Error adding WiFi.\");");
                    }
                    return;
                }
            }

            // Neither property branch reports back to the page, and the GetJSON result is ignored.
            // A SendProperty message naming neither tag does nothing.
            if (message.Contains("SendProperty"))
            {
                // The SFTP password is rclone-encrypted, while the SMTP password below goes
                // through the encode endpoint. Each is posted as ASCII bytes under its own fixed
                // tag id and type.
                if (message.Contains("TAG_SFTP_PASSWORD"))
                {
                    pw = Utilities.RClone.EncryptPassword(pw);
                    bytes = System.Text.Encoding.ASCII.GetBytes(pw);
                    meterModel.GetJSON(string.Format("/sdk?func=setproperty&tagid={0}&type={1}", 1179930676u, 6u), bytes, "Success", out jsonObject);
                    return;
                }

                if (message.Contains("TAG_SMTP_PASSWORD"))
                {
                    pw = meterModel.GetBase64String("localhost", App.SetupManagerPort, "/sdk?func=encode&b64=true", pw);
                    bytes = System.Text.Encoding.ASCII.GetBytes(pw);
                    meterModel.GetJSON(string.Format("/sdk?func=setproperty&tagid={0}&type={1}", 1162693684u, 12u), bytes, "Success", out jsonObject);
                    return;
                }
            }

            else if (message.Contains("SendTestEmail"))
            {
                // Reached only when the message lacks "SendProperty". The password field of the
                // message holds the whole email JSON. When that text fails to parse, nothing is
                // sent and the page gets no callback. An empty password leaves the JSON unchanged
                // apart from its compact re-serialisation.
                JObject jEmailObject = null;
                try
                {
                    jEmailObject = JObject.Parse(pw);
                    pw = (string)jEmailObject["password"];
                }
                catch { jEmailObject = null; }

                if (jEmailObject != null)
                {
                    if (!string.IsNullOrEmpty(pw))
                    {
                        jEmailObject["password"] = meterModel.GetBase64String("localhost", App.SetupManagerPort, "/sdk?func=encode&b64=true", pw);
                    }
                    pw = jEmailObject.ToString(Formatting.None);
                    bytes = System.Text.Encoding.ASCII.GetBytes(pw);
                    if (meterModel.GetJSON("/sdk?func=sendtestemail", bytes, "Success", out jsonObject))
                    {
                        callback("testEmailStatus()");
                        return;
                    }
                    else
                    {
                        callback("sendTestEmailFail()");
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// "ValidateCloud:" is followed by JSON naming the storage: {"type":"sftp", "host", "user",
        /// "password", "port"}, {"type":"dropbox"} (signed in through AuthenticateDialog) or
        /// {"type":"drive"}. The page gets the rclone configuration of that storage, or null when
        /// it could not be set up.
        /// </summary>
        public static void ValidateCloud(string json, Action<string> callback)
        {
            string config = null;
            try
            {
                JObject cloud = JObject.Parse(json);
                // The type is matched case-insensitively. A missing or unknown type leaves config
                // null without an error.
                switch (((string)cloud["type"] ?? string.Empty).ToLower())
                {
                    case "sftp":
                        // The SFTP password is rclone-encrypted before it reaches the
                        // configuration.
                        config = RClone.ConfigureSFTP((string)cloud["host"], (string)cloud["user"], RClone.EncryptPassword((string)cloud["password"]), (string)cloud["port"]);
                        break;
                    case "dropbox":
                        config = RClone.ConfigureDropBox();
                        break;
                    case "drive":
                        config = RClone.ConfigureGoogleDrive();
                        break;
                }
            }
            catch (Exception ex)
            {
                // A parse or configuration exception is logged and leaves config null. The
                // callback below still runs, so the page always gets a cloudValidated call, with a
                // JSON null in that case.
                LogFile.WriteLog("ValidateCloud: " + ex.Message);
            }
            callback(string.Format("cloudValidated({0});", JsonConvert.ToString(config)));
        }

        /// <summary>
        /// Both names are reduced to bare file names before the type-specific paths and extensions
        /// are applied. Only EventTriggers can start a transfer, so the other types return without
        /// doing anything.
        /// </summary>
        public async Task TransferFile(bool upload, VerbatimTransferFileType type, string remoteFileName, string localFileName)
        {
            var transfer = false;
            var remote = Path.GetFileNameWithoutExtension(remoteFileName);
            var local = Path.GetFileNameWithoutExtension(localFileName);
            switch (type)
            {
                case VerbatimTransferFileType.EventTriggers:
                    remote += ".et_s";
                    local = Path.Combine(App.DefAppPath, "mnt", "settng", local);
                    local += ".et_s";
                    // The check uses the original local name. For example, remote "x/trig.s" and
                    // local "y/trig.s" become "trig.et_s" and DefAppPath/mnt/settng/trig.et_s,
                    // with transfer set to true. A local name with any other extension skips the
                    // transfer.
                    transfer = Path.GetExtension(localFileName) == ".s";
                    break;

                case VerbatimTransferFileType.MeasurementProperties:
                    break;

                case VerbatimTransferFileType.Data:
                    break;

                case VerbatimTransferFileType.Firmware:
                    break;
            }
            if (transfer)
            {
                if (upload)
                {
                    await UploadFileVerbatim(type, remote, local);
                }
                else
                {
                    await DownloadFileVerbatim(type, remote, local);
                }
            }
        }

        private async Task DownloadFileVerbatim(VerbatimTransferFileType type, string remoteFileName, string localFileName)
        {
            try
            {
                // The size of an existing local copy, or 0 when there is none, goes into the
                // request. WebClient writes the response to localFileName, and any exception is
                // only printed.
                long? filesize = 0;
                if (File.Exists(localFileName))
                {
                    var fileInfo = new FileInfo(localFileName);
                    filesize = fileInfo.Length;
                }
                var wc = new WebClient
                {
                    BaseAddress = String.Format("http://{0}:{1}", meterModel.IpAddress, meterModel.DownloadPort)
                };
                await wc.DownloadFileTaskAsync($"/v2/sdk?func=download&type={(int)type}&filename={remoteFileName}&filesize={filesize}", localFileName);
            }
            catch (Exception e) { Console.WriteLine(e.StackTrace); }
        }

        /// <summary>
        /// Opens the local file and streams it through Upload. A missing file, or any failure
        /// inside Upload, including a divide by zero from a zero block size, ends in the catch and
        /// is only printed.
        /// </summary>
        private async Task UploadFileVerbatim(VerbatimTransferFileType type, string remoteFileName, string localFileName)
        {
            try
            {
                if (File.Exists(localFileName))
                {
                    var fileInfo = new FileInfo(localFileName);
                    var filesize = fileInfo.Length;
                }
                using (var sourceStream = File.Open(localFileName, FileMode.Open))
                {
                    try
                    {
                        await Upload(type, remoteFileName, sourceStream);
                    }
                    finally
                    {
                        sourceStream.Close();
                    }
                }
            }
            catch (Exception e) { Console.WriteLine(e.StackTrace); }
        }

        /// <summary>
        /// Runs on the thread pool. The start response supplies blockSize, key, and an optional
        /// "streams" count, which defaults to 1 and sets how many blocks may be in flight at once.
        /// If the start request fails, nothing further is sent.
        /// </summary>
        private async Task Upload(VerbatimTransferFileType type, string remoteName, Stream source)
        {
            await Task.Run(() =>
            {
                var fileSize = source.Length;
                var srcOffset = source.Position;
                var blockNum = 0;
                if (meterModel.GetJSON($"/v2/sdk?func=upload&stage=start&filename={remoteName}&type={(int)type}&fileSize={fileSize}", "blockSize", out var jresp))
                {
                    var blockSize = (int)jresp["blockSize"];
                    var blocks = jresp["streams"] == null ? 1 : (int?)jresp["streams"] ?? 1;
                    // This is a ceiling division. For example, 1,000,000 bytes with a 65,536-byte
                    // block gives 15 full blocks plus a 16,960-byte remainder, so 16 blocks.
                    var nBlocks = (int)(fileSize / blockSize);
                    var key = (int)jresp["key"];
                    if ((fileSize % blockSize) != 0)
                    {
                        nBlocks++;
                    }
                    // The queue is a buffer pool: taking a buffer limits concurrent sends, and
                    // each send callback puts its buffer back so the loop can continue.
                    var buffers = new ConcurrentQueue<byte[]>();
                    for (var i = 0; i < blocks; i++)
                    {
                        buffers.Enqueue(new byte[blockSize]);
                    }
                    while (blockNum < nBlocks)
                    {
                        if (!buffers.IsEmpty)
                        {
                            if (buffers.TryDequeue(out var buffer))
                            {
                                // Offsets are measured from the stream's starting position, and
                                // block n begins n × blockSize bytes after it.
                                source.Seek(srcOffset + (blockNum * blockSize), SeekOrigin.Begin);
                                var count = source.Read(buffer, 0, buffer.Length);
                                if (count > 0)
                                {
                                    // The final short block is sent as a trimmed copy, while the
                                    // full-size buffer is the one returned to the pool. A
                                    // zero-byte read returns the buffer at once, and blockNum
                                    // still advances.
                                    var trimmedBuffer = (count < buffer.Length ? buffer.Take(count).ToArray() : buffer);
                                    meterModel.GetJSONAsync($"/v2/sdk?func=upload&stage=send&key={key}&blockNum={blockNum}", trimmedBuffer, "blockNum", res =>
                                    {
                                        buffers.Enqueue(buffer);
                                    });
                                }
                                else
                                {
                                    buffers.Enqueue(buffer);
                                }
                                blockNum++;
                            }
                        }
                        else
                        {
                            Task.Delay(10).Wait();
                        }
                    }
                    // Close is issued once every block has been queued and every send callback
                    // has returned its buffer.
                    while (buffers.Count < blocks)
                    {
                        Task.Delay(10).Wait();
                    }
                    meterModel.GetJSONAsync($"/v2/sdk?func=upload&stage=close&key={key}", "blockCount", res =>
                    {
                    });
                }
            });
        }
    }
}
