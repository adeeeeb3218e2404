using BrireTo.SelmeVex.G4.Utilities;
using BrireTo.SelmeVex.LDCommon.Legacy;
using System;
using System.Collections.Generic;
using System.Windows.Threading;

namespace BrireTo.SelmeVex.G4.Core
{
    /// <summary>
    /// Connects embedded pages to AudioPlayer. Work that touches the player is queued on the
    /// dispatcher of the thread that built this object.
    /// </summary>
    public class AudioPlayerBridge
    {
        private Dispatcher _dispatcher;
        private AudioPlayer _player;
        private IList<SoundRecord> _soundRecords;
        /// <summary>
        /// -1 means nothing is loaded, so any valid index will load at first.
        /// </summary>
        private int _curRecord = -1;

        public AudioPlayerBridge()
        {
            _dispatcher = Dispatcher.CurrentDispatcher;
            _player = new AudioPlayer();
            _player.UpdateTimes += new BrireTo.SelmeVex.G4.Utilities.TimeUpdates(_player_UpdateTimes);
            _player.Volume = 1.0;
        }

        /// <summary>
        /// Must be called before SelectSoundRecord, SelectSoundRecordAndPos or Count, which read
        /// _soundRecords without a null check.
        /// </summary>
        public void SetSources(IList<SoundRecord> soundRecords)
        {
            // This doesn't need to be marshaled to the AudioPlayer thread
            // since soundRecords isn't changed after the initial assignment.
            _soundRecords = soundRecords;
        }

        public void SelectSoundRecord(Int32 recordNumber)
        {
            // Out-of-range indices and reselecting the current record are ignored. The check runs
            // on the caller's thread, but _curRecord is updated later on the dispatcher, so two
            // quick calls with the same index can both pass it.
            if (recordNumber >= 0 && recordNumber < _soundRecords.Count && _curRecord != recordNumber)
            {
                _dispatcher.BeginInvoke(new Action(() =>
                    {
                        _curRecord = recordNumber;
                        _player.Load(_soundRecords[recordNumber].Data);
                    }));
            }
        }

        public void SelectSoundRecordAndPos(Int32 recordNumber, Double offset)
        {
            // The offset only applies when the record changes; if the record is already loaded,
            // the whole call does nothing, including the seek.
            if (recordNumber >= 0 && recordNumber < _soundRecords.Count && _curRecord != recordNumber)
            {
                _dispatcher.BeginInvoke(new Action(() =>
                {
                    _curRecord = recordNumber;
                    _player.Load(_soundRecords[recordNumber].Data);
                    // Negative offsets are clamped to 0 ms, e.g. -250 becomes the start of the
                    // clip.
                    if (offset < 0)
                    {
                        offset = 0;
                    }
                    _player.Position = TimeSpan.FromMilliseconds(offset);
                }));
            }
        }

        private void _player_UpdateTimes(object sender, TimeUpdateEventArgs e)
        {
        }

        public void Play()
        {
            _dispatcher.BeginInvoke(new Action(() =>
                {
                    _player.Play();
                }));
        }

        public void Stop()
        {
            _dispatcher.BeginInvoke(new Action(() =>
                {
                    _player.Stop();
                }));
        }

        public void Pause()
        {
            _dispatcher.BeginInvoke(new Action(() =>
                {
                    _player.Pause();
                }));
        }

        public Int32 Count
        {
            get { return _soundRecords.Count; }
        }

        public Double Position
        {
            get
            {
                // This doesn't need to be marshaled to the AudioPlayer thread
                // because the only property we read is TotalMilliseconds, which
                // is guaranteed to be thread safe, according to the docs.
                return _player.Position.TotalMilliseconds;
            }
            // Unlike the select methods, the setter runs on the caller's thread and is not queued
            // on the dispatcher.
            set
            {
                _player.Position = TimeSpan.FromMilliseconds(value);
            }
        }

        public Double Length
        {
            get
            {
                // This doesn't need to be marshaled to the AudioPlayer thread
                // because the only property we read is TotalMilliseconds, which
                // is guaranteed to be thread safe, according to the docs.
                return _player.Length.TotalMilliseconds;
            }
        }

        public Double Volume
        {
            get
            {
                return _player.Volume;
            }
            set
            {
                _player.Volume = value;
            }
        }
    }
}
