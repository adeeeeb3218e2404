/*
 * Parses one SLM record at a time from a byte array, starting at a caller-held offset and moving
 * it past what was consumed. Read checks and decodes the record head, then walks the counted
 * blocks. ReadBlock chooses a reader by tag, and each reader fills the SlmRecord through a
 * BinaryReader limited to that block's body. Status and Problem are reset at each Read and keep
 * the problem that matters most: a truncation overrides an error, and otherwise the first error
 * stays. Damage inside a block is recorded and the walk moves to the next block by the declared
 * length, while a bad or cut head, or a cut block, ends the read with offset at the end of the
 * data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using BrireTo.SelmeVex.LDCommon.Core;
using BrireTo.SelmeVex.LDCommon.Legacy;
using BrireTo.SelmeVex.LDCommon.MetaData;

namespace BrireTo.SelmeVex.LDTranslateManager
{
    /// <summary>
    /// Reads SLM data records from the bytes of an .ldbin or .slmdl file. A record is a
    /// RecordHeader block followed by the number of blocks its head counts; every block starts
    /// with a BlockHeader_t (tag, length including the head, entries). All numbers are
    /// little-endian, names are NUL-padded ASCII of a fixed width, and texts are a UInt16 byte
    /// count followed by UTF-8.
    /// </summary>
    internal class SlmRecordReader
    {
        /// <summary>
        /// Tag, length and count: three UInt32 of 4 bytes each.
        /// </summary>
        internal const int BlockHeadSize = 12;
        internal const int NameSize = 16;
        internal const int ModelSize = 16;
        internal const int FirmwareSize = 16;
        internal const int FileNameSize = 32;
        internal const int SoundNameSize = 32;

        /// <summary>Bytes of a RecordHeader block's body.</summary>
        internal const int RecordHeaderSize = 16 + ModelSize + FirmwareSize + FileNameSize;

        private readonly byte[] _data;
        /// <summary>
        /// Reads never go past _end, which may lie before the end of the array.
        /// </summary>
        private readonly int _end;

        /// <summary>
        /// Reads from data, up to (not including) end.
        /// </summary>
        public SlmRecordReader(byte[] data, int end)
        {
            _data = data;
            _end = end;
        }

        /// <summary>Response for the last record read: Success, Truncated or Error.</summary>
        public ServiceResponse Status { get; private set; }

        /// <summary>What went wrong with the last record read; empty when nothing did.</summary>
        public string Problem { get; private set; }

        /// <summary>
        /// Reads the record that starts at offset and moves offset past it. Returns null when not
        /// even the record's head could be read (Status tells why).
        /// </summary>
        public SlmRecord Read(ref int offset)
        {
            Status = ServiceResponse.Success;
            Problem = string.Empty;

            // Each early failure sets offset to _end, so the next Read finds no bytes left.
            if (_end - offset < BlockHeadSize)
            {
                Fail(ServiceResponse.Truncated, "the file ends before the record's head");
                offset = _end;
                return null;
            }
            BlockHeader_t head = ReadHead(offset);
            // The block must hold the 12-byte head plus the 80-byte body (16 bytes of serial,
            // mode, start and run time, then names of 16, 16 and 32 bytes), so a length under 92
            // is rejected.
            if (head.tag != (uint)SlmBlockTag.RecordHeader || head.length < BlockHeadSize + RecordHeaderSize)
            {
                Fail(ServiceResponse.Error, string.Format("no record head at byte {0}", offset));
                offset = _end;
                return null;
            }
            // The head's length includes its 12-byte block head, so the whole record head block
            // must lie before _end.
            if (offset + head.length > _end)
            {
                Fail(ServiceResponse.Truncated, "the file ends inside the record's head");
                offset = _end;
                return null;
            }

            var rec = new SlmRecord();
            // Any bytes beyond the 80 read here are skipped when offset is moved by the full
            // length below.
            using (var r = BodyReader(offset, (int)head.length))
            {
                rec.SerialNumber = r.ReadUInt32();
                rec.Mode = (InstrumentMode)r.ReadInt32();
                rec.StartTime = r.ReadUInt32();
                rec.RunTime = r.ReadSingle();
                rec.Model = ReadName(r, ModelSize);
                rec.Firmware = ReadName(r, FirmwareSize);
                rec.DataFileName = ReadName(r, FileNameSize);
            }
            offset += (int)head.length;

            // In a RecordHeader the records field counts the blocks that follow, not entries.
            for (uint block = 0; block < head.records; block++)
            {
                if (_end - offset < BlockHeadSize)
                {
                    Fail(ServiceResponse.Truncated, string.Format("the file ends before block {0} of {1}", block + 1, head.records));
                    offset = _end;
                    break;
                }
                BlockHeader_t blockHead = ReadHead(offset);
                // A length under 12 could not move offset past the block's own head, so the walk
                // stops here.
                if (blockHead.length < BlockHeadSize)
                {
                    Fail(ServiceResponse.Error, string.Format("block {0} has a length of {1} bytes", block + 1, blockHead.length));
                    offset = _end;
                    break;
                }
                // A block running past _end is still read with whatever bytes exist. For example,
                // a 200-byte block with 150 bytes left gives available 150 and a 138-byte body.
                bool cut = offset + blockHead.length > _end;
                int available = cut ? _end - offset : (int)blockHead.length;
                try
                {
                    bool whole = ReadBlock(rec, blockHead, offset, available);
                    // A short block that was cut is reported as a truncation below, not as an
                    // error.
                    if (!whole && !cut)
                    {
                        Fail(ServiceResponse.Error, string.Format("block {0} (tag 0x{1:X}) holds fewer entries than it counts", block + 1, blockHead.tag));
                    }
                }
                catch (Exception ex) when (ex is EndOfStreamException || ex is ArgumentException || ex is InvalidDataException)
                {
                    // Only these exceptions are recorded, since the readers raise them on short or
                    // bad bodies; the declared length still allows moving to the next block. Any
                    // other exception leaves Read.
                    Fail(ServiceResponse.Error, string.Format("block {0} (tag 0x{1:X}) could not be read: {2}", block + 1, blockHead.tag, ex.Message));
                }
                if (cut)
                {
                    Fail(ServiceResponse.Truncated, string.Format("the file ends inside block {0} of {1}", block + 1, head.records));
                    offset = _end;
                    break;
                }
                // Advancing by the declared length skips any bytes a reader did not consume.
                offset += (int)blockHead.length;
            }
            // The record is returned even when Status is Error or Truncated, holding whatever its
            // blocks gave.
            return rec;
        }

        /// <summary>
        /// A second error does not replace the first. A second truncation would, but every
        /// truncation also ends the read.
        /// </summary>
        private void Fail(ServiceResponse response, string problem)
        {
            // A truncation is the last thing that can happen to a record, so it outranks an error
            // met before it.
            if (Status == ServiceResponse.Success || response == ServiceResponse.Truncated)
            {
                Status = response;
                Problem = problem;
            }
        }

        /// <summary>
        /// Reads one block into the record. Returns false when the block holds fewer entries than
        /// its head counts (the entries it does hold are kept).
        /// </summary>
        private bool ReadBlock(SlmRecord rec, BlockHeader_t head, int offset, int available)
        {
            using (var r = BodyReader(offset, available))
            {
                // bodySize counts only the bytes present, so for a cut block it is less than
                // length - 12.
                int bodySize = available - BlockHeadSize;
                switch ((SlmBlockTag)head.tag)
                {
                    case SlmBlockTag.SystemPreferences:
                        return ReadSystemPreferences(rec, r, bodySize);
                    case SlmBlockTag.MeasurementProperties:
                        // The stored size comes from the declared length, so comparing it with
                        // bodySize tells whether the whole block was present.
                        rec.MeasControlsBlockSize = (int)head.length - BlockHeadSize;
                        rec.MeasProperties = ToStruct<SlmMeasProperties>(r.ReadBytes(bodySize));
                        return bodySize == rec.MeasControlsBlockSize;
                    case SlmBlockTag.Metrics:
                        // Each metric entry is a 16-byte name and a Single, 20 bytes in all.
                        return ReadEntries(head.records, bodySize, NameSize + 4, () =>
                            rec.Metrics.Add(new SlmMetric(ReadName(r, NameSize), r.ReadSingle())));
                    case SlmBlockTag.TimeHistory:
                        return ReadTimeHistory(rec.THMngr, head.records, r, bodySize);
                    case SlmBlockTag.EventTimeHistory:
                        return ReadTimeHistory(rec.EventTHMngr, head.records, r, bodySize);
                    case SlmBlockTag.Events:
                        // Event entries are 16 bytes: a UInt32 start, then Single duration, Leq
                        // and Lmax.
                        return ReadEntries(head.records, bodySize, 16, () => rec.Events.Add(new EventRecord
                        {
                            StartTime = r.ReadUInt32(),
                            Duration = r.ReadSingle(),
                            Leq = r.ReadSingle(),
                            Lmax = r.ReadSingle(),
                        }));
                    case SlmBlockTag.Overloads:
                        // Overload entries are 8 bytes: a UInt32 time, then a Single duration.
                        return ReadEntries(head.records, bodySize, 8, () => rec.Overloads.Add(new OverloadRecord
                        {
                            TimeStamp = r.ReadUInt32(),
                            Duration = r.ReadSingle(),
                        }));
                    case SlmBlockTag.Fft:
                        return ReadFft(rec, head.records, r, bodySize);
                    case SlmBlockTag.SoundRecords:
                        return ReadSoundRecords(rec, head.records, r, bodySize);
                    case SlmBlockTag.MetaData:
                        // Meta data has no counted entries, so it is reported whole; a short body
                        // instead throws EndOfStreamException from the reader, which Read records.
                        ReadMetaData(rec, r);
                        return true;
                    default:
                        // Read records this as an error and skips the block by its length.
                        throw new InvalidDataException("unknown block");
                }
            }
        }

        private static bool ReadSystemPreferences(SlmRecord rec, BinaryReader r, int bodySize)
        {
            int userSize = r.ReadInt32();
            int sysSize = r.ReadInt32();
            // The two sizes follow two Int32s (8 bytes) and together must fit the body. For
            // example, a 300-byte body with sizes 100 and 200 fails, since 308 > 300.
            if (userSize < 0 || sysSize < 0 || 8 + userSize + sysSize > bodySize)
            {
                throw new InvalidDataException("the block sizes do not fit the block");
            }
            rec.UserPropsBlockSize = userSize;
            rec.SysPropertiesBlockSize = sysSize;
            // Each structure gets exactly its own byte count, user properties first.
            rec.UserProperties = ToStruct<SlmUserProperties>(r.ReadBytes(userSize));
            rec.SysProperties = ToStruct<SlmSysProperties>(r.ReadBytes(sysSize));
            return true;
        }

        private static bool ReadTimeHistory(TimeHistoryManager th, uint records, BinaryReader r, int bodySize)
        {
            // The block opens with four UInt16s: metric count, 1/1 band count, 1/3 band count, and
            // a fourth that is read and not kept.
            int metrics = r.ReadUInt16();
            int oba11 = r.ReadUInt16();
            int oba13 = r.ReadUInt16();
            r.ReadUInt16();
            var names = new List<string>();
            for (int i = 0; i < metrics; i++)
            {
                names.Add(ReadName(r, NameSize));
            }
            // These are set on the manager before the samples are read; another block of the same
            // kind would replace them while appending its own samples.
            th.MetricNames = names;
            th.Oba11Bands = oba11;
            th.Oba13Bands = oba13;
            // Each sample is a UInt32 time, a UInt32 action, then one Single per metric and band.
            // For example, 4 metrics, no full bands and 36 third bands give 8 + 4 × 40 = 168
            // bytes.
            int entrySize = 8 + 4 * (metrics + oba11 + oba13);
            // The room left for samples is the body minus the 8-byte count header and the 16-byte
            // names.
            return ReadEntries(records, bodySize - 8 - NameSize * metrics, entrySize, () => th.THRecs.Add(new THRecord
            {
                TimeStamp = r.ReadUInt32(),
                Action = (int)r.ReadUInt32(),
                THFloatVals = ReadFloats(r, metrics),
                Oba11Vals = ReadFloats(r, oba11),
                Oba13Vals = ReadFloats(r, oba13),
            }));
        }

        private static bool ReadFft(SlmRecord rec, uint records, BinaryReader r, int bodySize)
        {
            // The Fft body opens with 12 bytes: UInt32 count, Single duration and UInt32 point
            // count.
            rec.FftCount = r.ReadUInt32();
            rec.FftDuration = r.ReadSingle();
            int points = (int)r.ReadUInt32();
            var spectra = new List<FftSpectrum>();
            // Each spectrum is a UInt32 time followed by three Single arrays of the point count,
            // e.g. 400 points give 4 + 12 × 400 = 4804 bytes.
            bool whole = ReadEntries(records, bodySize - 12, 4 + 12 * points, () => spectra.Add(new FftSpectrum
            {
                TimeStamp = r.ReadUInt32(),
                Avg = ReadFloats(r, points),
                Max = ReadFloats(r, points),
                Z = ReadFloats(r, points),
            }));
            // The first spectrum read becomes the overall one and the rest, in file order, the
            // history. A block with no whole spectrum leaves both untouched.
            if (spectra.Count > 0)
            {
                rec.FftOverall = spectra[0];
                rec.FftHistory.AddRange(spectra.GetRange(1, spectra.Count - 1));
            }
            return whole;
        }

        private static bool ReadSoundRecords(SlmRecord rec, uint records, BinaryReader r, int bodySize)
        {
            // Sound entries vary in length, so the bytes left are tracked here instead of using
            // ReadEntries.
            int left = bodySize;
            for (uint i = 0; i < records; i++)
            {
                // Each entry needs 40 bytes before its data: a UInt32 time, a 32-byte name and a
                // UInt32 data length.
                if (left < 8 + SoundNameSize)
                {
                    return false;
                }
                uint timeStamp = r.ReadUInt32();
                string name = ReadName(r, SoundNameSize);
                int length = (int)r.ReadUInt32();
                left -= 8 + SoundNameSize;
                // A length above int.MaxValue turns negative in the cast. That, or a length longer
                // than the bytes left, stops the read while keeping the entries read so far.
                if (length < 0 || length > left)
                {
                    return false;
                }
                rec.SessionLog.AudioData.Add(new SoundRecord { TimeStamp = timeStamp, Name = name, Data = r.ReadBytes(length) });
                left -= length;
            }
            return true;
        }

        private static void ReadMetaData(SlmRecord rec, BinaryReader r)
        {
            var block = new GeneralMetaBlock();
            // Four texts in fixed order: user, location, job description, note.
            block.GeneralInfo.User = ReadText(r);
            block.GeneralInfo.Location = ReadText(r);
            block.GeneralInfo.JobDescription = ReadText(r);
            block.GeneralInfo.Note = ReadText(r);
            // The texts are also copied to the record's own fields, which SlmExportXlsx writes on
            // the summary sheet.
            rec.MetaRec.GeneralBlock = block;
            rec.User = block.GeneralInfo.User;
            rec.Location = block.GeneralInfo.Location;
            rec.JobDescription = block.GeneralInfo.JobDescription;
            rec.Note = block.GeneralInfo.Note;

            // A UInt32 count, then 16 bytes per edit band: Int32 begin, Int32 end, Int32 action
            // and Single offset.
            uint bands = r.ReadUInt32();
            for (uint i = 0; i < bands; i++)
            {
                rec.MetaRec.EditBandBlock.Add(new EditBandInfo
                {
                    Begin = r.ReadInt32(),
                    End = r.ReadInt32(),
                    Action = (EditBandAction)r.ReadInt32(),
                    Offset = r.ReadSingle(),
                });
            }
        }

        /// <summary>
        /// Reads as many entries of entrySize bytes as the count and the body allow. Returns
        /// false when the body held fewer than the count.
        /// </summary>
        private static bool ReadEntries(uint count, int bodySize, int entrySize, Action readOne)
        {
            // Entries that fit the body: a 170-byte body with 16-byte entries fits 10, and a
            // negative body fits none. An entry size of 0 or less lets the count alone decide.
            long fit = entrySize > 0 ? Math.Max(0, bodySize) / entrySize : count;
            long n = Math.Min(count, fit);
            for (long i = 0; i < n; i++)
            {
                readOne();
            }
            // For example, a count of 12 with room for 10 reads 10 entries and returns false.
            return n == count;
        }

        /// <summary>
        /// The caller has already checked that 12 bytes lie before _end.
        /// </summary>
        private BlockHeader_t ReadHead(int offset)
        {
            return new BlockHeader_t
            {
                tag = BitConverter.ToUInt32(_data, offset),
                length = BitConverter.ToUInt32(_data, offset + 4),
                records = BitConverter.ToUInt32(_data, offset + 8),
            };
        }

        private BinaryReader BodyReader(int offset, int available)
        {
            // The stream covers only this block's body and is read-only; reading past it throws
            // EndOfStreamException instead of running into the next block.
            return new BinaryReader(new MemoryStream(_data, offset + BlockHeadSize, available - BlockHeadSize, false));
        }

        private static float[] ReadFloats(BinaryReader r, int count)
        {
            var values = new float[count];
            for (int i = 0; i < count; i++)
            {
                values[i] = r.ReadSingle();
            }
            return values;
        }

        private static string ReadName(BinaryReader r, int size)
        {
            byte[] bytes = r.ReadBytes(size);
            if (bytes.Length < size)
            {
                throw new EndOfStreamException();
            }
            // The name ends at its first NUL byte, and with none all size bytes are used; e.g. ABC
            // followed by 13 zero bytes gives ABC.
            int length = Array.IndexOf(bytes, (byte)0);
            return Encoding.ASCII.GetString(bytes, 0, length < 0 ? size : length);
        }

        private static string ReadText(BinaryReader r)
        {
            // A UInt16 count limits a text to 65,535 bytes, and a count of 0 gives an empty
            // string.
            int length = r.ReadUInt16();
            byte[] bytes = r.ReadBytes(length);
            if (bytes.Length < length)
            {
                throw new EndOfStreamException();
            }
            return Encoding.UTF8.GetString(bytes);
        }

        /// <summary>
        /// A property block as its structure. A block shorter than the structure leaves the rest
        /// zero; a longer one has its extra bytes ignored.
        /// </summary>
        private static T ToStruct<T>(byte[] block) where T : struct
        {
            // The structure's marshalled size sets the buffer, and the copy takes whichever length
            // is shorter.
            byte[] bytes = new byte[Marshal.SizeOf(typeof(T))];
            Array.Copy(block, bytes, Math.Min(block.Length, bytes.Length));
            return LDConvert.ByteArrayToStruct<T>(bytes);
        }
    }
}
