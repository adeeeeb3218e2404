using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BrireTo.SelmeVex.LDCommon.Legacy;

namespace BrireTo.SelmeVex.LDTranslateManager
{
    public delegate void SlmExportProgressHandler(SlmExportXlsx spsheet, string progress);

    /// <summary>
    /// Translates the data files of the meters into records, and records into spreadsheets.
    /// The layouts of the .ldbin and .slmdl files are the ones SlmRecordReader describes:
    ///  - .ldbin: five Int32 (magic 0x00004C44 'LD', magic 0x0042494E 'BIN', version 1, number of
    ///    records, bytes of data that follow), then the records one after another;
    ///  - .slmdl: Int32 magic 0x4C444D53 'SMDL', Int32 number of records, then the records.
    /// </summary>
    public partial class TranslateManager
    {
        public const int LdbinMagic1 = 0x00004C44;
        public const int LdbinMagic2 = 0x0042494E;
        public const int LdbinVersion = 1;
        public const int LdbinHeaderSize = 20;
        public const int SlmdlMagic = 0x4C444D53;

        /// <summary>
        /// The name tells apart the spreadsheets several managers write at once: G4 names a
        /// manager after the tab that shows its progress.
        /// </summary>
        public TranslateManager(string name)
        {
            Name = name ?? string.Empty;
        }

        public string Name { get; }

        /// <summary>Progress (percent, as text) of an SLM spreadsheet being written.</summary>
        public event SlmExportProgressHandler TransMgrProgressEvent;

        /// <summary>
        /// Reads the SLM records of an .ldbin file. A file that holds several records has each
        /// saved to a file of its own beside it (name_1.ldbin, name_2.ldbin, ...), and the reply
        /// lists how each was read. A file that is not an .ldbin file throws
        /// InvalidDataException.
        /// </summary>
        public Tuple<ServiceReply, IList<SlmRecord>> TranslateSlmBinaryData(string filename)
        {
            byte[] data = File.ReadAllBytes(filename);
            if (data.Length < LdbinHeaderSize
                || BitConverter.ToInt32(data, 0) != LdbinMagic1
                || BitConverter.ToInt32(data, 4) != LdbinMagic2)
            {
                throw new InvalidDataException(string.Format("Not an ldbin file [{0}]", filename));
            }
            int version = BitConverter.ToInt32(data, 8);
            int count = BitConverter.ToInt32(data, 12);
            int size = BitConverter.ToInt32(data, 16);
            if (version != LdbinVersion || count < 1 || size < 0)
            {
                throw new InvalidDataException(string.Format("Unsupported ldbin header (version {0}, {1} records, {2} bytes) [{3}]", version, count, size, filename));
            }

            bool shortFile = (long)LdbinHeaderSize + size > data.Length;
            int end = shortFile ? data.Length : LdbinHeaderSize + size;
            var reader = new SlmRecordReader(data, end);
            var records = new List<SlmRecord>();
            var statuses = new List<ServiceResponse>();
            var problems = new List<string>();
            var starts = new List<int>();
            var ends = new List<int>();

            int offset = LdbinHeaderSize;
            for (int i = 0; i < count; i++)
            {
                if (offset >= end)
                {
                    statuses.Add(ServiceResponse.Truncated);
                    problems.Add(string.Format("the file ends before record {0} of {1}", i + 1, count));
                    break;
                }
                int start = offset;
                SlmRecord rec = reader.Read(ref offset);
                if (rec == null)
                {
                    statuses.Add(reader.Status);
                    problems.Add(reader.Problem);
                    break;
                }
                rec.LdbinFileName = filename;
                records.Add(rec);
                statuses.Add(reader.Status);
                problems.Add(reader.Problem);
                starts.Add(start);
                ends.Add(offset);
            }
            if (shortFile && statuses.Count > 0 && statuses[statuses.Count - 1] == ServiceResponse.Success)
            {
                statuses[statuses.Count - 1] = ServiceResponse.Truncated;
                problems[problems.Count - 1] = "the file is shorter than its header says";
            }

            ServiceReply reply;
            if (count == 1)
            {
                reply = new ServiceReply(statuses[0], problems[0]);
            }
            else
            {
                var message = new StringBuilder();
                for (int i = 0; i < statuses.Count; i++)
                {
                    string saved = string.Empty;
                    if (i < records.Count)
                    {
                        saved = SaveSingleRecord(filename, i + 1, data, starts[i], ends[i]);
                        records[i].LdbinFileName = saved;
                    }
                    message.AppendFormat("Record {0}: {1} {2}{3}", i + 1, Path.GetFileName(saved), statuses[i],
                        string.IsNullOrEmpty(problems[i]) ? string.Empty : " (" + problems[i] + ")");
                    message.AppendLine();
                }
                reply = new ServiceReply(ServiceResponse.MultiRecsSaved, message.ToString());
            }
            return new Tuple<ServiceReply, IList<SlmRecord>>(reply, records);
        }

