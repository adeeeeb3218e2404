/*
 * Plays a WAV byte buffer through AudioPlayer, with a scrubber, elapsed and end-time labels, and a
 * volume setting. The volume and the end-label mode are kept in the registry. The Buffer setter
 * must be set before the window is shown: it reads the saved settings and loads the audio, and the
 * Loaded event then starts playback. The static dialog and IsOpen track the active instance so
 * ClosePlayer can close it from elsewhere. OnClosed saves the settings, unhooks events and clears
 * that static state. Save and SaveAll raise events whose handlers return true to let the dialog
 * close.
 */
using System;
using System.Windows;
using System.ComponentModel;
using System.Windows.Input;
using System.Windows.Controls.Primitives;

using BrireTo.SelmeVex.G4.Utilities;
using BrireTo.SelmeVex.LDCommon.Utilities;
using LDAudioStreaming;
using System.IO;

namespace BrireTo.SelmeVex.G4.Dialogs
{
    /// <summary>
    /// Interaction logic for AudioPlayerDialog.xaml
    /// </summary>
    public partial class AudioPlayerDialog : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// When a handler returns true the dialog closes. With several subscribers, only the last
        /// handler's return value counts.
        /// </summary>
        public event Func<bool> SaveAllClicked;
        public event Func<byte[], bool> SaveClicked;

        public bool IsVoice { get; set; }

        public const float MaxAmplificationScale = 44.67f;
        private AudioPlayer mediaPlayer = new AudioPlayer();
        private bool bClosing = false;

        /// <summary>
        /// Set true when a save starts and cleared only when the handler reports success, so it
        /// stays true after a failed save or when there is no handler.
        /// </summary>
        public bool Saving = false;
        
        private const string SubRegistryKey = "AudioPlayerDialog";
        private const string VolumeRegistryKey = "Volume";
        private const string IsEndLabelKey = "IsTimeRemaining";
        private const string IsAmplifySoundRecord = "AmplifySoundRecord";

        /// <summary>
        /// The instance most recently activated. It is set in OnActivated and cleared in OnClosed.
        /// </summary>
        private static AudioPlayerDialog dialog = null;

        private byte[] _buffer;

        private string _elapsedTimeLabel;
        private bool _isEndTimeLabelRemaining;
        private string _totalTimeLabel;
        private string _remainingTimeLabel;

        public AudioPlayerDialog()
        {
            InitializeComponent();

            this.DataContext = this;

            mediaPlayer.UpdateTimes += MediaPlayer_UpdateTimes;

            this.Loaded += AudioPlayerDialog_Loaded;

            this.Owner = Application.Current.MainWindow;
        }

        /// <summary>
        /// The scrubber works in milliseconds. For example, Total 00:01:30 and Position 00:00:20
        /// give the labels "00:00:20", "00:01:30" and "-00:01:10".
        /// </summary>
        private void MediaPlayer_UpdateTimes(object sender, TimeUpdateEventArgs e)
        {
            this.Scrubber.Maximum = e.Total.TotalMilliseconds;
            this.Scrubber.Value = e.Position.TotalMilliseconds;

            this.ElapsedTimeLabel = e.Position.ToString(@"hh\:mm\:ss");
            this.TotalTimeLabel = e.Total.ToString(@"hh\:mm\:ss");
            this.RemainingTimeLabel = '-' + (e.Total - e.Position).ToString(@"hh\:mm\:ss");
        }

        /// <summary>
        /// Saves volume and label mode before the player is closed and set to null. After that,
        /// OnActivated closes the window if it is activated again.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            RegistryAccess.Set(SubRegistryKey, VolumeRegistryKey, mediaPlayer.Volume);
            RegistryAccess.Set(SubRegistryKey, IsEndLabelKey, _isEndTimeLabelRemaining);

            this.mediaPlayer.UpdateTimes -= MediaPlayer_UpdateTimes;
            this.Loaded -= AudioPlayerDialog_Loaded;

            this.Owner = null;
            
