using BrireTo.SelmeVex.LDCommon.Core;
using BrireTo.SelmeVex.LDCommon.Legacy;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BrireTo.SelmeVex.G4.Utilities
{
    /// <summary>
    /// Writes what the command-line exports take from the records of a translated data file: the
    /// sound recordings (-exportAudio), and the records themselves as JSON or XML (-exportXml, and
    /// -exportUsb with xml or json). Every file is named by a file-name pattern
    /// (App.AudioFileNamePattern, which -dfn replaces): $F the data file's name, $S the meter's
    /// serial number, $T the name of the recording or record, $Y $M $D $h $m $s its start, and
    /// ".##" the file's extension.
    /// </summary>
    public static class RecordExport
    {
        public static string FileName(string pattern, string dataFile, string serialNumber, string title, DateTime start, string extension)
        {
            string name = pattern
                .Replace("$F", Path.GetFileNameWithoutExtension(dataFile))
                .Replace("$S", serialNumber)
                .Replace("$T", title ?? string.Empty)
                .Replace("$Y", start.Year.ToString("D4")).Replace("$M", start.Month.ToString("D2")).Replace("$D", start.Day.ToString("D2"))
                .Replace("$h", start.Hour.ToString("D2")).Replace("$m", start.Minute.ToString("D2")).Replace("$s", start.Second.ToString("D2"))
                .Replace(".##", extension);
            foreach (char c in Path.GetInvalidFileNameChars())
                name = name.Replace(c, '_');
            return name;
        }

        /// <summary>
        /// Writes every sound recording of the SLM records as the file it holds (.wav, or .ogg for
        /// an Ogg stream). Returns the files written.
        /// </summary>
        public static IList<string> WriteSoundRecords(string dataFile, IEnumerable<SlmRecord> records, string pattern, string destFolder)
        {
            var written = new List<string>();
            foreach (SlmRecord record in records)
            {
                if (record.SessionLog == null)
                    continue;
                foreach (SoundRecord sound in record.SessionLog.AudioData)
                {
                    if (sound.Data == null || sound.Data.Length < 4)
                        continue;
                    string ext = Encoding.ASCII.GetString(sound.Data, 0, 4) == "OggS" ? ".ogg" : ".wav";
                    string path = Path.Combine(destFolder, FileName(pattern, dataFile, record.SerialNumber.ToString(), sound.Name, SlmConstants.Epoch.AddSeconds(sound.TimeStamp), ext));
                    File.WriteAllBytes(path, sound.Data);
                    written.Add(path);
                }
            }
            return written;
        }

        /// <summary>
        /// Writes each record as one file in the format ("json" or "xml"). The XML holds the
        /// elements of the JSON under a root named after the record's type (SlmRecord or
        /// HvmRecord). An SLM record's $T is its data file's name on the meter; an HVM record has
        /// no serial number, its $T is the model and its start the first sample. Returns the files
        /// written.
        /// </summary>
        public static IList<string> WriteRecords(string dataFile, IEnumerable<object> records, string format, string pattern, string destFolder)
        {
            var written = new List<string>();
            foreach (object record in records)
            {
                string json = JsonConvert.SerializeObject(record, Formatting.Indented);
                string name;
                if (record is SlmRecord slm)
                {
                    name = FileName(pattern, dataFile, slm.SerialNumber.ToString(), slm.DataFileName, SlmConstants.Epoch.AddSeconds(slm.StartTime), "." + format);
                }
                else
                {
                    HvmRecord hvm = (HvmRecord)record;
                    name = FileName(pattern, dataFile, string.Empty, hvm.Model, hvm.HVMSampleData.Select(s => s.TimeStamp).FirstOrDefault(), "." + format);
                }
                string path = Path.Combine(destFolder, name);
                File.WriteAllText(path, format == "json" ? json : JsonConvert.DeserializeXNode(json, record.GetType().Name).ToString());
                written.Add(path);
            }
            return written;
        }
    }
}
