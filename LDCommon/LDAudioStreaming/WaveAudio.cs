using System;
using System.IO;
using System.Text;

namespace LDAudioStreaming
{
    /// <summary>
    /// Helpers for WAV files of PCM audio.
    /// </summary>
    public static class WaveAudio
    {
        /// <summary>
        /// Size of the header WriteHeader writes; the PCM data follows it.
        /// </summary>
        public const int HeaderSize = 44;

        /// <summary>
        /// Writes the 44-byte RIFF/WAVE header of a PCM file at the writer's position: a "fmt "
        /// chunk for the format given and a "data" chunk of dataLength bytes.
        /// </summary>
        public static void WriteHeader(BinaryWriter writer, int sampleRate, int channels, int bitsPerSample, int dataLength)
        {
            if (writer == null)
            {
                throw new ArgumentNullException(nameof(writer));
            }

            short blockAlign = (short)(channels * ((bitsPerSample + 7) / 8));
            writer.Write(Encoding.ASCII.GetBytes("RIFF"));
            writer.Write(HeaderSize - 8 + dataLength);
            writer.Write(Encoding.ASCII.GetBytes("WAVE"));
            writer.Write(Encoding.ASCII.GetBytes("fmt "));
            writer.Write(16);
            writer.Write((short)1);
            writer.Write((short)channels);
            writer.Write(sampleRate);
            writer.Write(sampleRate * blockAlign);
            writer.Write(blockAlign);
            writer.Write((short)bitsPerSample);
            writer.Write(Encoding.ASCII.GetBytes("data"));
            writer.Write(dataLength);
            writer.Flush();
        }
    }
}