        /// <summary>
        /// Reads the SLM records of a legacy .slmdl file. A file that is not one, or that is cut
        /// short or damaged, throws InvalidDataException.
        /// </summary>
        public IList<SlmRecord> TranslateLegacySlmdl(string filename)
        {
            byte[] data = File.ReadAllBytes(filename);
            if (data.Length < 8 || BitConverter.ToInt32(data, 0) != SlmdlMagic)
            {
                throw new InvalidDataException(string.Format("Not an slmdl file [{0}]", filename));
            }
            int count = BitConverter.ToInt32(data, 4);
            var reader = new SlmRecordReader(data, data.Length);
            var records = new List<SlmRecord>();
            int offset = 8;
            for (int i = 0; i < count; i++)
            {
                SlmRecord rec = reader.Read(ref offset);
                if (reader.Status != ServiceResponse.Success)
                {
                    throw new InvalidDataException(string.Format("Record {0} of {1}: {2} [{3}]", i + 1, count, reader.Problem, filename));
                }
                rec.LdbinFileName = filename;
                records.Add(rec);
            }
            return records;
        }

        /// <summary>
        /// Writes one record of a multi-record .ldbin file to name_n.ldbin beside it, as an .ldbin
        /// file of its own.
        /// </summary>
        private static string SaveSingleRecord(string filename, int number, byte[] data, int start, int end)
        {
            string dir = Path.GetDirectoryName(Path.GetFullPath(filename));
            string path = Path.Combine(dir, string.Format("{0}_{1}{2}", Path.GetFileNameWithoutExtension(filename), number, Path.GetExtension(filename)));
            using (var writer = new BinaryWriter(File.Create(path)))
            {
                writer.Write(LdbinMagic1);
                writer.Write(LdbinMagic2);
                writer.Write(LdbinVersion);
                writer.Write(1);
                writer.Write(end - start);
                writer.Write(data, start, end - start);
            }
            return path;
        }

        /// <summary>
        /// Writes an SLM record to a spreadsheet in the temporary folder and returns its path.
        /// </summary>
        public string SlmExportToXlsx(SlmRecord rec, XlxsOutputStyle style)
        {
            var export = new SlmExportXlsx(rec);
            export.ProgressEvent += (sender, progress) => TransMgrProgressEvent?.Invoke(sender, progress);
            string path = TempXlsxPath(string.Format("SLM_{0}_{1}", rec.SerialNumber.ToString().PadLeft(7, '0'), rec.DataFileName));
            export.Save(path);
            return path;
        }

        /// <summary>
        /// A new file name in the temporary folder, made of the manager's name and the given part.
        /// </summary>
        private string TempXlsxPath(string part)
        {
            string name = string.Format("{0}_{1}_{2}.xlsx", Name, part, Guid.NewGuid().ToString("N").Substring(0, 8));
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                name = name.Replace(c, '_');
            }
            return Path.Combine(Path.GetTempPath(), name);
        }
    }
}