            mediaPlayer.Close();
            mediaPlayer = null;
            // Clears the static state so ClosePlayer does nothing until another instance is
            // activated.
            IsOpen = false;
            dialog = null;
            base.OnClosed(e);
        }

        /// <summary>
        /// Playback starts as soon as the window loads, so the audio must already be in place
        /// through Buffer.
        /// </summary>
        private void AudioPlayerDialog_Loaded(object sender, RoutedEventArgs e)
        {
            this.bClosing = false;
            this.mediaPlayer.Play();
        }

        public static bool IsOpen { get; set; }

        public static void ClosePlayer()
        {
            if (dialog != null)
                dialog.Close();
        }

        /// <summary>
        /// bClosing stops Close_Click and the save handlers from calling Close again once closing
        /// has begun.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            IsOpen = false;
            this.bClosing = true;
            base.OnClosing(e);
        }

        /// <summary>
        /// Each activation marks this window as the open player.
        /// </summary>
        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);

            IsOpen = true;
            dialog = this;

            if (this.mediaPlayer == null)
                Close();

        }

        /// <summary>
        /// Copies the header bytes straight from the input. It then reads the rest through
        /// LDWaveStream into the output after the header, in chunks of at most 4096 bytes. It stops
        /// when the stream ends or the output is full. The output has the input's length, and any
        /// bytes it never reaches stay zero.
        /// </summary>
        public static byte[] NormalizeWav(byte[] inWav)
        {
            int length = inWav.Length;
            var outWav = new Byte[length];

            MemoryStream s = new MemoryStream(inWav, 0, length, true, true);
            s.Read(outWav, 0, WaveAudio.HeaderSize);
            // Rewinds so LDWaveStream reads the data from the start, header included.
            s.Seek(0, SeekOrigin.Begin);

            var wavStream = new LDWaveStream(s, true);

            int iPos = WaveAudio.HeaderSize;
            while (wavStream.Length > wavStream.Position && iPos < inWav.Length)
            {
                iPos += wavStream.Read(outWav, iPos, Math.Min(4096, inWav.Length - iPos));
            }
            return outWav;
        }

        /// <summary>
        /// Set-only. It loads the saved volume (default 1) and the label mode (default total time)
        /// before loading the audio.
        /// </summary>
        public byte[] Buffer
        {
            set
            {
                _buffer = value;

                this.mediaPlayer.Volume = RegistryAccess.Get(SubRegistryKey, VolumeRegistryKey, 1d);
                _isEndTimeLabelRemaining = RegistryAccess.Get(SubRegistryKey, IsEndLabelKey, false);

                this.mediaPlayer.Load(_buffer);
            }
        }

        public string ElapsedTimeLabel
        {
            get { return _elapsedTimeLabel; }
            set
            {
                _elapsedTimeLabel = value;

                NotifyPropertyChanged("ElapsedTimeLabel");
            }
        }

        /// <summary>
        /// Returns the remaining or the total label depending on the mode. The setter writes to
        /// whichever backing field is active.
        /// </summary>
        public string EndTimeLabel
        {
            get
            {
                return _isEndTimeLabelRemaining ? _remainingTimeLabel : _totalTimeLabel;
            }
            set
            {
                if (_isEndTimeLabelRemaining)
                    _remainingTimeLabel = value;
                else
                    _totalTimeLabel = value;

                NotifyPropertyChanged("EndTimeLabel");
            }
        }

        public string TotalTimeLabel
        {
            get { return _totalTimeLabel; }
            set
            {
                _totalTimeLabel = value;

                NotifyPropertyChanged("TotalTimeLabel");

                // Refreshes the bound end label only when it is currently showing the total.
                if (!_isEndTimeLabelRemaining)
                    NotifyPropertyChanged("EndTimeLabel");
            }
        }

        public string RemainingTimeLabel
        {
            get { return _remainingTimeLabel; }
            set
            {
                _remainingTimeLabel = value;

                NotifyPropertyChanged("RemainingTimeLabel");

                // Refreshes the bound end label only when it is currently showing the remaining
                // time.
                if (_isEndTimeLabelRemaining)
                    NotifyPropertyChanged("EndTimeLabel");
            }
        }

        /// <summary>
        /// Forwards to the player. The value is saved to the registry when the window closes.
        /// </summary>
        public double Volume
        {
            get => this.mediaPlayer.Volume;
            set
            {
                this.mediaPlayer.Volume = value;
                
                NotifyPropertyChanged("Volume");
            }
        }

        void Play_Click(object sender, RoutedEventArgs e)
        {
            this.mediaPlayer.Play();
        }

        void Reset_Click(object sender, RoutedEventArgs e)
        {
            this.mediaPlayer.Position = TimeSpan.Zero;
        }

        void Stop_Click(object sender, RoutedEventArgs e)
        {
            this.mediaPlayer.Stop();
        }

        void Pause_Click(object sender, RoutedEventArgs e)
        {
            this.mediaPlayer.Pause();
        }

        void Close_Click(object sender, RoutedEventArgs e)
        {
            // If already closing, exit event.
            if (this.bClosing)
                return;

            //Stop audio play
            this.mediaPlayer.Close();

            this.Close();
        }
        /// <summary>
        /// Passes the loaded buffer to the handler. The window closes only when the handler returns
        /// true and closing has not already started.
        /// </summary>
        void Save_Click(object sender, RoutedEventArgs e)
        {
            Saving = true;

            if (this.SaveClicked != null)
            {
                if (this.SaveClicked(this._buffer))
                {
                    Saving = false;
                    if (!this.bClosing)
                        this.Close();
                }
            }
        }
        /// <summary>
        /// Same flow as Save_Click, but the handler gets no buffer.
        /// </summary>
        void SaveAll_Click(object sender, RoutedEventArgs e)
        {
            Saving = true;

            if (this.SaveAllClicked != null)
            {
                if (this.SaveAllClicked())
                {
                    Saving = false;
                    if (!this.bClosing)
                        this.Close();
                }
            }
        }

        void NotifyPropertyChanged(string property)
        {
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(property));
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Pauses playback while the thumb is being dragged.
        /// </summary>
        private void Scrubber_DragStarted(object sender, DragStartedEventArgs e)
        {
            this.mediaPlayer.Pause();
        }

        private void Scrubber_DragCompleted(object sender, DragCompletedEventArgs e)
        {
            // Seeks to the dropped thumb position in milliseconds and resumes, whatever the play
            // state was before the drag.
            this.mediaPlayer.Position = TimeSpan.FromMilliseconds(this.Scrubber.Value);
            this.mediaPlayer.Resume();
        }

        /// <summary>
        /// Toggles between total and remaining time. The choice is saved when the window closes.
        /// </summary>
        private void EndTime_MouseDown(object sender, MouseButtonEventArgs e)
        {
            _isEndTimeLabelRemaining = !_isEndTimeLabelRemaining;

            NotifyPropertyChanged("EndTimeLabel");
        }
    }
}
