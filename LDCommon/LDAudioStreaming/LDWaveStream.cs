using System;
using System.IO;
using NAudio.Wave;

namespace LDAudioStreaming
{
    /// <summary>
    /// Uncompressed audio: either a WAV file held in memory, or the meter's live stream of raw
    /// 16-bit PCM, which arrives in pieces through PushBytes.
    /// </summary>
    public class LDWaveStream : LDAudioStream
    {
        /// <summary>
        /// A byte left over when a piece ends in the middle of a 16-bit sample.
        /// </summary>
        private byte? _pendingByte;

        /// <summary>
        /// Raw 16-bit little-endian PCM, interleaved when there are several channels; the first
        /// count bytes of buffer are the first piece.
        /// </summary>
        public LDWaveStream(byte[] buffer, int count, int sampleRate, int channels)
        {
            SetFormat(sampleRate, channels);
            PushBytes(buffer, count);
        }

        /// <summary>
        /// A whole WAV file (PCM of 8 to 32 bits, or IEEE float). With amplify, quiet audio is
        /// raised towards full scale (DynamicGain).
        /// </summary>
        public LDWaveStream(MemoryStream stream, bool amplify)
        {
            using (var reader = new WaveFileReader(stream))
            {
                var format = reader.WaveFormat;
                SetFormat(format.SampleRate, format.Channels);

                var samples = reader.ToSampleProvider();
                var block = new float[4096 * format.Channels];
                int read;
                while ((read = samples.Read(block, 0, block.Length)) > 0)
                {
                    AppendSamples(block, 0, read);
                }
            }
            DynamicGain = amplify;
        }

        /// <summary>
        /// Appends the first count bytes of buffer as 16-bit little-endian PCM.
        /// </summary>
        public override void PushBytes(byte[] buffer, int count)
        {
            if (buffer == null || count <= 0)
            {
                return;
            }

            count = Math.Min(count, buffer.Length);
            byte[] data = buffer;
            int offset = 0;
            if (_pendingByte.HasValue)
            {
                data = new byte[count + 1];
                data[0] = _pendingByte.Value;
                Array.Copy(buffer, 0, data, 1, count);
                count++;
                _pendingByte = null;
            }

            if (count % 2 != 0)
            {
                _pendingByte = data[offset + count - 1];
                count--;
            }
            AppendPcm16(data, offset, count);
        }
    }
}
