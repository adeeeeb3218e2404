/*
 * Assembles SLM data records in memory. Each builder method writes one block body through a
 * BinaryWriter, wraps it with tag, total length and entry count, and queues it. Record then writes
 * a fixed head block followed by the queued blocks in call order. Ldbin and Slmdl wrap one or more
 * finished records in the two container layouts the translator reads. Public fields let a test
 * change serial, mode, start time and names before calling Record, and every block method returns
 * the builder so calls chain. BinaryWriter writes all numbers little-endian.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace BrireTo.Tests.Records
{
    /// <summary>
    /// Writes SLM data records in the block layout the translator reads (tag, length, entries,
    /// then the body), so that the tests can make .ldbin and .slmdl files of their own.
    /// </summary>
    internal class SlmFileBuilder
    {
        /// <summary>
        /// Finished blocks, header included, in the order they were added; Record writes them out
        /// in this order.
        /// </summary>
        private readonly List<byte[]> _blocks = new List<byte[]>();

        public uint Serial = 1234;
        public int Mode;
        public uint StartTime;
        public float RunTime = 60;
        public string Model = "831C";
        public string Firmware = "4.1.2";
        public string DataFileName = "831C_1234.001";

        /// <summary>
        /// Seconds from 1970-01-01 UTC to the given UTC time, with any fraction dropped by the uint
        /// cast; tests add whole seconds to it for sample and event times.
        /// </summary>
        public static uint Epoch(int year, int month, int day, int hour, int minute, int second)
        {
            return (uint)(new DateTime(year, month, day, hour, minute, second, DateTimeKind.Utc) - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }

        /// <summary>
        /// The body is written to its own buffer first so its size is known. The stored length is
        /// 12 + body size, the 12 being the tag, length and entries fields themselves, so a body of
        /// one int gives 16. The method is public, so a test can add tags that no named method
        /// writes.
        /// </summary>
        public SlmFileBuilder Block(uint tag, uint entries, Action<BinaryWriter> body)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            body(w);
            byte[] bytes = ms.ToArray();
            var block = new MemoryStream();
            var bw = new BinaryWriter(block);
            bw.Write(tag);
            bw.Write((uint)(12 + bytes.Length));
            bw.Write(entries);
            bw.Write(bytes);
            _blocks.Add(block.ToArray());
            return this;
        }

        /// <summary>Measurement properties: TH period index, day/evening/night starts, penalties, FFT settings.</summary>
        public SlmFileBuilder MeasProps(uint thPeriod, uint day = 25200, uint evening = 68400, uint night = 79200,
            float eveningPenalty = 5, float nightPenalty = 10, uint rmsWeight = 0, uint spectrumWeight = 0,
            uint span = 0, uint lines = 0, uint window = 1, uint tonality = 1, float seekDelta = 6, float regression = 0.75f)
        {
            // Tag 2 with one entry: four uints (period index, then day, evening and night starts
            // in seconds, e.g. 25200 = 7 × 3600), two float penalties, six uint settings and two
            // floats, 56 bytes in all.
            return Block(2, 1, w =>
            {
                foreach (uint v in new[] { thPeriod, day, evening, night })
                    w.Write(v);
                w.Write(eveningPenalty);
                w.Write(nightPenalty);
                foreach (uint v in new[] { rmsWeight, spectrumWeight, span, lines, window, tonality })
                    w.Write(v);
                w.Write(seekDelta);
                w.Write(regression);
            });
        }

        public SlmFileBuilder SysPrefs(uint dateFormat, byte sysFill)
        {
            // Tag 1: an int 4, an int 64 that the translated record reports as
            // SysPropertiesBlockSize, the date format, then 64 copies of sysFill.
            return Block(1, 1, w =>
            {
                w.Write(4);
                w.Write(64);
                w.Write(dateFormat);
                for (int i = 0; i < 64; i++)
                    w.Write(sysFill);
            });
        }

        public SlmFileBuilder Metrics(params Tuple<string, float>[] metrics)
        {
            // Tag 0x11 with one entry per metric, each a 16-byte name followed by its float value,
            // 20 bytes apiece.
            return Block(0x11, (uint)metrics.Length, w =>
            {
                foreach (var m in metrics)
                {
                    Name(w, m.Item1, 16);
                    w.Write(m.Item2);
                }
            });
        }

        /// <summary>A time history of one or more metrics; samples are (time, action, values).</summary>
        public SlmFileBuilder TimeHistory(uint tag, string[] names, IList<Tuple<uint, uint, float[]>> samples, int oba11 = 0)
        {
            // Entries is the sample count. The body has four ushorts (name count, oba11 and two
            // zeros), then 16-byte names, then per sample a uint time, a uint action and its
            // floats. Nothing checks that each sample has one float per name; the callers keep
            // them equal, so two names give 16-byte samples.
            return Block(tag, (uint)samples.Count, w =>
            {
                w.Write((ushort)names.Length);
                w.Write((ushort)oba11);
                w.Write((ushort)0);
                w.Write((ushort)0);
                foreach (string n in names)
                    Name(w, n, 16);
                foreach (var s in samples)
                {
                    w.Write(s.Item1);
                    w.Write(s.Item2);
                    foreach (float v in s.Item3)
                        w.Write(v);
                }
            });
        }

        public SlmFileBuilder Events(params float[][] events)
        {
            // Tag 0x14. Each event array needs at least four values: the first is cast to uint as
            // the time, and the next three are written as floats.
            return Block(0x14, (uint)events.Length, w =>
            {
                foreach (float[] e in events)
                {
                    w.Write((uint)e[0]);
                    w.Write(e[1]);
                    w.Write(e[2]);
                    w.Write(e[3]);
                }
            });
        }

        public SlmFileBuilder Meta(string user, string location, string job, string note, params Tuple<int, int, int, float>[] bands)
        {
            // Tag 0x18. The four strings are UTF-8, each preceded by its byte length as a ushort.
            // A uint band count follows, then three ints and a float per band.
            return Block(0x18, 1, w =>
            {
                foreach (string s in new[] { user, location, job, note })
                {
                    byte[] b = Encoding.UTF8.GetBytes(s);
                    w.Write((ushort)b.Length);
                    w.Write(b);
                }
                w.Write((uint)bands.Length);
                foreach (var b in bands)
                {
                    w.Write(b.Item1);
                    w.Write(b.Item2);
                    w.Write(b.Item3);
                    w.Write(b.Item4);
                }
            });
        }

        /// <summary>FFT block: count, duration, then the overall spectrum and the history (avg, max, z per line).</summary>
        public SlmFileBuilder Fft(uint count, float duration, int points, params Func<int, float>[] spectra)
        {
            // Tag 0x16 with one entry per spectrum function. The body holds count, duration and
            // point count, then per spectrum its index and three runs of points values. The runs
            // are the function plus 0, 1 and 2, so i => 30 gives runs of 30, 31 and 32.
            return Block(0x16, (uint)spectra.Length, w =>
            {
                w.Write(count);
                w.Write(duration);
                w.Write((uint)points);
                for (int s = 0; s < spectra.Length; s++)
                {
                    w.Write((uint)s);
                    for (int k = 0; k < 3; k++)
                        for (int i = 0; i < points; i++)
                            w.Write(spectra[s](i) + k);
                }
            });
        }

        /// <summary>The record: its head block, then the blocks added so far.</summary>
        public byte[] Record()
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            // Head block: tag 0x10 and length 12 + 16 (serial, mode, start, run time) + 16 + 16 +
            // 32 for the three names, 92 bytes in all. Its entry count is the number of blocks
            // that follow.
            w.Write(0x10u);
            w.Write((uint)(12 + 16 + 16 + 16 + 32));
            w.Write((uint)_blocks.Count);
            w.Write(Serial);
            w.Write(Mode);
            w.Write(StartTime);
            w.Write(RunTime);
            Name(w, Model, 16);
            Name(w, Firmware, 16);
            Name(w, DataFileName, 32);
            foreach (byte[] b in _blocks)
                w.Write(b);
            return ms.ToArray();
        }

        /// <summary>
        /// The header is five ints: two fixed marker words, the value 1, the record count and the
        /// summed size of all records. The records then follow back to back.
        /// </summary>
        public static byte[] Ldbin(params byte[][] records)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            int size = 0;
            foreach (byte[] r in records)
                size += r.Length;
            w.Write(0x00004c44);
            w.Write(0x0042494E);
            w.Write(1);
            w.Write(records.Length);
            w.Write(size);
            foreach (byte[] r in records)
                w.Write(r);
            return ms.ToArray();
        }

        /// <summary>
        /// Unlike Ldbin, this layout has one marker word and the record count but no size field
        /// before the records.
        /// </summary>
        public static byte[] Slmdl(params byte[][] records)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write(0x4C444D53);
            w.Write(records.Length);
            foreach (byte[] r in records)
                w.Write(r);
            return ms.ToArray();
        }

        /// <summary>
        /// A fixed-width ASCII field: zero-padded when short, cut to size when long. Encoding.ASCII
        /// turns characters outside ASCII into '?'.
        /// </summary>
        private static void Name(BinaryWriter w, string s, int size)
        {
            byte[] b = new byte[size];
            byte[] src = Encoding.ASCII.GetBytes(s);
            Array.Copy(src, b, Math.Min(src.Length, size));
            w.Write(b);
        }
    }
}
