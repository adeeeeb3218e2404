using System;
using System.IO;
using System.Threading;
using BrireTo.SelmeVex.LDOgg;
using NVorbis;

namespace LDAudioStreaming
{
    /// <summary>
    /// Ogg Vorbis audio, decoded by NVorbis: either a whole file held in memory, or the meter's
    /// compressed live stream, whose pieces arrive through PushBytes and are decoded on a
    /// background thread as they come.
    /// </summary>
    public class LDOggStream : LDAudioStream
    {
        private const int DecodeFrames = 256;

        private readonly OggPacketReader _reader = new OggPacketReader();
        private Thread _decodeThread;

        /// <summary>
        /// The first piece of a live stream: the first count bytes of buffer.
        /// </summary>
        public LDOggStream(byte[] buffer, int count)
        {
            PushBytes(buffer, count);
            _decodeThread = new Thread(Decode) { IsBackground = true, Name = "Ogg Vorbis decoder" };
            _decodeThread.Start();
        }

        /// <summary>
        /// A whole Ogg Vorbis file, decoded at once. With amplify, quiet audio is raised towards
        /// full scale (DynamicGain).
        /// </summary>
        public LDOggStream(MemoryStream stream, bool amplify)
        {
            byte[] data = stream.ToArray();
            PushBytes(data, data.Length);
            _reader.End();
            Decode();
            if (WaveFormat == null || DecodeError != null)
            {
                throw new InvalidDataException("The data is not Ogg Vorbis audio that can be decoded.", DecodeError);
            }
            DynamicGain = amplify;
        }

        /// <summary>
        /// Set when decoding stopped on bad data.
        /// </summary>
        private Exception DecodeError { get; set; }

        /// <summary>
        /// Appends the first count bytes of buffer, Ogg data following what came before.
        /// </summary>
        public override void PushBytes(byte[] buffer, int count)
        {
            if (buffer == null || count <= 0)
            {
                return;
            }

            _reader.Append(buffer, 0, Math.Min(count, buffer.Length));
            if (WaveFormat == null && _reader.FirstPacket != null)
            {
                ReadIdentification(_reader.FirstPacket.Data);
            }
        }

        /// <summary>
        /// The Vorbis identification header: type 1, "vorbis", version, channels, sample rate.
        /// </summary>
        private void ReadIdentification(byte[] header)
        {
            if (header.Length < 16 || header[0] != 1 || header[1] != 'v' || header[2] != 'o' || header[3] != 'r'
                || header[4] != 'b' || header[5] != 'i' || header[6] != 's')
            {
                throw new InvalidDataException("The stream does not begin with a Vorbis identification header.");
            }
            SetFormat(BitConverter.ToInt32(header, 12), header[11]);
        }

        /// <summary>
        /// Decodes packets as the reader hands them over, until the reader ends.
        /// </summary>
        private void Decode()
        {
            try
            {
                using (var decoder = new StreamDecoder(_reader))
                {
                    var block = new float[DecodeFrames * decoder.Channels];
                    int read;
                    while ((read = decoder.Read(new Span<float>(block), 0, block.Length)) > 0)
                    {
                        AppendSamples(block, 0, read);
                    }
                }
            }
            catch (Exception ex)
            {
                DecodeError = ex;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _reader.End();
                _decodeThread?.Join(1000);
            }
            base.Dispose(disposing);
        }
    }
}
