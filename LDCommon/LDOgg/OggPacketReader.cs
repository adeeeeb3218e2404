using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using NVorbis.Contracts;

namespace BrireTo.SelmeVex.LDOgg
{
    /// <summary>
    /// Splits Ogg data that arrives in pieces into the packets of its first logical stream, and
    /// hands them to a decoder in order. GetNextPacket waits for the next packet until End is
    /// called; after that it returns null once the queue is empty, which ends the decoding.
    /// </summary>
    public class OggPacketReader : IPacketProvider
    {
        private const int HeaderSize = 27;
        private const byte ContinuedFlag = 0x01;
        private const byte EndOfStreamFlag = 0x04;

        private readonly object _sync = new object();
        private readonly Queue<OggPacket> _packets = new Queue<OggPacket>();
        private readonly MemoryStream _partial = new MemoryStream();
        private byte[] _pending = new byte[0];
        private int _pendingCount;
        private int? _serial;
        private bool _ended;

        /// <summary>
        /// The stream's first packet (for Vorbis, the identification header), once it has arrived.
        /// </summary>
        public OggPacket FirstPacket { get; private set; }

        public bool CanSeek
        {
            get { return false; }
        }

        public int StreamSerial
        {
            get { return _serial ?? 0; }
        }

        /// <summary>
        /// Adds the first count bytes of buffer and queues every packet completed by them.
        /// </summary>
        public void Append(byte[] buffer, int offset, int count)
        {
            lock (_sync)
            {
                if (_pendingCount + count > _pending.Length)
                {
                    Array.Resize(ref _pending, Math.Max(_pending.Length * 2, _pendingCount + count));
                }
                Array.Copy(buffer, offset, _pending, _pendingCount, count);
                _pendingCount += count;

                int used = 0;
                int pageLength;
                while ((pageLength = NextPage(used, out int skipped)) > 0)
                {
                    ReadPage(used + skipped);
                    used += skipped + pageLength;
                }
                int garbage = SkipToCapture(used);
                used = garbage >= 0 ? used + garbage : Math.Max(used, _pendingCount - 3);

                Array.Copy(_pending, used, _pending, 0, _pendingCount - used);
                _pendingCount -= used;
                Monitor.PulseAll(_sync);
            }
        }

        /// <summary>
        /// No more data will come: waiting readers get null once the queue is empty.
        /// </summary>
        public void End()
        {
            lock (_sync)
            {
                _ended = true;
                Monitor.PulseAll(_sync);
            }
        }

        public IPacket GetNextPacket()
        {
            lock (_sync)
            {
                while (_packets.Count == 0 && !_ended)
                {
                    Monitor.Wait(_sync);
                }
                return _packets.Count > 0 ? _packets.Dequeue() : null;
            }
        }

        public IPacket PeekNextPacket()
        {
            lock (_sync)
            {
                while (_packets.Count == 0 && !_ended)
                {
                    Monitor.Wait(_sync);
                }
                return _packets.Count > 0 ? _packets.Peek() : null;
            }
        }

        /// <summary>
        /// Packets are decoded once, as they arrive: the player seeks in the decoded audio.
        /// </summary>
        public long SeekTo(long granulePos, int preRoll, GetPacketGranuleCount getPacketGranuleCount)
        {
            throw new NotSupportedException("An Ogg stream read as it arrives cannot seek.");
        }

        public long GetGranuleCount()
        {
            throw new NotSupportedException("An Ogg stream read as it arrives has no known length.");
        }

        /// <summary>
        /// Length of the whole page found at (or after) start, 0 while it has not all arrived.
        /// skipped is the number of bytes before its capture pattern.
        /// </summary>
        private int NextPage(int start, out int skipped)
        {
            skipped = SkipToCapture(start);
            if (skipped < 0)
            {
                return 0;
            }

            int page = start + skipped;
            if (_pendingCount - page < HeaderSize)
            {
                return 0;
            }
            int segments = _pending[page + 26];
            if (_pendingCount - page < HeaderSize + segments)
            {
                return 0;
            }
            int length = HeaderSize + segments;
            for (int i = 0; i < segments; i++)
            {
                length += _pending[page + HeaderSize + i];
            }
            return _pendingCount - page < length ? 0 : length;
        }

        /// <summary>
        /// Bytes from start to the next "OggS", or -1 when none has arrived (the last three
        /// bytes are kept, as they may begin one).
        /// </summary>
        private int SkipToCapture(int start)
        {
            for (int i = start; i + 3 < _pendingCount; i++)
            {
                if (_pending[i] == 'O' && _pending[i + 1] == 'g' && _pending[i + 2] == 'g' && _pending[i + 3] == 'S')
                {
                    return i - start;
                }
            }
            return -1;
        }

        private void ReadPage(int page)
        {
            byte flags = _pending[page + 5];
            long granule = BitConverter.ToInt64(_pending, page + 6);
            int serial = BitConverter.ToInt32(_pending, page + 14);
            int segments = _pending[page + 26];

            if (_serial == null)
            {
                _serial = serial;
            }
            if (serial != _serial)
            {
                return;
            }

            // A page that does not continue a packet drops the unfinished one before it.
            if ((flags & ContinuedFlag) == 0)
            {
                _partial.SetLength(0);
            }

            int body = page + HeaderSize + segments;
            OggPacket last = null;
            for (int i = 0; i < segments; i++)
            {
                int size = _pending[page + HeaderSize + i];
                _partial.Write(_pending, body, size);
                body += size;
                if (size < 255)
                {
                    last = new OggPacket(_partial.ToArray(), null, false);
                    _packets.Enqueue(last);
                    if (FirstPacket == null)
                    {
                        FirstPacket = last;
                    }
                    _partial.SetLength(0);
                }
            }

            // The page's granule position belongs to the last packet that ends on it.
            if (last != null)
            {
                last.GranulePosition = granule;
                last.IsEndOfStream = (flags & EndOfStreamFlag) != 0;
            }
        }
    }
}
