/*
 * Plays WAV or Ogg audio held in a byte array through NAudio and reports playback progress to
 * listeners. Load closes any current player, builds a stream from the buffer and binds a new
 * WaveOut to it; Play, Pause, Resume and Stop then drive that player. Those calls also start and
 * stop a 100 ms DispatcherTimer that raises UpdateTimes with the position and length. A player
 * that is still playing when it is closed is parked in _deadPlayers and only disposed once its
 * PlaybackStopped event arrives. A stop on the current player rewinds it and raises PlaybackEnded.
 */
using BrireTo.SelmeVex.G4.Utilities;
using BrireTo.SelmeVex.LDCommon.Utilities;
using NAudio.Wave;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Threading;

namespace BrireTo.SelmeVex.G4.Utilities {
    public class TimeUpdateEventArgs : EventArgs {
        public TimeSpan Position { get; set; }
        public TimeSpan Total { get; set; }
    }
    public class AudioPlayer {
        private double _volume;
        private TimeSpan _position;

        /// <summary>
        /// The value is kept even when no source is loaded, so Load can apply it to the next stream
        /// it builds.
        /// </summary>
        public double Volume { get => _volume; set { _volume = value; if (_source != null) { _source.Volume = (float)value; } } }

        public TimeSpan Position {
            get => _source?.CurrentTime ?? TimeSpan.Zero;
            // Setting the position raises an update at once, so listeners see a seek without
            // waiting up to 100 ms for the next tick; _position only records the value, and reads
            // always come from the source.
            set { _position = value; if (_source != null) { _source.CurrentTime = value; } Timer_Tick(this, new EventArgs()); }
        }

        public TimeSpan Length => _source?.TotalTime ?? TimeSpan.Zero;

        public event TimeUpdates UpdateTimes;

        public event EventHandler PlaybackEnded;

        LDAudioStreaming.LDAudioStream _source;
        IWavePlayer _player;
        /// <summary>
        /// Holds each player replaced by Close together with its stream, until that player's stop
        /// event lets both be released.
        /// </summary>
        Dictionary<IWavePlayer, LDAudioStreaming.LDAudioStream> _deadPlayers = new Dictionary<IWavePlayer, LDAudioStreaming.LDAudioStream>();
        System.Windows.Threading.DispatcherTimer timer = new DispatcherTimer();

        public AudioPlayer() {
            timer.Interval = TimeSpan.FromSeconds(.1);
            timer.Tick += Timer_Tick;
        }
        private void Timer_Tick(object sender, EventArgs e) {
            UpdateTimes?.Invoke(this, new TimeUpdateEventArgs { Position = Position, Total = Length});
        }
        public void Pause() {
            if (_source != null && _player != null && _player.PlaybackState == PlaybackState.Playing) {
                timer.Stop();
                _player.Pause();
            }
        }
        public void Stop() {
            if (_source != null && _player != null) {
                // Stopping a playing player leaves the rewind to Player_PlaybackStopped; a player
                // that is not playing is rewound here instead of being stopped.
                if (_player.PlaybackState == PlaybackState.Playing) {
                    timer.Stop();
                    _player.Stop();
                } else {
                    Position = TimeSpan.Zero;
                }
            }
        }
        public void Resume() {
            if (_source != null && _player != null && _player.PlaybackState == PlaybackState.Paused) {
                _player.Play();
                timer.Start();
            }
        }
        public void Play() {
            if (_source != null && _player != null) {
                if (_player.PlaybackState == PlaybackState.Stopped) {
                    _player.Play();
                } else
                if (_player.PlaybackState == PlaybackState.Paused) {
                    _player.Play();
                }
                // When the player is already playing, neither branch runs and only the timer is
                // restarted.
                timer.Start();
            }
        }
        public void Close() {
            timer.Stop();
            if (_source != null && _player != null) {
                if (_player.PlaybackState != PlaybackState.Playing) {
                    // A stopped or paused player is not stopped by Stop, so it is disposed here.
                    DisposeOfDeadPlayer(_player, _source);
                } else {
                    _deadPlayers.Add(_player, _source);
                    // Stop must run before the fields are cleared because it reads _player; the
                    // player's stop event then finds it in _deadPlayers and disposes it.
                    Stop();
                }
                _player = null;
                _source = null;
            }
        }
        public static LDAudioStreaming.LDAudioStream GetAudioStreamFromBuffer(byte[] buffer) {
            MemoryStream ms = new MemoryStream(buffer);
            LDAudioStreaming.LDAudioStream source = default(LDAudioStreaming.LDAudioStream);
            // The format is picked from the first bytes, ignoring case: RIFF means WAV and a
            // leading OGG means Ogg; any other buffer returns null.
            if (Encoding.ASCII.GetString(buffer, 0, 4).ToLower() == "riff") {
                //WAVE
                source = new LDAudioStreaming.LDWaveStream(ms, RegistryAccess.Get("AudioPlayerDialog", "AmplifySoundRecord", true));
            } else if (Encoding.ASCII.GetString(buffer, 0, 3).ToLower() == "ogg") {
                //OGG
                source = new LDAudioStreaming.LDOggStream(ms, RegistryAccess.Get("AudioPlayerDialog", "AmplifySoundRecord", true));
            }
            return source;
        }
        public static double GetRunTime(byte[] buffer) {
            LDAudioStreaming.LDAudioStream source = GetAudioStreamFromBuffer(buffer);
            // Builds a throwaway stream only to read its total length, which is returned in
            // milliseconds.
            return source.TotalTime.TotalMilliseconds;
        }
        public void Load(byte[] buffer) {
            // Close runs first, so a previous player is stopped or queued for disposal before the
            // fields are overwritten.
            Close();
            _source = GetAudioStreamFromBuffer(buffer);
            _source.Volume = (float)_volume;
            _player = new WaveOut();
            _player.Init(_source);
            _player.PlaybackStopped += Player_PlaybackStopped;
        }
        private void Player_PlaybackStopped(object sender, EventArgs e) {
            // A sender found here is a player that Close replaced; any other sender is the current
            // player reaching its end or being stopped.
            if (_deadPlayers.ContainsKey((IWavePlayer)sender)) {
                IWavePlayer player = (IWavePlayer)sender;
                LDAudioStreaming.LDAudioStream source = _deadPlayers[player];
                DisposeOfDeadPlayer(player, source);
                _deadPlayers.Remove(player);
            } else {
                // Rewinds, sends a final update showing position zero, then raises PlaybackEnded.
                Position = TimeSpan.Zero;
                _player?.Stop();
                Timer_Tick(this, e);
                PlaybackEnded?.Invoke(this, e);
            }
        }

        private void DisposeOfDeadPlayer(IWavePlayer player, LDAudioStreaming.LDAudioStream source) {
            // Unhooking first keeps a disposed player from calling back into this class.
            player.PlaybackStopped -= Player_PlaybackStopped;
            player.Dispose();
            source.Close();
        }
    }
}
