/*
 * Checks the audio streams end to end. Test WAV bytes are built from 16-bit samples with
 * WaveAudio's header and read back through LDWaveStream, either from a stream or pushed in live
 * pieces. An embedded Ogg file goes through LDOggStream both from a stream and pushed in chunks.
 * All tests share the helpers Pcm, WavFile and ReadAll. ReadAll drains any LDAudioStream until
 * Read returns 0, so on a live stream it returns only what is buffered so far.
 */
using System;
using System.IO;
using LDAudioStreaming;
using Xunit;

namespace BrireTo.Tests.Siblings
{
    /// <summary>
    /// The audio streams behind the sound-record player and the meter's live audio: WAV files
    /// written with WaveAudio's header and read back, raw PCM arriving in pieces, and Ogg Vorbis
    /// decoded whole and as it arrives.
    /// </summary>
    public class AudioStreamTests
    {
        private static byte[] Pcm(params short[] samples)
        {
            var bytes = new byte[samples.Length * 2];
            // BlockCopy lays the shorts out in the host's byte order, two bytes per sample; on
            // little-endian hosts this is the order WAV PCM uses.
            Buffer.BlockCopy(samples, 0, bytes, 0, bytes.Length);
            return bytes;
        }

        private static byte[] WavFile(int sampleRate, int channels, byte[] pcm)
        {
            var file = new MemoryStream();
            var writer = new BinaryWriter(file);
            // The header declares 16 bits per sample and pcm.Length data bytes, so the file is
            // HeaderSize plus the PCM bytes.
            WaveAudio.WriteHeader(writer, sampleRate, channels, 16, pcm.Length);
            writer.Write(pcm);
            return file.ToArray();
        }

        private static byte[] ReadAll(LDAudioStream stream)
        {
            var all = new MemoryStream();
            var block = new byte[4096];
            int read;
            // The loop stops at the first Read that returns 0, with no retry or wait.
            while ((read = stream.Read(block, 0, block.Length)) > 0)
            {
                all.Write(block, 0, read);
            }
            return all.ToArray();
        }

        [Fact]
        public void Wav_Written_With_WaveAudio_Header_Reads_Back_Sample_For_Sample()
        {
            var samples = new short[8000];
            for (int i = 0; i < samples.Length; i++)
            {
                // This is a 1 kHz sine at 8000 Hz, eight samples per cycle, over one second; the
                // 30000 amplitude stays below 32767, so the samples never clip.
                samples[i] = (short)(Math.Sin(2 * Math.PI * 1000 * i / 8000.0) * 30000);
            }
            byte[] file = WavFile(8000, 1, Pcm(samples));

            Assert.Equal(WaveAudio.HeaderSize + 16000, file.Length);
            // The second argument turns amplification off here, so the samples must come back
            // unchanged; the next test passes true.
            var stream = new LDWaveStream(new MemoryStream(file), false);

            Assert.Equal(8000, stream.SampleRate);
            Assert.Equal(1, stream.Channels);
            // Length counts data bytes only, without the header: 8000 samples × 2 bytes = 16000.
            Assert.Equal(16000, stream.Length);
            Assert.Equal(TimeSpan.FromSeconds(1), stream.TotalTime);
            Assert.Equal(Pcm(samples), ReadAll(stream));
            // After reading to the end, the playback time has advanced to the full duration.
            Assert.Equal(stream.TotalTime, stream.CurrentTime);

            // The spectrum of the 1 kHz tone peaks in the band that holds 1 kHz (4000 Hz / 32).
            float[] fft = stream.FFT;
            Assert.Equal(LDAudioStream.FftBandCount, fft.Length);
            Assert.Equal(8, Array.IndexOf(fft, Max(fft)));

            // Seeking by time lands on a whole frame.
            stream.CurrentTime = TimeSpan.FromSeconds(0.5);
            // Position is in bytes: 0.5 s × 8000 frames/s × 1 channel × 2 bytes = 8000.
            Assert.Equal(8000, stream.Position);
        }

