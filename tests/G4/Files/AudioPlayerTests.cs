using System;
using System.IO;
using System.Text;
using BrireTo.SelmeVex.G4.Utilities;
using LDAudioStreaming;
using Xunit;

namespace BrireTo.Tests.G4.Files
{
    /// <summary>
    /// The sound records G4 plays are wave or Ogg Vorbis; AudioPlayer picks the stream by the
    /// first bytes of the record and reads its running time from it.
    /// </summary>
    public class AudioPlayerTests
    {
        [Fact]
        public void Run_time_comes_from_a_wave_or_an_ogg_record_and_other_data_gives_no_stream()
        {
            var wav = new MemoryStream();
            using (var writer = new BinaryWriter(wav, Encoding.ASCII, true))
            {
                WaveAudio.WriteHeader(writer, 8000, 1, 16, 4000 * 2);
                writer.Write(new byte[4000 * 2]);
            }
            Assert.Equal(500, AudioPlayer.GetRunTime(wav.ToArray()), 3);

            byte[] ogg;
            using (var resource = typeof(AudioPlayerTests).Assembly.GetManifestResourceStream("Siblings.tone.ogg"))
            {
                var copy = new MemoryStream();
                resource.CopyTo(copy);
                ogg = copy.ToArray();
            }
            Assert.Equal(2000, AudioPlayer.GetRunTime(ogg), 3);

            Assert.Null(AudioPlayer.GetAudioStreamFromBuffer(Encoding.ASCII.GetBytes("fLaC and more")));
        }
    }
}
