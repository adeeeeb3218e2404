/*
 * Wraps one meter's HTTP interface: model checks made on substrings of the Model string, requests
 * sent to the host at IpAddress and DownloadPort, and the JSON or raw bytes that come back. Most
 * request paths go through SendCommandToHld or SendCommandToHldAsync. Those pick GET or POST by
 * whether a body is given, and they send, and refresh, the SessionCookie taken from earlier
 * replies. GetJSON, CallSdkSync and the task wrappers turn reply bytes into JObjects and LDError
 * codes. StreamDownload pulls a file in MAX_BLOCK_SIZE reads with resume and retry, reporting to a
 * DownloadStatusUpdate callback that can cancel by returning false. Property fetches are gated by
 * flagRefreshSettings, and GenerateDownloadFileName builds unique local paths from a token
 * pattern.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using BrireTo.SelmeVex.G4.Dialogs;
using BrireTo.SelmeVex.G4.Utilities;
using BrireTo.SelmeVex.LDCommon.Core;
using BrireTo.SelmeVex.LDCommon.Legacy;
using BrireTo.SelmeVex.LDCommon.Properties;
using BrireTo.SelmeVex.LDCommon.Utilities;
using Newtonsoft.Json.Linq;


namespace BrireTo.SelmeVex.G4.Models
{
	/// <summary>
	/// Holds connection settings, the session cookie and cached property JSON for one meter.
	/// SessionCookie and the two property objects are written from thread-pool callbacks as well as
	/// from the calling thread.
	/// </summary>
	public class MeterModel : IMeter
    {
        /// <summary>
        /// Bytes asked for per read in StreamDownload (100 KiB), and the unit to which a resumed
        /// download is rolled back.
        /// </summary>
        public const int MAX_BLOCK_SIZE = 102400;
        /// <summary>
        /// Retry budget used twice: the number of attempts in a row without data that
        /// StreamDownload allows, and the number of pollDownload tries in PrepareDownload.
        /// </summary>
        public const int TIMEOUT_CNT = 20;
        /// <summary>
        /// DownloadCancelled is an alias holding the same value as Cancelled. StreamDownload never
        /// reports DownloadTimedOut itself; GetDownloadFile puts it in place of Fail.
        /// </summary>
        public enum DownloadState { Starting, Restarting, Downloading, Done, Fail, Cancelled, Waiting, DownloadCancelled = Cancelled, DownloadTimedOut }
        /// <summary>
        /// Progress callback for downloads; a false return asks StreamDownload to cancel.
        /// bytesDownloaded is the count written to the output so far, and error carries an HLD
        /// result code where one is known.
        /// </summary>
        public delegate bool DownloadStatusUpdate(DownloadState state, int bytesDownloaded, LDError error);
        /// <summary>
        /// In this class only TCPIP is tested, in GetJSON, to choose the message for a reply that
        /// has no result code.
        /// </summary>
        public enum ConnectionTypes
        {
            //NOTE: Make sure changing these values doesn't screwup the logic of refreshing rootpage...
            Offline, Direct, USB, TCPIP, Serial, Analog
        }
        /// <summary>
        /// Raised by KillAudioStream when a stream end is not absorbed by the resilience count.
        /// </summary>
        public event EventHandler<AudioStreamKillCause> AudioStreamEnded;

        public int fileDownloadStatus;
        /// <summary>
        /// SysProperties object from the last successful getdata id 200 call in
        /// GetSystemProperties. It stays null until such a call succeeds, and StoreCommand reads
        /// the file extension from it.
        /// </summary>
        public JObject jSystemProperties;
        /// <summary>
        /// MeasProperties object from the last successful getdata id 100 call in
        /// GetMeasurementProperties. StoreCommand reads file name tags from it.
        /// </summary>
        public JObject jMeasurementProperties;

        public string Loopback = "localhost";
        /// <summary>
        /// Port of the meter's HTTP host. In every URL built here, 443 selects https and any other
        /// value selects http.
        /// </summary>
        public int DownloadPort { get; set; }
        /// <summary>
        /// Base URL (scheme, host and port) used by StreamDownload and the calibration readers. The
        /// readers fill it from IpAddress and DownloadPort when it is empty, but StreamDownload
        /// uses it as it stands.
        /// </summary>
        public string HttpLdRootUri { get; set; }

        


        public string IpAddress { get; set; }
        /// <summary>
        /// Taken from the most recent reply that has a Set-Cookie header, and added as a Cookie
        /// header to every later request built here.
        /// </summary>
        public string SessionCookie { get; private set; } = null;
        public int State { get; set; } //meter's connection state

        public bool InterfaceOpen { get; set; }

        /// <summary>
        /// Tested by IsMTEOneMeter and StoreCommand, apart from the Model string that the other Is
        /// checks use.
        /// </summary>
        public MeterType MeterType { get; set; }
        public string Model { get; set; }
        public string Preamp { get; set; }
        public string SerialNumber { get; set; }
        /// <summary>
        /// Selects which property sets the next fetch will actually request. Each fetch clears its
        /// own bit before sending, so later calls return at once until the bit is set again, as
        /// StoreCommand does. Both bits start set, so the first fetch of each kind goes out.
        /// </summary>
        public RefreshSettingsFlags flagRefreshSettings = RefreshSettingsFlags.Measurement | RefreshSettingsFlags.System;

        public ConnectionTypes ConnectionType { get; set; }
        public JObject PageStatusObject { get; set; }

        /// <summary>
        /// When true, StreamDownload sleeps 250 ms before each block read.
        /// </summary>
        public bool MeterIsStreamingAudio { get; set; } = false; // needed to know when we expect to potentially pause data flow

        //This property is used in order to manage data on sub folders.
        public int CatalogID { get; set; }

        bool _streamingAudio;
        int _streamingAudioResiliance = 0;  // Sometimes the app needs to re-try after being restarted.  This sets up resiliance.
        public bool StreamingAudio     // Is this meter streaming audio important to the user?
        {
            get { return _streamingAudio; }
            // Only a real change resets the resilience count. Switching on grants one absorbed
            // nice stream end, and switching off removes it. Assigning the current value again
            // leaves a spent count as it is.
            set
            {
                if (_streamingAudio != value)
                {
                    _streamingAudio = value;
                    if (_streamingAudio)
                        _streamingAudioResiliance = 1;
                    else
                        _streamingAudioResiliance = 0;
                }
            }
        }

        /// <summary>
        /// Model starts as an empty string, so the Is checks return false instead of failing before
        /// the model is known.
        /// </summary>
        public MeterModel(int catalogId = 0)
        {
            IgnoreBadCertificates();
            Model = "";
            this.CatalogID = catalogId;
        }

        /// <summary>
        /// The model checks are substring tests, and this one is case-sensitive. A model string
        /// containing 831C also passes this test, which is why Is831A excludes Is831C.
        /// </summary>
        public bool Is831()
        {
            bool f831 = this.Model.Contains("831");
            return f831;
        }

        public bool Is831A()
        {
            return this.Is831() && !this.Is831C();
        }

        public bool Is831C()
        {
            return this.Model.Contains("831C");
        }

        /// <summary>
        /// Case-sensitive: only the exact letters LxT match.
        /// </summary>
        public bool IsLxT()
        {
            return this.Model.Contains("LxT");
        }

        /// <summary>
        /// Upper-cases the model before looking for SE, so any casing matches, but only after the
        /// case-sensitive LxT test has passed.
        /// </summary>
        public bool IsLxTSE()
        {
            return this.IsLxT() && this.Model.ToUpper().Contains("SE");
        }

        /// <summary>
        /// Upper-cases first, so hvm in any casing matches.
        /// </summary>
        public bool IsHVM()
        {
            return this.Model.ToUpper().Contains("HVM");
        }

        /// <summary>
        /// True for the whole 831 family, 831C included, or for any LxT variant.
        /// </summary>
        public bool IsSLM() { return Is831() || IsLxT(); }

        /// <summary>
        /// Needs HVM in any casing plus the digits 100 anywhere in the model string.
        /// </summary>
        public bool IsHVM100()
        {
            return IsHVM() & this.Model.Contains("100");
        }

        public bool IsHVM200()
        {
            return IsHVM() & this.Model.Contains("200");
        }

        /// <summary>
        /// Reads exactly ContentLength bytes, decodes them as UTF-8 and parses a JObject. A short
        /// stream or any read exception returns DataRequestFailure. A parse failure returns
        /// JsonParseFailure and leaves json null. Otherwise the reply's ResultCode member becomes
        /// the return value, so the JSON is expected to have one. StreamDownload uses this when the
        /// download reply turns out to be JSON.
        /// </summary>
        public LDError ParseJsonResponse(WebResponse response, out JObject json)
        {
            json = null;

            //Read the whole result and parse
            byte[] buffer = new byte[response.ContentLength];
            string jsonString;

            try
            {
                using (Stream stream = response.GetResponseStream())
                {
                    int receiveCnt = 0;
                    while (receiveCnt < response.ContentLength)
                    {
                        int cnt = stream.Read(buffer, receiveCnt, (int)(response.ContentLength - receiveCnt));
                        // A Read result of 0 means the stream closed before the declared length
                        // arrived.
                        if (cnt == 0)
                            return LDError.LDERR_DataRequestFailure;

                        receiveCnt += cnt;
                    }
                }
            }
            catch
            {
                return LDError.LDERR_DataRequestFailure;
            }

            jsonString = System.Text.Encoding.UTF8.GetString(buffer);
            try
            {
                json = JObject.Parse(jsonString);
            }
            catch (Exception e)
            {
                return LDError.LDERR_JsonParseFailure;
            }
            return (LDError)(int)(json["ResultCode"]);
        }

        /// <summary>
        /// Streams a file from the meter in blocks of MAX_BLOCK_SIZE at a time.  allows for download 
        /// resume in the event of a failure/cancelation.  It is up to the caller to ensure that the
        /// target LDBin file is trimmed to the proper length before subsequent resume attempts.
        /// <seealso cref="PrepareDownload(int, int, int, out int)"/>
        /// </summary>
        /// <param name="fileIndex">File Index</param>
        /// <param name="fileSize">File Size</param>
        /// <param name="outStream">Download File Stream</param>
        /// <param name="updateProgressBar">Callback method to check progress and update progress bar</param>
        /// <returns>Task to Start</returns>
        public Task StreamDownload(int fileIndex, UInt32 fileSize, Stream outStream, DownloadStatusUpdate updateProgressBar)
        {
            // The task is created cold and started just before the method returns, so the caller
            // gets a running task. The loop runs on one thread-pool thread. The response callback
            // and the asynchronous progress calls run on other pool threads and share the cancel,
            // waiting, failed and response variables with it. updateProgressBar is never
            // marshalled to the UI thread here.
            Task task = new Task(() =>
            {
                // Keeps the position the caller left the output stream at, so every resume offset
                // is measured from there.
                long position = outStream.Position;
                int bytesDownloaded = 0;
                // Each pass of the outer loop costs one. Each successful block read refills the
                // count to TIMEOUT_CNT, so only 20 passes in a row without data end the download.
                int retryCnt = TIMEOUT_CNT;
                // 30 s, applied both to getting the response and to each read of its stream.
                int downloadTimeout = 30 * 1000;
                WebResponse response = null;

                // A pass ends with a return when the file is done, when the download is cancelled,
                // or when HLD answers with JSON. A failed connect or an exception loops back to
                // resume from the last whole block. A fileSize of 0 never enters the loop and goes
                // straight to the Fail report below.
                while (retryCnt-- > 0 && bytesDownloaded < fileSize)
                {
                    try
                    {
                        LDError error = LDError.LDERR_NoError;
                        string url;

                        // The first attempt asks for the whole file from offset 0. Every later
                        // attempt with data already received takes the resume branch.
                        if (bytesDownloaded == 0)
                        {
                            url = $"{HttpLdRootUri}/download?index={fileIndex}&size={fileSize}&offset=0";
                        }
                        else
                        {
                            //Check for sanity, to make sure that we have the right place in the file stream where the bytes got received
                            long restartLocation = outStream.Position;

                            if (restartLocation != bytesDownloaded)
                                LogFile.WriteLog($"While downloading the Position:{restartLocation} didn't equal bytes downloaded: {bytesDownloaded}");

                            // restart just after the last MAX_BLOCK_SIZE multiple where we got a response for
                            if (bytesDownloaded > MAX_BLOCK_SIZE)
                            {
                                // Rolls back to the start of the block that holds the last byte
                                // received. Example: after 250000 bytes, (249999)/102400 = 2, so
                                // the download restarts at 204800. After exactly 204800 bytes the
                                // index is 1, so it restarts at 102400. Any count up to 102400
                                // restarts at 0.
                                int blockIndex = (bytesDownloaded - 1) / MAX_BLOCK_SIZE;   //find the largest block index where there is an incomplete block
                                                                                           //assume there may already be a partial block in the file
                                bytesDownloaded = MAX_BLOCK_SIZE * blockIndex;
                            }
                            else
                                bytesDownloaded = 0;
                            

                            //NOTE: This resume mechanism relies on the object stream being opened for append and we roll the results to an integer MAX_BLOCK_SIZE
                            outStream.Position = bytesDownloaded + position;       //Go to the last good block.  
                            JObject temp = null;
                            // The result is ignored. This goes through GetJSON to IpAddress and
                            // DownloadPort rather than through HttpLdRootUri.
                            GetJSON($"/sdk?func=enddownload&downloadsessionid=0", "Success", out temp);             //Simulate an endDownload to release HLD locks and buffers

                            url = $"{HttpLdRootUri}/download?index={fileIndex}&size={fileSize}&offset={bytesDownloaded}&state=1";         //Resume DL
                        }

                        // Each attempt uses a new request, which carries the session cookie when
                        // one has been captured.
                        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                        request.Timeout = downloadTimeout;
                        if (!string.IsNullOrEmpty(this.SessionCookie))
                            request.Headers.Add("Cookie", this.SessionCookie);

                        // These two progress calls ignore the return value. Cancellation is
                        // checked only while waiting for the response and between blocks.
                        if (bytesDownloaded > 0)
                            updateProgressBar(DownloadState.Restarting, 0, error);
                        else
                            updateProgressBar(DownloadState.Starting, 0, error);

                        bool cancel = false;
                        bool waiting = true;
                        bool failed = false;

                        // The response arrives in this callback. On a WebException the request is
                        // aborted and failed is set so the outer loop tries again. waiting is
                        // cleared last, so the poll loop below does not move on before response or
                        // failed has been assigned.
                        IAsyncResult ia = request.BeginGetResponse((IAsyncResult state) =>
                        {
                            try
                            {
                                response = request.EndGetResponse(state);
                            }
                            catch (WebException)
                            {
                                request.Abort();
                                failed = true;
                            }

                            waiting = false;
                        }, request);

                        const int WAIT_TIMEOUT_MS = 1000;
                        int waitingMs = 0;

                        // Polls about once per second until the callback has finished. For the
                        // first four polls the caller sees Starting with 0 bytes, and after that
                        // Waiting with the bytes received so far. A false return from either call
                        // stops the wait and cancels the download.
                        while (!cancel && (!ia.IsCompleted || waiting))
                        {
                            ia.AsyncWaitHandle.WaitOne(WAIT_TIMEOUT_MS);
                            waitingMs += WAIT_TIMEOUT_MS;
                            if (!ia.IsCompleted)
                            {
                                if (waitingMs < 5000)
                                    cancel = !updateProgressBar(DownloadState.Starting, 0, error);
                                else
                                    cancel = !updateProgressBar(DownloadState.Waiting, bytesDownloaded, error);
                            }
                        }

                        // A failed connect costs one retry. bytesDownloaded is unchanged, so the
                        // next pass starts from the same place, or rolls back again if data had
                        // arrived.
                        if (failed)
                            continue;

                        if (cancel)
                        {
                            updateProgressBar(DownloadState.Cancelled, bytesDownloaded, error);
                            try
                            {
                                request.Abort();
                            }
                            catch
                            {
                            }
                            return;
                        }

                        // A JSON body instead of file data means HLD refused the request. Its
                        // ResultCode is passed on with Fail, and the task ends without retrying.
                        if (response.Headers["Content-Type"].Contains("json"))
                        {
                            JObject json;
                            error = ParseJsonResponse(response, out json);
                            updateProgressBar(DownloadState.Fail, 0, error);
                            return;
                        }

                        using (Stream inData = response.GetResponseStream())
                        {
                            // One block-sized buffer is reused. Each read asks for a block or the
                            // rest of the file, whichever is smaller, and may return fewer bytes.
                            byte[] responseData = new byte[MAX_BLOCK_SIZE];
                            IAsyncResult progressResult = null;
                            inData.ReadTimeout = downloadTimeout;
                            // A response without a positive ContentLength skips the loop and goes
                            // straight to the Done report below.
                            while (bytesDownloaded < fileSize && response.ContentLength > 0)
                            {
                                int bytesToDownload = (int)Math.Min(MAX_BLOCK_SIZE, fileSize - bytesDownloaded);

                                // NOTE: This pauses the downloader to make sure data can properly flow.
                                if (MeterIsStreamingAudio)
                                    Thread.Sleep(250);

                                int bytesRead = inData.Read(responseData, 0, bytesToDownload);
                                // An early end of stream is turned into an exception, so the catch
                                // below closes the response and the outer loop resumes from the
                                // last whole block.
                                if (bytesRead == 0)
                                    // The stream ended before the whole file arrived... restart from the last good block
                                    throw new IOException("Stream ended before the full file was received.");
                                else
                                {
                                    outStream.Write(responseData, 0, bytesRead);
                                    retryCnt = TIMEOUT_CNT;
                                    bytesDownloaded += bytesRead;
                                }

                                // Progress goes out asynchronously so a slow callback does not
                                // stall the transfer. A new call starts only after the previous
                                // one has completed, so counts in between are never reported. A
                                // false result sets cancel, which is seen after a later block.
                                if (progressResult == null || progressResult.IsCompleted)
                                {
                                    progressResult = updateProgressBar.BeginInvoke(DownloadState.Downloading, bytesDownloaded, error, (r) => 
                                    {
                                        cancel = !updateProgressBar.EndInvoke(r);
                                    }, null);
                                }

                                if (cancel)
                                {
                                    updateProgressBar(DownloadState.Cancelled, bytesDownloaded, error);
                                    return;
                                }
                            }

                            // Done is reported whenever the read loop ends without a cancel. Only
                            // a complete file ends the task here; otherwise the outer loop makes
                            // another attempt.
                            updateProgressBar(DownloadState.Done, bytesDownloaded, error);

                            if (bytesDownloaded >= fileSize)
                                return;
                        }
                    }
                    catch (Exception e)
                    {
                        // Any exception, including a read timeout or the early-end IOException,
                        // asks the caller whether to go on. A false answer ends with Cancelled and
                        // LDERR_DownloadCancelled; otherwise the loop resumes from the last whole
                        // block.
                        string infoMsg = $"Error: {e.Message}";
                        if (response != null) response.Close();
                        if (!updateProgressBar(DownloadState.Restarting, bytesDownloaded, 0))
                        {
                            updateProgressBar(DownloadState.Cancelled, bytesDownloaded, LDError.LDERR_DownloadCancelled);
                            return;
                        }
                    }
                }
                // Reached when the retry budget runs out, or at once for an empty fileSize.
                updateProgressBar(DownloadState.Fail, bytesDownloaded, LDError.LDERR_FileSystemDownloadFailure);
            });

            task.Start();

            return task;
        }

        /// <summary>
        /// Tells HLD's file system to be ready to provide a file.  This is typically followed by
        /// the caller opening an HTTP request stream of /download?index={index}&size={size}.
        /// The caller should call /sdk?func=endDownload&downlodaSessionId={downloadSessionid}
        /// at the conclusion of teh downnload.
        /// <seealso cref="StreamDownload(int, uint, Stream, DownloadStatusUpdate)"/>
        /// </summary>
        /// <param name="fileIndex">Index of the file to be retrieved.</param>
        /// <param name="downloadSessionId">Download session id</param>
        /// <returns></returns>
        public LDError PrepareDownload(int fileIndex, int fileSize, int offset, out int downloadSessionId)
        {
            int cnt = TIMEOUT_CNT;
            JObject jsonObject = null;
            downloadSessionId = -1;

            string prepareUrl = $"/sdk?func=prepDownload&index={fileIndex}&offset={offset}";
            string pollUrl = $"/sdk?func=pollDownload&id=1";
            // Sends prepDownload once. While it has not succeeded, sends pollDownload up to
            // TIMEOUT_CNT more times with 200 ms between tries, about 4 s in all. After a success
            // the session id is read from DownloadSessionId. A missing or non-integer value leaves
            // it at -1 and still returns NoError.
            bool success = PostCommandToHLD(IpAddress, DownloadPort, prepareUrl, "Success", out jsonObject);
            while (!success && cnt > 0)
            {
                success = PostCommandToHLD(IpAddress, DownloadPort, pollUrl, "Success", out jsonObject);

                if (!success)
                {
                    Thread.Sleep(200);
                    --cnt;
                }
            }

            if (success)
            {
                try
                {
                    downloadSessionId = (int)jsonObject["DownloadSessionId"];
                } catch
                {

                }
            }


            if (!success)
                return LDError.LDERR_FileSystemCannotPrepareFileForDownload;

            return LDError.LDERR_NoError;
        }

        /// <summary>
        /// Points HLD's temporary directory at tempDir, then starts a ZModem transfer of the file
        /// at index into fileName in append mode. Both steps go through CallSdkSync, so an HLD
        /// failure arrives as an LDException whose error is returned. The second step is not sent
        /// if the first one fails. Other exceptions propagate. Progress is then read with
        /// GetZModemProgress.
        /// </summary>
        public LDError StartZModemDownload(string tempDir, string fileName, int index, uint fileSize)
        {
            LDError error = LDError.LDERR_NoError;

            try
            {
                string func = "setTempDir";
                Dictionary<string, dynamic> args = new LDArgs();

                args.Add("location", tempDir);

                CallSdkSync(func, args);

                string func2 = "startZDownload";
                Dictionary<string, dynamic> args2 = new LDArgs();

                args2.Add("index", index);
                args2.Add("target", fileName);
                args2.Add("append", true);
                args2.Add("fileSize", fileSize);

                var ret = CallSdkSync(func2, args2);

            }
            catch (LDException e)
            {
                error = e.Error;
            }

            return error;
        }

        /// <summary>
        /// Polls pollZProgress once. CallSdkSync already throws unless the reply text contains
        /// Success. A ResultCode present in the reply becomes the return value. On success,
        /// downloaded and finished are read from the Progress object, defaulting to 0 and false,
        /// and ZModemState is updated. An LDException returns its error. Any other exception, such
        /// as a reply without Progress, returns LDERR_NoResponse with the outputs left at 0 and
        /// false.
        /// </summary>
        public LDError GetZModemProgress(UInt32 fileSize, out bool finished, out int bytesDownloaded)
        {
            LDError error = LDError.LDERR_NoError;

            bytesDownloaded = 0;
            finished = false;

            try
            {
                var result = CallSdkSync("pollZProgress");

                if (result != null && result["ResultCode"] != null)
                    error = (LDError)(int)(result["ResultCode"]);

                if (SlmCore.Succeeded(error))
                {
                    var progress = result["Progress"];
                    bytesDownloaded = (int)(progress["downloaded"] ?? 0);
                    finished = (bool)(progress["finished"] ?? false);  //Well, this may not matter, since the overall fileSize will need to be updated to read the new fileSize after append completed.
                    ZModemState = (string)progress["state"];
                }
            }
            catch (LDException e)
            {
                error = e.Error;
            }
            catch
            {
                error = LDError.LDERR_NoResponse;
            }

            return error;
        }

        /// <summary>
        /// The transfer state HLD gave with the last ZModem progress poll, if any.
        /// </summary>
        public string ZModemState { get; private set; }

        /// <summary>
        /// Downloads one file of the meter into the stream and waits for the end. A download that
        /// fails after its retries is reported to the callback as DownloadTimedOut. Returns true
        /// when the whole file arrived.
        /// </summary>
        public bool GetDownloadFile(BrireTo.SelmeVex.G4.Core.DataFileInfo file, Stream outStream, DownloadStatusUpdate updateProgressBar)
        {
            // Keeps the last state the download reported, with Fail renamed DownloadTimedOut
            // before it reaches the caller. The result is true only when Done was the final state
            // reported.
            DownloadState last = DownloadState.Starting;
            Task download = StreamDownload(file.Index, file.FileSize, outStream, (state, bytesDownloaded, error) =>
            {
                last = state == DownloadState.Fail ? DownloadState.DownloadTimedOut : state;
                return updateProgressBar(last, bytesDownloaded, error);
            });
            // Blocks the calling thread until StreamDownload's task has finished.
            download.Wait();
            return last == DownloadState.Done;
        }

        /// <summary>
        /// Decided by MeterType, not by the Model string like the other checks.
        /// </summary>
        public bool IsMTEOneMeter()
        {
            return MeterType == MeterType.MTE_HVM;
        }

        /// <summary>
        /// Sends cancelZDownload. An HLD failure comes back as the LDException's error instead of
        /// being thrown.
        /// </summary>
        public LDError CancelZModem()
        {
            var error = LDError.LDERR_NoError;
            try
            {
                CallSdkSync("cancelZDownload");
            }
            catch (LDException e)
            {
                error = e.Error;
            }
            return error;
        }

        /// <summary>
        /// Notifies HLD that the download operation is complete.
        /// </summary>
        /// <param name="downloadSessionId">Download session id</param>
        public void EndDownload(int downloadSessionId)
        {
            // Fire-and-forget: the request runs asynchronously, and both callbacks are empty, so
            // neither success nor failure is reported anywhere.
            string endUrl = $"/sdk?func=endDownload&downloadSessionId={downloadSessionId}";
            GetJSONAsync(endUrl, "Success", (json) =>
            {

            }, (err, mess) =>
            {

            });
        }

        /// <summary>
        /// Synchronous core of all the SDK calls. Builds /sdk?func=function, appends each argument
        /// as &amp;key=value in the value's string form, and returns the parsed reply when its text
        /// contains Success. Otherwise it throws an LDException with the reply's ResultCode when
        /// that is nonzero, LDERR_HttpLdKeyNotFound when the code is 0, and LDERR_HttpLdNoErrorCode
        /// when there is no reply object or no usable code.
        /// </summary>
        public JObject CallSdkSync(string function, Dictionary<string, dynamic> args = null)
        {
            string sdkUrl = "/sdk?func=" + function;

            if (args != null && args.Count > 0)
            {
                foreach (var arg in args)
                {
                    // Example: getdata with id 200 gives /sdk?func=getdata&id=200, and a bool
                    // value appends True, as with startZDownload's append argument.
                    sdkUrl += "&" + arg.Key + "=" + arg.Value;
                }
            }

            JObject json;

            if (PostCommandToHLD(IpAddress, DownloadPort, sdkUrl, "Success", out json))
                return json;

            LDError error = LDError.LDERR_HttpLdNoErrorCode;

            try
            {
                error = (LDError)(int)(json["ResultCode"]);
                if (error == LDError.LDERR_NoError)
                    error = LDError.LDERR_HttpLdKeyNotFound;
                string info = (string)(json["Result"]);
            }
            catch
            {
                string info = $"Error: {error.ToString()}";
            }

            throw new LDException(error);
        }

        /// <summary>
        /// Wraps CallSdkSync in a task. With start false the task is returned cold, and the caller
        /// must Start it. A failure in CallSdkSync faults the task with its LDException.
        /// </summary>
        public Task<JObject> CallSdkGetJson(string function, Dictionary<string, dynamic> args = null, bool start = true)
        {
            Task<JObject> task = new Task<JObject>(() =>
            {
                return CallSdkSync(function, args);
            });

            if (start)
                task.Start();

            return task;
        }

        /// <summary>
        /// Same as CallSdkGetJson, but the reply is dropped.
        /// </summary>
        public Task CallSdk(string function, Dictionary<string, dynamic> args = null, bool start = true)
        {
            Task task = new Task(() =>
            {
                CallSdkSync(function, args);
            });

            if (start)
                task.Start();

            return task;
        }

        /// <summary>
        /// Sends postData, ASCII-encoded, as a POST body, or as a GET when the string is empty, and
        /// returns the raw reply as Base64.
        /// </summary>
        public string GetBase64String(string ipAddress, int port, string command, string postData)
        {
            Byte[] bytesToBeEncoded = System.Text.Encoding.ASCII.GetBytes(postData);
            var bytes = GetRawResponse(ipAddress, port, command, bytesToBeEncoded);
            return Convert.ToBase64String(bytes);
        }

        public byte[] GetRawResponse(string command, byte[] postData = null)
        {
            return GetRawResponse(IpAddress, DownloadPort, command, postData);  
        }

        /// <summary>
        /// Returns the reply bytes as read, with no JSON handling and no status check. They are
        /// null when the request failed, and may be a partly filled buffer when the stream ended
        /// early. command is appended straight after the port, so it has to begin with a slash.
        /// </summary>
        public byte[] GetRawResponse(string ipAddress, int port, string command, byte[] postData)
        {
            string ipPort = $"{(port == 443 ? "https" : "http")}://{ipAddress}:{port}";

            byte[] data = null;
            SendCommandToHld(ipPort + command, postData, out data);
            
            return data;
        }


        /// <summary>
        /// The PostCommandToHLD overloads only forward to GetJSON. The HTTP method still depends on
        /// the body, so calls without one are sent as GET.
        /// </summary>
        public bool PostCommandToHLD(string command, string key, out JObject jsonObject)
        {
            return PostCommandToHLD(IpAddress, DownloadPort, command, key, out jsonObject);
        }

        public bool PostCommandToHLD(string command, byte[] body, string key, out JObject jsonObject)
        {
            return PostCommandToHLD(IpAddress, DownloadPort, command, body, key, out jsonObject);
        }

        public bool PostCommandToHLD(string ipAddress, int port, string command, string key, out JObject jsonObject)
        { 
            return GetJSON(ipAddress, port, command, key, out jsonObject);
        }

        public bool PostCommandToHLD(string ipAddress, int port, string command, byte[] body, string key, out JObject jsonObject)
        {
            return GetJSON(ipAddress, port, command, body, key, out jsonObject);
        }

        /// <summary>
        /// The short GetJSONAsync overloads fill in IpAddress and DownloadPort. Those without a
        /// failCallback supply one that logs the failure.
        /// </summary>
        public void GetJSONAsync(string command, byte[] body, string key, Action<JObject> successCallback)
        {
            GetJSONAsync(IpAddress, DownloadPort, command, body, key, successCallback);
        }

        public void GetJSONAsync(string command, string key, Action<JObject> successCallback)
        {
            GetJSONAsync(IpAddress, DownloadPort, command, key, successCallback);
        }

        public void GetJSONAsync(string command, byte[] body, string key, Action<JObject> successCallback, Action<LDError, string> failCallback)
        {
            GetJSONAsync(IpAddress, DownloadPort, command, body, key, successCallback, failCallback);
        }

        public void GetJSONAsync(string command, string key, Action<JObject> successCallback, Action<LDError, string> failCallback)
        {
            GetJSONAsync(IpAddress, DownloadPort, command, key, successCallback, failCallback);
        }

        public void GetJSONAsync(string command, string key, byte[] body, Action<JObject> successCallback, Action<LDError, string> failCallback)
        {
            GetJSONAsync(IpAddress, DownloadPort, command, body, key, successCallback, failCallback);
        }

        /// <summary>
        /// The resource string is used twice: as the format for command, error and message, and as
        /// the prefix written before the formatted text to the console and the log file.
        /// </summary>
        public void GetJSONAsync(string ipAddress, int port, string command, string key, Action<JObject> successCallback)
        {
            GetJSONAsync(ipAddress, port, command, key, successCallback,
                (LDError err, string msg) =>
                {
                    string err_msg = string.Format(Resources.GIDS_JSON_DATA_ERROR, command, err, msg);
                    ConsoleHelper.WriteLine(Resources.GIDS_JSON_DATA_ERROR + ":" + err_msg);
                    LogFile.WriteLog(Resources.GIDS_JSON_DATA_ERROR + ":" + err_msg);
                }
            );
        }

        public void GetJSONAsync(string ipAddress, int port, string command, byte[] body, string key, Action<JObject> successCallback)
        {
            GetJSONAsync(ipAddress, port, command, body, key, successCallback,
                (LDError err, string msg) =>
                {
                    string err_msg = string.Format(Resources.GIDS_JSON_DATA_ERROR, command, err, msg);
                    ConsoleHelper.WriteLine(Resources.GIDS_JSON_DATA_ERROR + ":" + err_msg);
                    LogFile.WriteLog(Resources.GIDS_JSON_DATA_ERROR + ":" + err_msg);
                });
        }

        public void GetJSONAsync(string ipAddress, int port, string command, string key, Action<JObject> successCallback, Action<LDError, string> failCallback)
        {
            // The null body makes SendCommandToHldAsync send a GET.
            GetJSONAsync(ipAddress, port, command, (byte[])null, key, successCallback, failCallback);
        }

        /// <summary>
        /// Asynchronous counterpart of GetJSON. It sends the request, parses the reply and reports
        /// through BeginInvoke on the WPF dispatcher, so callbacks run later on the UI thread and
        /// Application.Current must exist. Once the request is under way, one of the two callbacks
        /// is posted. Exceptions from building the request or writing a body are thrown to the
        /// caller instead.
        /// </summary>
        public void GetJSONAsync(string ipAddress, int port, string command, byte[] body, string key, Action<JObject> successCallback, Action<LDError, string> failCallback)
        {
            string ipPort = "";
            ipPort = $"{(port == 443 ? "https" : "http")}://{ipAddress}:{port}";

            // Commands may be given with or without a leading slash.
            if (!command.StartsWith("/"))
                command = "/" + command;

            SendCommandToHldAsync($"{ipPort}{command}", body, (data, error) =>
            {
                // A transport failure carries a fixed message, not the exception text.
                if (error != LDError.LDERR_NoError)
                {
                    Application.Current.Dispatcher.BeginInvoke(failCallback, error, "Failed to communicate with HLD.");
                    return;
                }

                string jsonString = System.Text.Encoding.UTF8.GetString(data);

                JObject json;

                try
                {
                    json = JObject.Parse(jsonString);
                }
                catch
                {
                    Application.Current.Dispatcher.BeginInvoke(failCallback, LDError.LDERR_JsonParseFailure, "Unable to parse JSON.");
                    return;
                }

                // The key is found by a plain substring search of the reply text, not by looking
                // up a property, so Success matches wherever that word appears.
                if (!jsonString.Contains(key))
                {
                    LDError error2 = LDError.LDERR_NoError;
                    string msg = "";

                    // ResultCode decides the error: a nonzero code is passed on, 0 becomes
                    // HttpLdKeyNotFound, a non-integer value becomes HttpLdUnknownErrorCode, and a
                    // missing code becomes HttpLdNoErrorCode. Result, when it converts to a
                    // string, becomes the message.
                    var temp = json["ResultCode"];

                    if (temp != null)
                    {
                        try
                        {
                            error2 = (LDError)(int)temp;
                            if (error2 == LDError.LDERR_NoError)
                                error2 = LDError.LDERR_HttpLdKeyNotFound;
                        }
                        catch
                        {
                            error2 = LDError.LDERR_HttpLdUnknownErrorCode;
                        }
                    }
                    else
                    {
                        error2 = LDError.LDERR_HttpLdNoErrorCode;
                    }

                    temp = json["Result"];
                    if (temp != null)
                    {
                        try
                        {
                            msg = (string)temp;
                        }
                        catch { }
                    }

                    Application.Current.Dispatcher.BeginInvoke(failCallback, error2, msg);
                    return;
                }

                Application.Current.Dispatcher.BeginInvoke(successCallback, json);
            });
        }

        


        /// <summary>
        /// This and the next overload use the instance's IpAddress and DownloadPort.
        /// </summary>
        public bool GetJSON(string command, byte[] body, string key, out JObject jsonObject)
        {
            return GetJSON(IpAddress, DownloadPort, command, body, key, out jsonObject);
        }

        public bool GetJSON(string command, string key, out JObject jsonObject)
        {
            return GetJSON(IpAddress, DownloadPort, command, key, out jsonObject);
        }

        public bool GetJSON(string ipAddress, int port, string command, string key, out JObject jsonObject)
        {
           return GetJSON(ipAddress, port, command, (byte[])null, key, out jsonObject);
        }

        /// <summary>
        /// Synchronous request and parse used by most calls here. Returns true only when a
        /// non-empty reply parses as JSON and its text contains key; jsonObject then holds the
        /// reply. On failure jsonObject usually holds a Message entry saying why. It stays null
        /// when SendCommandToHld reports a failed request by returning null data without throwing.
        /// </summary>
        public bool GetJSON(string ipAddress, int port, string command, byte[] body, string key, out JObject jsonObject)
        {
            bool passed = true;
            string ipPort = $"{(port == 443 ? "https" : "http")}://{ipAddress}:{port}";

            byte[] data = null;
            jsonObject = null;


            if (!command.StartsWith("/"))
                command = "/" + command;

            try
            {
                // The returned error code is not consulted; below, only whether data came back
                // matters. Exceptions that escape SendCommandToHld, such as from building the URL
                // or writing a POST body, become a Message here.
                LDError error = SendCommandToHld($"{ipPort}{command}", body, out data);
            }
            catch (Exception e)
            {
                jsonObject = new JObject();
                jsonObject.Add("Message", $"{"Failed to communicate with HLD."}{Environment.NewLine}{e.Message}");
                passed = false;
            }
            

            if(data != null && passed)
            {
                try
                {
                    string jsonString = System.Text.Encoding.UTF8.GetString(data);

                    if (string.IsNullOrEmpty(jsonString))
                    {
                        jsonObject = new JObject();
                        jsonObject.Add("Message", "Unable to parse JSON.");
                        passed = false;
                    }

                    if (passed)
                    {
                        jsonObject = JObject.Parse(jsonString);

                        // Same substring test as GetJSONAsync. When the key is missing, the parsed
                        // reply is kept and marked: ResultCode 0 adds Message KeyNotFound, a
                        // nonzero code adds nothing, and a non-integer code adds
                        // HttpLdUnknownErrorCode. A missing code adds a resource message that
                        // differs for TCP/IP connections. If the reply already has a Message
                        // member, Add throws, and the outer catch replaces the object with a
                        // parse-failure message.
                        if (!jsonString.Contains(key))
                        {
                            var temp = jsonObject["ResultCode"];
                  
                            if (temp != null)
                            {
                                try
                                {
                                    if ((int) temp == 0)
                                        jsonObject.Add("Message", "KeyNotFound");
                                    
                                }
                            
                                catch
                                {
                                    jsonObject.Add("Message", "HttpLdUnknownErrorCode");
                                }

                            }
                            else
                            {
                                if (ConnectionType == ConnectionTypes.TCPIP)
                                    jsonObject.Add(Resources.GIDS_MESSAGE, Resources.GIDS_INTET_HLD_NO_ERROR_CODE);
                                else
                                    jsonObject.Add(Resources.GIDS_MESSAGE, Resources.GIDS_HLD_NO_ERROR_CODE);
                            }
                            passed = false;
                        }
                    }
                }
                catch (Exception e)
                {
                    jsonObject = new JObject();
                    jsonObject.Add("Message", $"Unable to parse JSON. {e.Message}");
                    passed = false;
                }
            }
            else
            {
                passed = false;
            }

            if (data != null)
                data = null;

            return passed;
        }

        public static void IgnoreBadCertificates()
        {
            ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(AcceptAllCertifications);
        }

        static bool AcceptAllCertifications(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certification, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            return true;
        }

        /// <summary>
        /// Builds a full local path for a downloaded file from App.FileNamePattern. The folder is
        /// the HVM or LDbin default path with subfolder joined by plain concatenation. An extension
        /// chosen by meter model is appended to the pattern. Tokens are then replaced from the
        /// arguments and the current local time, and a run of # becomes a counter that skips
        /// existing files. Characters invalid in file names are removed, and the folder is put in
        /// front as it stands, so it must end with a separator.
        /// </summary>
        public string GenerateDownloadFileName(LDCommon.Legacy.InstrumentMode mode, string meterName, string serialNum, string filename, string subfolder = "", string ipAddress = "", string extension = "ldbin")
        {
            string filenameTemplate = "";
            string pattern = "";
            string filepath = "";

            pattern = App.FileNamePattern;

           
            if (LDCommon.Legacy.InstrumentMode.HVM == mode)
            {
                filepath = @App.DefHvmFilePath + subfolder;
            }
            else
            {
                filepath = App.DefLdbinFilePath + subfolder;
            }

            if (!string.IsNullOrEmpty(filepath))
            {
                string instrumentString = "";
                DateTime now = DateTime.Now;

                // The ldbin extension is used for 831 and LxT models, or whenever serialNum is the
                // literal File, whatever the extension argument. Meters that match neither this
                // test nor IsHVM get no extension and an empty $I.
                if (Is831() || IsLxT() || "File" == serialNum)
                {
                    pattern += ".ldbin"; 

                    switch (mode)
                    {
                        case LDCommon.Legacy.InstrumentMode.SLM: instrumentString = "SLM"; break;
                        case LDCommon.Legacy.InstrumentMode.FFT: instrumentString = "FFT"; break;
                        case LDCommon.Legacy.InstrumentMode.RT60: instrumentString = "RT60"; break;
                        default: instrumentString = "UNK"; break;
                    }
                }
                else if (IsHVM())
                {
                    // HVM files go to a folder made by text replacement on the path: LDbin becomes
                    // hvm, and for raw HVM200 output that hvm becomes raw. The replacements are
                    // case-sensitive and apply wherever the text occurs. The folder is created in
                    // case it does not exist yet.
                    instrumentString = "HVM";
                    filepath = filepath.Replace("LDbin", "hvm");
                    
                    if (IsHVM200())
                    {
                        if (extension == "raw")
                        {
                            filepath = filepath.Replace("hvm", "raw");
                            pattern = pattern + ".raw";
                        }
                        else {
                            pattern = pattern + ".hvm2";
                        }

                    }
                    else
                    {
                        pattern = pattern + ".hvm1";
                        // For HVM meters other than the 200, HVM in the given name is changed to R
                        // before it fills $N.
                        filename = filename.Replace("HVM", "R");
                        
                    }              
                    System.IO.Directory.CreateDirectory(filepath);
                }

                filenameTemplate = pattern;
                // Dots in the given name become underscores, so only the appended extension keeps
                // its dot.
                filename = filename.Replace(".", "_");
                // The address is wrapped in brackets with its dots turned into dashes, and an
                // empty address still gives [].
                ipAddress = @"[@]".Replace("@", ipAddress).Replace('.', '-');

                // Tokens are matched case-sensitively, so $M is the month and $m the minute. Each
                // non-# token is replaced at its first occurrence only. Example: the pattern
                // $I_### for an SLM-mode meter becomes $I_###.ldbin, then SLM_###.ldbin, then
                // SLM_000.ldbin or the next free number.
                ReplaceToken("$I", instrumentString, filepath, ref filenameTemplate);
                ReplaceToken("$S", serialNum, filepath, ref filenameTemplate);
                ReplaceToken("$A", ipAddress, filepath, ref filenameTemplate);
                ReplaceToken("$C", meterName, filepath, ref filenameTemplate);
                ReplaceToken("$N", filename, filepath, ref filenameTemplate);
                ReplaceToken("$Y", now.Year.ToString("D4"), filepath, ref filenameTemplate);
                ReplaceToken("$M", now.Month.ToString("D2"), filepath, ref filenameTemplate);
                ReplaceToken("$D", now.Day.ToString("D2"), filepath, ref filenameTemplate);
                ReplaceToken("$h", now.Hour.ToString("D2"), filepath, ref filenameTemplate);
                ReplaceToken("$m", now.Minute.ToString("D2"), filepath, ref filenameTemplate);
                ReplaceToken("$s", now.Second.ToString("D2"), filepath, ref filenameTemplate);
                // 000 is the starting counter value; the counter's width comes from the number of
                // # characters.
                ReplaceToken("#", "000", filepath, ref filenameTemplate);

                // A name that starts with an underscore, as when the first token was empty, loses
                // it.
                if (filenameTemplate[0] == '_')
                    filenameTemplate = filenameTemplate.Substring(1);
            }
            else
            {
                filenameTemplate = filename;
            }

            // Invalid characters are removed, not replaced. Path separators are among them, so a
            // token value cannot add directories.
            string invalidChars = new string(System.IO.Path.GetInvalidFileNameChars()) + new string(System.IO.Path.GetInvalidPathChars());
            var regex = new Regex(string.Format("[{0}]", Regex.Escape(invalidChars)));
            filenameTemplate = regex.Replace(filenameTemplate, "");

            filenameTemplate = filepath + filenameTemplate;

            return filenameTemplate;
        }

        /// <summary>
        /// When asked, shows the subfolder dialog modally on the UI thread and waits for it, then
        /// returns whatever customSubFolder holds afterwards. Otherwise it returns an empty string.
        /// Dispatcher.Invoke lets this be called from a worker thread.
        /// </summary>
        public string SpecifySubFolder(bool specifySubfolder, LDCommon.Legacy.InstrumentMode mode)
        {
            string defaultFilePath = string.Empty;
            string subfolder = string.Empty;
            if (specifySubfolder)
            {
                if (LDCommon.Legacy.InstrumentMode.HVM == mode)
                {
                    defaultFilePath = App.DefHvmFilePath;
                }
                else
                {
                    defaultFilePath = App.DefLdbinFilePath;
                }
               

                // Present a dialog box to input the download subfolder. 
                Application.Current.Dispatcher.Invoke(() =>
                {
                    var specifyDownloadFolderDialog = new SpecifyDownloadFolder();
                    specifyDownloadFolderDialog.ShowDialog();
                    subfolder = specifyDownloadFolderDialog.customSubFolder;
                    specifyDownloadFolderDialog.Close();
                });
            }

            return subfolder;
        }
        /// <summary>
        /// Replaces token in filename in place. A normal token is swapped for replacement at its
        /// first occurrence. For #, every # anywhere in the name is removed and counted. A
        /// zero-padded counter of that width, starting at replacement's integer value, is then
        /// inserted where the first # stood, and it counts up until filepath plus the name is not
        /// an existing file. Example: NAME_##.ldbin with NAME_00.ldbin already on disk becomes
        /// NAME_01.ldbin.
        /// </summary>
        void ReplaceToken(string token, string replacement, string filepath, ref string filename)
        {
            int position = filename.IndexOf(token);

            if(position >= 0)
            {
                if(token != "#")
                {
                    filename = filename.Remove(position, token.Length).Insert(position, replacement);
                }
                else
                {
                    int length = 0;
                    int position_saved = position;
                    
                    while(position >= 0)
                    {
                        ++length;
                        filename = filename.Remove(position, 1);
                        position = filename.IndexOf("#");
                    }

                    string format = "D" + length.ToString();
                    int index = Convert.ToInt32(replacement);
                    bool unique = false;
                    while (!unique)
                    {
                        string pathName = filepath + filename.Insert(position_saved, index.ToString(format));

                        // A file of this name exists, increment and see if that file exists
                        if (System.IO.File.Exists(pathName))
                        {
                            ++index;
                        }
                        else
                        {
                            // GetFileName strips filepath off again, leaving only the name.
                            filename = System.IO.Path.GetFileName(pathName);
                            unique = true;
                        }
                    }
                }
                // Collapses a double dot that a substitution produced, such as an empty
                // replacement between two dots. This runs only when the token was found.
                filename = filename.Replace("..", ".");
            }
        }

        /// <summary>
        /// Fetches only when the System bit of flagRefreshSettings is set. It can first clear HLD's
        /// cache synchronously, ignoring the result. It then clears the bit, so a failed fetch is
        /// not retried until the bit is set again, and requests getdata id 200 in the background.
        /// The returned continuation stores SysProperties when present, and it completes even if
        /// the request failed. With the bit clear, an empty task that is already started is
        /// returned, so callers can always Wait on it.
        /// </summary>
        public Task GetSystemProperties(bool clearCache = true)
        {
            Task task = new Task(() =>
            {
            });

            if ((flagRefreshSettings & RefreshSettingsFlags.System) == RefreshSettingsFlags.System)
            {
                if(clearCache)
                {
                    JObject json = null;

                    var function = $"/sdk?func=clearCache";
                    GetJSON(function, "Success", out json);
                }

                flagRefreshSettings &= ~RefreshSettingsFlags.System;

                string func = "getdata";
                Dictionary<string, dynamic> args = new LDArgs();

                args.Add("id", 200);

                task = CallSdkGetJson(func, args).ContinueWith(
                    (json) =>
                    {
                        if (!json.IsFaulted && json.Result != null && (JObject)json.Result["SysProperties"] != null)
                            this.jSystemProperties = (JObject)json.Result["SysProperties"];
                    });
            }
            else
            {
                task.Start();
            }

            return task;
        }

        /// <summary>
        /// Same flow as GetSystemProperties, using the Measurement bit, getdata id 100 and the
        /// MeasProperties member.
        /// </summary>
        public Task GetMeasurementProperties(bool clearCache = true)
        {
            Task task = new Task(() =>
            {
            });

            if ((flagRefreshSettings & RefreshSettingsFlags.Measurement) == RefreshSettingsFlags.Measurement)
            {
                if (clearCache)
                {
                    JObject json = null;

                    var function = $"/sdk?func=clearCache";
                    GetJSON(function, "Success", out json);
                }

                flagRefreshSettings &= ~RefreshSettingsFlags.Measurement;

                string func = "getdata";
                Dictionary<string, dynamic> args = new LDArgs();

                args.Add("id", 100);

                task = CallSdkGetJson(func, args).ContinueWith(
                    (json) =>
                    {
                        if (!json.IsFaulted && json.Result != null && (JObject)json.Result["MeasProperties"] != null)
                            this.jMeasurementProperties = (JObject)json.Result["MeasProperties"];
                    });
            }
            else
            {
                task.Start();
            }

            return  task;
        }

        /// <summary>
        /// Reads the calibration-check history as raw bytes and converts them to CalCheckHistory_t.
        /// HttpLdRootUri is filled from IpAddress and DownloadPort if empty, and stays set for
        /// later calls. The tuple holds SendCommandToHld's error and either the converted struct or
        /// a default one when no bytes came back. On an exception the struct's data is set to null
        /// and an information message box is shown.
        /// </summary>
        internal Tuple<LDError, CalCheckHistory_t> ReadCalCheckHistories()
        {
            Tuple<LDError, CalCheckHistory_t> calCheckHistoryTuple = null;

            LDError error = LDError.LDERR_NoError;
            var calCheckHistory = new CalCheckHistory_t();

            byte[] data = null;
            
            if (string.IsNullOrEmpty(this.HttpLdRootUri))
            {
                this.HttpLdRootUri = $"{(DownloadPort == 443 ? "https" : "http")}://{IpAddress}:{DownloadPort}";
            }

            string url = $"/sdk?func=getcalcheckhistory";

            try
            {
                error = SendCommandToHld($"{HttpLdRootUri}{url}", out data);
                if (data != null && data.Count() > 0)
                {
                    calCheckHistory = LDConvert.ByteArrayToStruct<CalCheckHistory_t>(data);
                }
            }
            catch (Exception)
            {
                calCheckHistory.data = null;
                MsgBox.Show(Resources.GIDS_calHistMayNotHaveLoaded, Resources.GIDS_INFO, MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.None, WindowStyle.None, MsgBox.DontShowList.ShowAlways);
            }
            finally
            {
                // Built in finally so both paths return the tuple; the exception is not rethrown.
                calCheckHistoryTuple = new Tuple<LDError, CalCheckHistory_t>(error, calCheckHistory);
            }

            return calCheckHistoryTuple;
        }

        /// <summary>
        /// Same pattern as ReadCalCheckHistories, for getCalHistory and CalHistory2_t. On an
        /// exception, the struct's type field is set to null instead.
        /// </summary>
        internal Tuple<LDError, CalHistory2_t> ReadCalHistories()
        {
            Tuple<LDError, CalHistory2_t> calHistoryTuple = null;

            LDError error = LDError.LDERR_NoError;
            CalHistory2_t calHistory = new CalHistory2_t();

            byte[] data = null;
            if (string.IsNullOrEmpty(this.HttpLdRootUri))
            {
                this.HttpLdRootUri = $"{(DownloadPort == 443 ? "https" : "http")}://{IpAddress}:{DownloadPort}";
            }

            string url = $"/sdk?func=getCalHistory";

            try
            {
                error = SendCommandToHld($"{HttpLdRootUri}{url}", out data);

                if (data != null && data.Count() > 0)
                {
                    calHistory = LDConvert.ByteArrayToStruct<CalHistory2_t>(data);
                }
            }
            catch (Exception)
            {
                calHistory.type = null;
                MsgBox.Show(Resources.GIDS_calHistMayNotHaveLoaded, Resources.GIDS_INFO, MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.None, WindowStyle.None, MsgBox.DontShowList.ShowAlways);
            }
            finally
            {
                calHistoryTuple = new Tuple<LDError, CalHistory2_t>(error, calHistory);
            }

            return calHistoryTuple;
        }

        /// <summary>
        /// Sends a GET without a body or a POST with one. The body is written synchronously before
        /// the response is awaited, and the response is read in a thread-pool callback.
        /// responseCallback gets the full body with NoError, or LDERR_DataCannotBeRead with a
        /// partly filled buffer when the stream ended early, or with an empty array after an
        /// exception. No timeout is set here.
        /// </summary>
        private void SendCommandToHldAsync(string cmd, byte[] body, Action<byte[], LDError> responseCallback)
        {
            WebRequest request = WebRequest.Create(cmd);
            if (!string.IsNullOrEmpty(this.SessionCookie))
                request.Headers.Add("Cookie", this.SessionCookie);

            if(body == null || body.Length == 0)
            {
                request.Method = "GET";
            }
            else
            {
                request.Method = "POST";
                request.ContentLength = body.Length;

                using (var postStream = request.GetRequestStream())
                {
                    postStream.Write(body, 0, body.Length);
                }
            }

            request.BeginGetResponse((IAsyncResult asyncResult) =>
            {
                try {
                    using (WebResponse response = request.EndGetResponse(asyncResult))
                    {
                        if (!string.IsNullOrEmpty(response.Headers["Set-Cookie"]))
                        {
                            string setCookie = response.Headers["Set-Cookie"];
                            // Keeps the cookie value up to and including its first ==, dropping
                            // what follows. For example, id=abc==; Path=/ is stored as id=abc==.
                            this.SessionCookie = setCookie.Substring(0, setCookie.IndexOf("==") + 2);
                        }

                        using (Stream stream = response.GetResponseStream())
                        {
                            // The body is read to exactly ContentLength bytes, and a stream that
                            // closes early gives DataCannotBeRead.
                            byte[] data = new byte[response.ContentLength];
                            int receiveCnt = 0;
                            while (receiveCnt < response.ContentLength)
                            {
                                int cnt = stream.Read(data, receiveCnt, (int)response.ContentLength - receiveCnt);
                                if (cnt == 0)
                                {
                                    responseCallback(data, LDError.LDERR_DataCannotBeRead);
                                    return;
                                }

                                receiveCnt += cnt;
                            }

                            responseCallback(data, LDError.LDERR_NoError);
                        }
                    }
                }
                catch
                {
                    responseCallback(new byte[0], LDError.LDERR_DataCannotBeRead);
                }
            }, null);
        }

        /// <summary>
        /// No body, so the request is sent as a GET.
        /// </summary>
        private LDError SendCommandToHld(string cmd, out byte[] data)
        {
            return SendCommandToHld(cmd, (byte[])null, out data);
        }
        /// <summary>
        /// Synchronous request used by GetJSON, GetRawResponse and the calibration readers. A
        /// failed request, or an exception while reading, gives null data and
        /// LDERR_DataCannotBeRead. Exceptions from creating the request or writing a POST body go
        /// to the caller.
        /// </summary>
        private LDError SendCommandToHld(string cmd, byte[] body, out byte[] data)
        {
            LDError error = LDError.LDERR_NoError;
            WebRequest request = WebRequest.Create(cmd);
            if (!String.IsNullOrEmpty(this.SessionCookie))
                request.Headers.Add("Cookie", this.SessionCookie);

            // Timeouts are chosen from the command text: speed in any casing gets 5 s, Startup
            // (case-sensitive) gets 20 s, and a request still at the platform default of 100 s is
            // cut to 60 s.
            if (cmd.ToLower().Contains("speed"))
            {
                request.Timeout = 5000;
            }
            else if (cmd.Contains("Startup"))
            {
                request.Timeout = 20000;
            }
            else if (request.Timeout == 100000)
            {
                request.Timeout = 60000;
            }
            if (body == null || body.Length == 0)
            {
                request.Method = "GET";
            }
            else
            {
                request.Method = "POST";
                request.ContentLength = body.Length;

                using (var postStream = request.GetRequestStream())
                {
                    postStream.Write(body, 0, body.Length);
                }
            }

            try
            {
                using (WebResponse response = request.GetResponse())
                {
                    using (Stream stream = response.GetResponseStream())
                    {
                        if (!string.IsNullOrEmpty(response.Headers["Set-Cookie"]))
                        {
                            string setCookie = response.Headers["Set-Cookie"];
                            // Same cookie handling as SendCommandToHldAsync.
                            this.SessionCookie = setCookie.Substring(0, setCookie.IndexOf("==") + 2);
                        }

                        // Reads up to ContentLength bytes and allows two empty reads in a row. A
                        // third empty read gives DataCannotBeRead, and data keeps the partly
                        // filled buffer of the full declared size.
                        data = new byte[response.ContentLength];
                        int receiveCnt = 0;
                        int cnt = 0;
                        int errorCnt = 0;
                        int errorLimit = 3;
                        while (receiveCnt < response.ContentLength && errorCnt < errorLimit)
                        {
                            cnt = stream.Read(data, receiveCnt, (int)(response.ContentLength - receiveCnt));
                            if (cnt == 0)
                            {
                                errorCnt++;
                            }
                            else
                            {
                                errorCnt = 0;
                            }
                            receiveCnt += cnt;
                        }

                        if (errorCnt >= errorLimit)
                        {
                            error = LDError.LDERR_DataCannotBeRead;
                        }
                    }
                }
            }
            catch (Exception)
            {
                data = null;
                error = LDError.LDERR_DataCannotBeRead;
            }

            return error;
        }

        /// <summary>
        /// Asks the meter to store its measurement. For 831A and LxT models it presses the Store
        /// key and then ExitSetup. The second key is sent after the first call completes, whether
        /// or not that call succeeded, and the task yields the second reply. Other models get a
        /// file name, which is sent with sendCommand id 263 and type 6.
        /// </summary>
        public Task<JObject> StoreCommand()
        {
            string fileName = "";

            if (this.Is831A() || this.IsLxT() || this.IsLxTSE())
            {
                string func = "sendkeycommand";
                Dictionary<string, dynamic> args = new LDArgs();
                args.Add("id", SlmCore.tagKeypadCommand.TagCommand_Store);

                return CallSdkGetJson(func, args).ContinueWith((t) =>
                {
                    string func2 = "sendkeycommand";
                    Dictionary<string, dynamic> args2 = new LDArgs();
                    args2.Add("id", SlmCore.tagKeypadCommand.TagCommand_ExitSetup);
                    return CallSdkGetJson(func2, args2).Result;
                });
            }
            else
            {
                JObject jsonObject;
                // fname gives the name as FName.Ext. When that fails, the name is rebuilt from
                // freshly fetched properties.
                if (GetJSON("sdk?func=fname", "Success", out jsonObject))
                {
                    fileName = $"{jsonObject["FName"]}.{jsonObject["Ext"]}";
                }
                else
                {
                    if (MeterType == MeterType.H831 || MeterType == MeterType.LxT || MeterType == MeterType.H831C || MeterType == MeterType.HVM200)
                    {
                        // Forces both property sets to refresh for these meter types. Other types
                        // fetch only what the flags already request.
                        this.flagRefreshSettings = RefreshSettingsFlags.Measurement | RefreshSettingsFlags.System;
                    }

                    // Blocks until the fetch finishes. Only this first fetch clears HLD's cache.
                    GetSystemProperties().Wait();

                    //Had to clear it out so we get a meas properties Query but keep from getting a whole new system properties go.
                    GetMeasurementProperties(false).Wait();

                    if (MeterType == MeterType.HVM100)
                    {
                        // HVM100 takes the name straight from measurement properties, so
                        // jMeasurementProperties must be loaded and the tag present.
                        fileName = jMeasurementProperties["TAG_SETUP_OR_FILE_NAME_45"].ToString();
                    }
                    else
                    {
                        // NO FNAME command implemented... default to old code behavior...
                        if (jMeasurementProperties != null)
                            fileName = (string)jMeasurementProperties["TAG_DEFAULT_FILENAME"] ?? "831_Data";

                        // The file extension is reduced to three digits: 1234 becomes 234 and 7
                        // becomes 007, giving for example 831_Data.007. Without readable
                        // properties the name stays as far as it got, possibly empty.
                        int fileNameExtension = 0;

                        if (jSystemProperties != null && Int32.TryParse((string)(jSystemProperties["TAG_FILE_EXTENSION"] ?? ""), out fileNameExtension))
                        {
                            fileNameExtension %= 1000;
                            fileName = $"{fileName}.{fileNameExtension:d3}";
                        }
                    }
                }

                string func = "sendCommand";
                Dictionary<string, dynamic> args = new LDArgs();

                args.Add("id", 263);
                args.Add("type", 6);
                args.Add("data", fileName);

                // CallSdkGetJson has already started the returned task.
                return CallSdkGetJson(func, args);
            }
        }

        /// <summary>
        /// Does nothing unless StreamingAudio is on. The resilience count is decremented on every
        /// call, whatever the cause, because the left side of &amp;&amp; is evaluated first.
        /// Example: just after StreamingAudio turns on, the count is 1. A StreamEndedNicely call
        /// drops it to 0 and returns quietly, and any later call raises AudioStreamEnded. If the
        /// first call has another cause, the count still drops to 0 and the event is raised.
        /// </summary>
        public void KillAudioStream(AudioStreamKillCause cause)
        {
            if (StreamingAudio)     // This is all nonsense if not
            {
                if ((_streamingAudioResiliance-- > 0) && (cause == AudioStreamKillCause.StreamEndedNicely))
                    return;     // With resiliance, not all stream aborts are fatal...

                AudioStreamEnded?.Invoke(this, cause);
            }
        }
    }
}
