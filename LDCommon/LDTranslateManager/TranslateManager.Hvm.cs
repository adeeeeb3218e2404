/*
 * Turns HVM200 text files and HVM100 binary files into lists of HvmRecord, and writes one record
 * to a spreadsheet. The HVM200 reader goes line by line, keeping the current record and its band
 * counts as state that a Record line resets, so a Bands line must come before the samples it
 * shapes. The HVM100 reader decodes records in sequence from a BinaryReader. With automerge, it
 * folds a record that continues the last kept one into it and adds a report line per merge. Both
 * readers rethrow parse and layout failures as InvalidDataException naming the file, and for
 * HVM200 also the line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BrireTo.SelmeVex.LDCommon.Core;
using BrireTo.SelmeVex.LDCommon.Legacy;

namespace BrireTo.SelmeVex.LDTranslateManager
{
    /// <summary>
    /// Handler signature for HVM spreadsheet progress: the exporter and the percent as text.
    /// </summary>
    public delegate void HvmExportProgressHandler(HvmExportXlsx spsheet, string progress);

    /// <summary>
    /// The HVM part of the translator. Layouts:
    ///  - HVM200 (.hvm2): comma-separated text (invariant culture), one or more records, each
    ///    started by "Record,n" and followed by "Interval,s", "Units,text",
    ///    "OverloadThreshold,level", "Bands,full,third" (13 or 0, 39 or 0), then a line per
    ///    sample "S,yyyy-MM-ddTHH:mm:ss,RmsX,RmsY,RmsZ,RmsSum,PeakX,PeakY,PeakZ,PeakSum" followed
    ///    by the eight H2ObaBin values of every full then third octave band, and a line per
    ///    overload "O,yyyy-MM-ddTHH:mm:ss";
    ///  - HVM100 (.hvm1): Int32 magic 0x314D5648 'HVM1', Int32 number of records; each record is
    ///    UInt32 start (seconds since SlmConstants.Epoch), Int32 interval (s), Int32 units
    ///    (HvmUnits), Single overload threshold, Int32 samples, Int32 overloads, then per sample
    ///    the eight Single RmsX, RmsY, RmsZ, RmsSum, PeakX, PeakY, PeakZ, PeakSum (sample n at
    ///    start + n × interval), then per overload a UInt32 time.
    /// Files that break the layout throw InvalidDataException.
    /// </summary>
    public partial class TranslateManager
    {
        public const int Hvm100Magic = 0x314D5648;
        public const string Hvm200TimeFormat = "yyyy-MM-ddTHH:mm:ss";

        /// <summary>Progress (percent, as text) of an HVM spreadsheet being written.</summary>
        public event HvmExportProgressHandler HvmTransMgrProgressEvent;

        /// <summary>
        /// Reads the records of an HVM200 file.
        /// </summary>
        public IList<HvmRecord> TranslateHvm200BinaryData(string filename)
        {
            var records = new List<HvmRecord>();
            HvmRecord rec = null;
            int fullBands = 0, thirdBands = 0;
            int lineNo = 0;
            // File.ReadLines streams the file, so lines are parsed one by one and a later bad line
            // throws after earlier ones were read; the records built so far are not returned.
            foreach (string raw in File.ReadLines(filename))
            {
                lineNo++;
                // Only whole-line spaces are trimmed and blank lines skipped; individual fields
                // are not trimmed.
                string line = raw.Trim();
                if (line.Length == 0)
                {
                    continue;
                }
                string[] f = line.Split(',');
                try
                {
                    // Only the first field is checked; the record number after it is not used.
                    if (f[0] == "Record")
                    {
                        rec = new HvmRecord { FileName = filename, Model = "HVM200", StorePeak = StorePeakEn.eStoke };
                        records.Add(rec);
                        // Each record starts with no bands, so a record without a Bands line
                        // expects 10-field samples.
                        fullBands = thirdBands = 0;
                        continue;
                    }
                    // Any other line before the first Record line is an error.
                    if (rec == null)
                    {
                        throw new InvalidDataException("no Record line before the data");
                    }
                    switch (f[0])
                    {
                        case "Interval":
                            rec.IntervalTime = new HvmInterval(int.Parse(f[1], CultureInfo.InvariantCulture));
                            break;
                        case "Units":
                            rec.SelectedUnitsString = f[1];
                            break;
                        case "OverloadThreshold":
                            rec.OverloadThreshold = double.Parse(f[1], CultureInfo.InvariantCulture);
                            break;
                        case "Bands":
                            fullBands = int.Parse(f[1], CultureInfo.InvariantCulture);
                            thirdBands = int.Parse(f[2], CultureInfo.InvariantCulture);
                            rec.FullOba = fullBands > 0;
                            rec.ThirdOba = thirdBands > 0;
                            break;
                        case "S":
                            // The sample's expected shape comes from the latest Bands line of this
                            // record.
                            rec.HVMSampleData.Add(ParseHvm200Sample(f, fullBands, thirdBands));
                            break;
                        case "O":
                            rec.Overloads.Add(ParseTime(f[1]));
                            // OverUnder is kept equal to the number of overload times.
                            rec.OverUnder = rec.Overloads.Count;
                            break;
                        default:
                            throw new InvalidDataException(string.Format("unknown line kind \"{0}\"", f[0]));
                    }
                }
                catch (Exception ex) when (ex is FormatException || ex is IndexOutOfRangeException || ex is InvalidDataException || ex is OverflowException)
                {
                    // Wraps parse errors, missing fields (IndexOutOfRangeException from f[1] or
                    // f[2]) and layout errors, adding the 1-based line number and the file name.
                    throw new InvalidDataException(string.Format("Line {0}: {1} [{2}]", lineNo, ex.Message, filename), ex);
                }
            }
            // A file that is empty or holds only blank lines has no record and throws.
            if (records.Count == 0)
            {
                throw new InvalidDataException(string.Format("No HVM200 record [{0}]", filename));
            }
            return records;
        }

        private static H1IntervalData ParseHvm200Sample(string[] f, int fullBands, int thirdBands)
        {
            // Kind and time, eight levels, then eight values per band. 13 full and 39 third bands
            // give 2 + 8 + 8 × 52 = 426 fields; no bands give 10.
            int expected = 2 + 8 + 8 * (fullBands + thirdBands);
            if (f.Length != expected)
            {
                throw new InvalidDataException(string.Format("a sample has {0} fields, {1} expected", f.Length, expected));
            }
            double[] v = f.Skip(2).Take(8).Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
            H1IntervalData sample;
            // Band data needs H2IntervalData; without bands the plain H1IntervalData is used.
            if (fullBands + thirdBands > 0)
            {
                var h2 = new H2IntervalData();
                // Band bins start after the kind, the time and the eight levels, at field 10, full
                // octaves first.
                int at = 10;
                for (int b = 0; b < fullBands; b++, at += 8)
                {
                    h2.FullOba.Add(ParseBin(f, at));
                }
                for (int b = 0; b < thirdBands; b++, at += 8)
                {
                    h2.ThirdOba.Add(ParseBin(f, at));
                }
                sample = h2;
            }
            else
            {
                sample = new H1IntervalData();
            }
            sample.TimeStamp = ParseTime(f[1]);
            SetLevels(sample, v);
            return sample;
        }

        private static H2ObaBin ParseBin(string[] f, int at)
        {
            // Within a bin the values alternate rms and peak per axis, unlike the eight levels
            // before them, which list all rms values first.
            float[] b = f.Skip(at).Take(8).Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
            return new H2ObaBin
            {
                RmsX = b[0], PeakX = b[1], RmsY = b[2], PeakY = b[3],
                RmsZ = b[4], PeakZ = b[5], RmsSum = b[6], PeakSum = b[7],
            };
        }

        private static DateTime ParseTime(string text)
        {
            // Only this exact format is accepted; anything else throws FormatException, which the
            // caller wraps with the line number.
            return DateTime.ParseExact(text, Hvm200TimeFormat, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The order of v is RmsX, RmsY, RmsZ, RmsSum, PeakX, PeakY, PeakZ, PeakSum in both HVM200
        /// lines and HVM100 samples.
        /// </summary>
        private static void SetLevels(H1IntervalData sample, IList<double> v)
        {
            sample.RmsX = v[0];
            sample.RmsY = v[1];
            sample.RmsZ = v[2];
            sample.RmsSum = v[3];
            sample.PeakX = v[4];
            sample.PeakY = v[5];
            sample.PeakZ = v[6];
            sample.PeakSum = v[7];
        }

        /// <summary>
        /// Reads the records of an HVM100 file. With automerge, a record that goes on where the
        /// one before it stopped (same interval and units, first sample one interval after the
        /// last) is merged into it; Item2 then lists the merges, and is empty otherwise.
        /// </summary>
        public Tuple<IList<HvmRecord>, string> TranslateHvm100BinaryData(string filename, bool automerge)
        {
            var records = new List<HvmRecord>();
            var report = new StringBuilder();
            try
            {
                using (var r = new BinaryReader(File.OpenRead(filename)))
                {
                    // Fewer than 8 bytes cannot hold the magic and the count, so such a file is
                    // rejected before any read.
                    if (r.BaseStream.Length < 8 || r.ReadInt32() != Hvm100Magic)
                    {
                        throw new InvalidDataException("not an HVM100 file");
                    }
                    // A count of zero or below reads no records and returns an empty list without
                    // error.
                    int count = r.ReadInt32();
                    // numbers holds the 1-based file position of each kept record, parallel to
                    // records, so a merge report can name the record merged into.
                    var numbers = new List<int>();
                    for (int i = 0; i < count; i++)
                    {
                        HvmRecord rec = ReadHvm100Record(r, filename);
                        HvmRecord last = records.LastOrDefault();
                        // last is the kept record, which may already hold merged ones. If records
                        // 2 and 3 each follow on from the one before, both go into record 1 and
                        // the report names record 1 twice.
                        if (automerge && last != null && Continues(last, rec))
                        {
                            last.HVMSampleData.AddRange(rec.HVMSampleData);
                            last.Overloads.AddRange(rec.Overloads);
                            last.OverUnder = last.Overloads.Count;
                            report.AppendFormat("Record {0} was merged into record {1}.", i + 1, numbers[numbers.Count - 1]);
                            report.AppendLine();
                        }
                        else
                        {
                            records.Add(rec);
                            numbers.Add(i + 1);
                        }
                    }
                }
            }
            catch (EndOfStreamException ex)
            {
                // The reader hit the end inside a field, e.g. a record that claims more samples
                // than the file holds.
                throw new InvalidDataException(string.Format("The file ends inside a record [{0}]", filename), ex);
            }
            catch (InvalidDataException ex)
            {
                // Errors from the magic check and from ReadHvm100Record gain the file name.
                throw new InvalidDataException(string.Format("{0} [{1}]", ex.Message, filename), ex);
            }
            return new Tuple<IList<HvmRecord>, string>(records, report.ToString());
        }

        private static HvmRecord ReadHvm100Record(BinaryReader r, string filename)
        {
            // The record head is six 4-byte fields (24 bytes), followed by 32 bytes per sample and
            // 4 per overload. For example, 100 samples and 2 overloads take 3,232 bytes.
            uint start = r.ReadUInt32();
            int interval = r.ReadInt32();
            var units = (HvmUnits)r.ReadInt32();
            float threshold = r.ReadSingle();
            int samples = r.ReadInt32();
            int overloads = r.ReadInt32();
            // Sample times are derived from the interval, so an interval of 0 or less is rejected
            // along with negative counts.
            if (interval <= 0 || samples < 0 || overloads < 0)
            {
                throw new InvalidDataException(string.Format("a record has an interval of {0} s, {1} samples and {2} overloads", interval, samples, overloads));
            }
            var rec = new HvmRecord
            {
                FileName = filename,
                Model = "HVM100",
                StorePeak = StorePeakEn.eStoke,
                IntervalTime = new HvmInterval(interval),
                SelectedUnitsString = UnitsText(units),
                OverloadThreshold = threshold,
            };
            DateTime first = SlmConstants.Epoch.AddSeconds(start);
            for (int i = 0; i < samples; i++)
            {
                // Sample times are computed, not stored. The multiply is done in double so index
                // times interval cannot overflow int; e.g. interval 60 puts sample 3 at start +
                // 180 s.
                var sample = new H1IntervalData { TimeStamp = first.AddSeconds((double)i * interval) };
                var v = new double[8];
                for (int k = 0; k < 8; k++)
                {
                    v[k] = r.ReadSingle();
                }
                SetLevels(sample, v);
                rec.HVMSampleData.Add(sample);
            }
            for (int i = 0; i < overloads; i++)
            {
                // Overload times are read as seconds since SlmConstants.Epoch.
                rec.Overloads.Add(SlmConstants.Epoch.AddSeconds(r.ReadUInt32()));
            }
            rec.OverUnder = rec.Overloads.Count;
            return rec;
        }

        private static bool Continues(HvmRecord last, HvmRecord next)
        {
            // The average time is used as seconds in the time check below.
            int interval = last.IntervalTime.GetHvmAverageTime();
            // With interval 60, a last sample at 10:00:00 and a next first sample at 10:01:00
            // match, while 10:02:00 would not. A record without samples never merges.
            return interval == next.IntervalTime.GetHvmAverageTime()
                && last.SelectedUnitsString == next.SelectedUnitsString
                && last.HVMSampleData.Count > 0 && next.HVMSampleData.Count > 0
                && next.HVMSampleData[0].TimeStamp == last.HVMSampleData[last.HVMSampleData.Count - 1].TimeStamp.AddSeconds(interval);
        }

        /// <summary>Axis label of HVM units.</summary>
        internal static string UnitsText(HvmUnits units)
        {
            switch (units)
            {
                case HvmUnits.g:
                    return "g";
                case HvmUnits.mps2:
                    return "m/s²";
                case HvmUnits.fps2:
                    return "ft/s²";
                default:
                    // Any value not listed above gives dB.
                    return "dB";
            }
        }

        /// <summary>
        /// Writes an HVM record to a spreadsheet in the temporary folder and returns its path.
        /// </summary>
        public string HvmExportToXlsx(HvmRecord rec, XlxsOutputStyle style)
        {
            var export = new HvmExportXlsx(rec);
            // The lambda reads HvmTransMgrProgressEvent at the moment the event is raised, passing
            // the HvmExportXlsx as sender to whoever is subscribed then.
            export.ProgressEvent += (sender, progress) => HvmTransMgrProgressEvent?.Invoke(sender, progress);
            // The name joins the model and the file name without extension, e.g. HVM100 and
            // run7.hvm1 give HVM100_run7; TempXlsxPath turns it into the path.
            string path = TempXlsxPath(string.Format("{0}_{1}", rec.Model, Path.GetFileNameWithoutExtension(rec.FileName)));
            export.Save(path);
            return path;
        }
    }
}