        [Fact]
        public void Amplified_Record_Is_Raised_To_Full_Scale_Within_The_Gain_Limit()
        {
            // Two stereo frames whose peak, 3277, is raised to 32767, a gain just under 10; the
            // other samples scale by the same factor, so 1000 becomes 9999.
            byte[] quiet = WavFile(8000, 2, Pcm(3277, -1638, 0, 1000));
            var amplified = new LDWaveStream(new MemoryStream(quiet), true);
            Assert.Equal(Pcm(32767, -16379, 0, 9999), ReadAll(amplified));

            // Near silence is raised by MaxGain at most; Volume scales on top.
            byte[] faint = WavFile(8000, 1, Pcm(101, -50));
            var limited = new LDWaveStream(new MemoryStream(faint), true) { Volume = 0.5f };
            // Full scale for a peak of 101 would need a gain near 324. Instead 101 comes out as
            // 2256 at Volume 0.5, i.e. 4512 before halving, so the capped gain applies first and
            // Volume multiplies after.
            Assert.Equal(Pcm(2256, -1117), ReadAll(limited));
        }

        [Fact]
        public void Live_Pcm_Split_Mid_Sample_Is_Joined_And_Buffered_Time_Follows_The_Reads()
        {
            byte[] pcm = Pcm(1, -2, 300, -400, 5000, -6000);
            // Only the first 3 bytes are given: one whole sample and a lone byte, and
            // BufferedSamples counts only the whole sample.
            var stream = new LDWaveStream(pcm, 3, 8000, 1);
            Assert.Equal(1, stream.BufferedSamples);

            var rest = new byte[16];
            Array.Copy(pcm, 3, rest, 0, pcm.Length - 3);
            // Only the 9 bytes named by the count are pushed, not the whole 16-byte array. The
            // held byte joins the first pushed byte, giving 12 bytes, i.e. 6 samples.
            stream.PushBytes(rest, pcm.Length - 3);
            Assert.Equal(6, stream.BufferedSamples);
            Assert.Equal(TimeSpan.FromSeconds(6 / 8000.0), stream.TimeBuffered);

            var block = new byte[8];
            // Eight bytes take four samples, leaving two of the six buffered.
            Assert.Equal(8, stream.Read(block, 0, 8));
            Assert.Equal(Pcm(1, -2, 300, -400), block);
            Assert.Equal(2, stream.BufferedSamples);
            Assert.Equal(4, stream.Read(block, 0, 8));
            // An empty live stream returns 0 instead of blocking, and a later push makes data
            // readable again.
            Assert.Equal(0, stream.Read(block, 0, 8));

            stream.PushBytes(Pcm(7), 2);
            Assert.Equal(2, stream.Read(block, 0, 8));
            Assert.Equal(Pcm(7), new[] { block[0], block[1] });
        }

        [Fact]
        public void Ogg_Vorbis_Decodes_The_Same_Whole_Or_Arriving_In_Pieces()
        {
            byte[] ogg;
            using (var resource = typeof(AudioStreamTests).Assembly.GetManifestResourceStream("Siblings.tone.ogg"))
            {
                var copy = new MemoryStream();
                resource.CopyTo(copy);
                ogg = copy.ToArray();
            }

            var whole = new LDOggStream(new MemoryStream(ogg), false);
            Assert.Equal(8000, whole.SampleRate);
            Assert.Equal(1, whole.Channels);
            Assert.Equal(TimeSpan.FromSeconds(2), whole.TotalTime);
            byte[] expected = ReadAll(whole);

            // The meter's pieces are cut anywhere, also inside page headers.
            var live = new LDOggStream(ogg, 100);
            for (int offset = 100; offset < ogg.Length; offset += 333)
            {
                var piece = new byte[333];
                int count = Math.Min(333, ogg.Length - offset);
                Array.Copy(ogg, offset, piece, 0, count);
                live.PushBytes(piece, count);
            }
            Assert.Equal(8000, live.SampleRate);

            var deadline = DateTime.UtcNow.AddSeconds(10);
            // Pushed data is decoded in the background, so the test polls Length until it matches
            // the whole-stream output or 10 s pass, and only then compares.
            while (live.Length < expected.Length && DateTime.UtcNow < deadline)
            {
                System.Threading.Thread.Sleep(20);
            }
            Assert.Equal(expected, ReadAll(live));
            live.Dispose();

            // Two hundred zero bytes hold no Ogg page, and the constructor rejects them with
            // InvalidDataException.
            Assert.Throws<InvalidDataException>(() => new LDOggStream(new MemoryStream(new byte[200]), false));
        }

        private static float Max(float[] values)
        {
            // An empty array returns float.MinValue.
            float max = float.MinValue;
            foreach (float value in values)
            {
                max = Math.Max(max, value);
            }
            return max;
        }
    }
}
