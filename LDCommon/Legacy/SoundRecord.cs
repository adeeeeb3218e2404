namespace BrireTo.SelmeVex.LDCommon.Legacy
{
    /// <summary>
    /// A sound recording kept in a data record: a complete WAV or Ogg file, and when it started.
    /// </summary>
    public class SoundRecord
    {
        /// <summary>Name the meter gave the recording.</summary>
        public string Name { get; set; }

        /// <summary>Start, in seconds since SlmConstants.Epoch.</summary>
        public uint TimeStamp { get; set; }

        /// <summary>The recording as a file (RIFF/WAVE or Ogg).</summary>
        public byte[] Data { get; set; }
    }
}
