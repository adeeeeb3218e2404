using NVorbis;

namespace BrireTo.SelmeVex.LDOgg
{
    /// <summary>
    /// One packet of a logical Ogg stream, read bit by bit by the Vorbis decoder.
    /// </summary>
    public class OggPacket : DataPacket
    {
        private readonly byte[] _data;
        private int _next;

        public OggPacket(byte[] data, long? granulePosition, bool isEndOfStream)
        {
            _data = data;
            GranulePosition = granulePosition;
            IsEndOfStream = isEndOfStream;
        }

        public byte[] Data
        {
            get { return _data; }
        }

        protected override int TotalBits
        {
            get { return _data.Length * 8; }
        }

        protected override int ReadNextByte()
        {
            return _next < _data.Length ? _data[_next++] : -1;
        }
    }
}
