/*
 * Streams audio from a meter over HTTP, decodes it through an LDAudioStream, plays it with an
 * NAudio WaveOut player, and can record the received bytes to a file, while sending clock,
 * spectrum and save-checkbox updates to a Chromium page. Start launches two threads. StreamLoop
 * asks the meter to start a stream, polls for chunks every 250 ms, feeds them to the decoder and
 * the file, and starts playback once enough is buffered. UpdateLoop reports the position and
 * spectrum every 250 ms. The _playing flag is the shared stop signal: Stop clears it, both loops
 * exit, and StreamLoop's finally block ends the stream on the meter and calls FinishStopping,
 * while _mutex guards the file and the handoff between UI updates and teardown.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using CefSharp;
using CefSharp.Wpf;
using BrireTo.SelmeVex.G4.Dialogs;
using BrireTo.SelmeVex.G4.Models;
using BrireTo.SelmeVex.G4.Utilities;
using BrireTo.SelmeVex.LDCommon.Legacy;
using BrireTo.SelmeVex.LDCommon.Utilities;
using LDAudioStreaming;
using Microsoft.Win32;
using NAudio.Wave;
using Newtonsoft.Json.Linq;

namespace BrireTo.SelmeVex.G4.Core
{
    internal class AudioStreaming : IDisposable
    {
       
        #region Statics

        /// <summary>
        /// Static, so it is shared by every instance and set by the static session-switch handler;
        /// while it is true, HasVisibleBrowser returns false and script calls to the page are
        /// skipped.
        /// </summary>
        private static bool _sessionLocked;

        #endregion

        #region Member Variables

        private MeterModel _meter;
        private ChromiumWebBrowser _browser;
        private LDAudioStream _audioStream;
        private Dispatcher _dispatcher;
        /// <summary>
        /// Seconds of audio that must be queued ahead of the play position before StreamLoop starts
        /// or restarts playback.
        /// </summary>
        private double _bufferSize;
        private float _volume;
        private bool _playing;
        private bool _compressed;
        private bool _dynamicRange;
        /// <summary>
        /// Set under _mutex before a spectrum or clock script is queued on the dispatcher, and
        /// cleared inside that queued action; the stream-ended handler waits for both to clear
        /// before tearing down.
        /// </summary>
        private bool _updatingFFT;
        private bool _updatingUI;
        /// <summary>
        /// Taken from the startaudiostream response and used both to fetch chunks and to end the
        /// stream on the meter.
        /// </summary>
        private uint _streamID;
        /// <summary>
        /// Length of the zeroed spectrum sent when streaming stops, and of the copy UpdateFFT makes
        /// when it is given null.
        /// </summary>
        private const int FFT_BIN_COUNT = 32;

        private bool _save;
        /// <summary>
        /// Recording target; the stream thread writes received bytes to it under _mutex, and
        /// SaveFile or CloseFileIfNeeded closes it.
        /// </summary>
        private Stream _fs;

        /// <summary>
        /// Created with the instance and reused for every stream; Dispose disposes it and sets it
        /// to null.
        /// </summary>
        private IWavePlayer _player = new WaveOut();
        private Thread _streamThread;
        private Thread _updateThread;

        private object _mutex = new object();

        #endregion ///////////////////////////////////////////////////////////////

        #region Constructors

        /// <summary>
        /// Must run on the UI thread, because the captured Dispatcher.CurrentDispatcher later
        /// marshals dialogs and page scripts; the AudioStreamEnded subscription added here is
        /// removed in Dispose. CompressionSupported is true only when the meter reports Is831C.
        /// </summary>
        public AudioStreaming(MeterModel meter, ChromiumWebBrowser browser)
        {
            _volume = 0.5f;
            _meter = meter;
            _browser = browser;

            _dispatcher = Dispatcher.CurrentDispatcher;

            _meter.AudioStreamEnded += _meter_AudioStreamEnded;

            CompressionSupported = _meter.Is831C();
        }

        /// <summary>
        /// Registers the session-switch handler once per process; it is never removed.
        /// </summary>
        static AudioStreaming()
        {
            SystemEvents.SessionSwitch += SystemEvents_SessionSwitch;
        }

        private static void SystemEvents_SessionSwitch(object sender, SessionSwitchEventArgs e)
        {
            // Lock sets the flag, unlock or logon clears it, and any other reason leaves it as it
            // was.
            if (e.Reason == SessionSwitchReason.SessionLock)
            {
                _sessionLocked = true;
            }
            else if (e.Reason == SessionSwitchReason.SessionUnlock
                || e.Reason == SessionSwitchReason.SessionLogon)
            {
                _sessionLocked = false;
            }
        }

        #endregion ///////////////////////////////////////////////////////////////

        #region Public Methods

        /// <summary>
        /// With true, a save dialog is shown asynchronously on the dispatcher, offering .ogg when
        /// compressed and .wav otherwise, and _save ends up true only if a file was opened. With
        /// false, any open file is closed under _mutex, and the page checkbox is updated only when
        /// something was actually closed.
        /// </summary>
        public void SaveFile(bool save)
        {
            if (save)
            {
                // BeginInvoke returns at once, so the Save getter keeps its old value until the
                // user has answered the dialog.
                _dispatcher.BeginInvoke((Action)(() =>
                {
                    var saveDialog = new SaveFileDialog();
                    saveDialog.AddExtension = true;
                    if (_compressed)
                    {
                        saveDialog.Filter = "Ogg Vorbis File|*.ogg";
                        saveDialog.FileName = "AudioStream.ogg";
                        saveDialog.DefaultExt = ".ogg";
                    }
                    else
                    {
                        saveDialog.Filter = "Wave Audio File|*.wav";
                        saveDialog.FileName = "AudioStream.wav";
                        saveDialog.DefaultExt = ".wav";
                    }
                    // A null result, meaning the dialog was dismissed, counts as a cancel.
                    save = saveDialog.ShowDialog(Application.Current.MainWindow) ?? false;

                    // Any file opened earlier is closed as it stands before the new choice is
                    // applied.
                    if (_fs != null)
                    {
                        _fs.Close();
                        _fs = null;
                    }

                    if (save)
                    {
                        try
                        {
                            _fs = saveDialog.OpenFile();
                        }
                        catch (System.IO.IOException)
                        {
                            // The failure is reported with the chosen file's name, and saving
                            // stays off.
                            MsgBox.Show(String.Format(LDCommon.Properties.Resources.GIDS_CANNOT_SAVE_TO_FILE, saveDialog.SafeFileName), "",
                                    MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None, WindowStyle.None, MsgBox.DontShowList.ShowAlways);
                            save = false;
                        }
                    }
                    _save = save; 
                    SetSaveState(save);
                }));
            }
            else
            {
                bool closed = false;
                lock (_mutex)
                {
                    if (_fs != null)
                    {
                        // With a decoder present, CloseFileIfNeeded can take the sample rate and
                        // channel count it needs for the WAV header; without one the file is
                        // simply closed.
                        if (_audioStream != null)
                        {
                            CloseFileIfNeeded();
                        }
                        else
                        {
                            _fs.Close();
                            _fs = null;
                        }
                        _save = false;
                        closed = true;
                    }
                }
                if (closed)
                {
                    SetSaveState(save);
                }
            }
        }

        #endregion ///////////////////////////////////////////////////////////////

        #region Private Methods

        /// <summary>
        /// Acts only while playing. Under _mutex it stops, sending endaudiostream straight away
        /// only when the cause is ConnectionClosed, then waits in 100 ms pumped sleeps until
        /// pending clock and spectrum actions have run. The queued actions clear their flags
        /// without taking the lock, so waiting here while holding it does not block them.
        /// SettingsChanged selects the settings message; Unknown and StreamEndedNicely also clear
        /// StreamingAudio and select the user message; ConnectionClosed and other causes show
        /// nothing. FinishStopping runs here only after a message, and StreamLoop's finally block
        /// also calls it.
        /// </summary>
        private void _meter_AudioStreamEnded(object sender, AudioStreamKillCause e)
        {
            if (_playing)
            {
                String message = null;
                lock (_mutex)
                {
                    Stop(AudioStreamKillCause.ConnectionClosed == e);
                    while (_updatingUI || _updatingFFT)
                    {
                        MessagePump.SleepWithPump(100);
                    }
                    switch (e)
                    {
                        case AudioStreamKillCause.SettingsChanged:
                            message = LDCommon.Properties.Resources.GIDS_AUDIO_STREAM_STOPPED_SETTINGS;
                            break;
                        case AudioStreamKillCause.Unknown:
                        case AudioStreamKillCause.StreamEndedNicely:
                            _meter.StreamingAudio = false;
                            message = LDCommon.Properties.Resources.GIDS_AUDIO_STREAM_STOPPED_USER;
                            break;
                        case AudioStreamKillCause.ConnectionClosed:
                            break;
                        default:
                            break;
                    }
                }
                if (message != null)
                {
                    MsgBox.Show(message, "", MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None, WindowStyle.None, MsgBox.DontShowList.ShowAlways);
                    FinishStopping();
                }
            }
        }

        /// <summary>
        /// Runs on _streamThread. It requests startaudiostream, adding format=ogg when compressed,
        /// and on success polls until _playing is cleared. On a "Device Busy" result it asks the
        /// user: OK ends whatever stream holds the device and starts a new StreamLoop thread, while
        /// Cancel stops. Every other failure stops straight away.
        /// </summary>
        private void StreamLoop()
        {
            JObject response = null;
            // Used only when the response has no SampleRate; only the WAV decoder reads it.
            var sampleRate = 8000;

            Boolean success = false;
            if (_meter != null)
            {
                success = _meter.GetJSON("/sdk?func=startaudiostream" + (_compressed ? "&format=ogg" : ""), "Success", out response);
            }

            if (success && response != null)
            {
                try
                {
                    sampleRate = (int)(response["SampleRate"] ?? 8000);
                    // A missing StreamID leaves 0.
                    _streamID = (uint)(response["StreamID"] ?? 0);

                    // Starts at 1024 bytes and is only ever replaced by a larger buffer when a
                    // Content-Length exceeds it, so it is reused across polls.
                    byte[] audioBuffer = new byte[1024];

                    // Ends when Stop clears _playing, when the meter is dropped, or when the
                    // browser is disposed.
                    while (_meter != null && _browser != null && !_browser.IsDisposed && _playing)
                    {
                        Thread.Sleep(250);
                        try
                        {
                            // Each chunk is a plain HTTP GET on the meter's download port carrying
                            // the stream id; the session cookie is forwarded when present.
                            var httpRequest = (HttpWebRequest)WebRequest.Create($"http://{_meter.IpAddress}:{_meter.DownloadPort}/sdk?func=getaudiostream&id={_streamID}");
                            if (!String.IsNullOrEmpty(_meter.SessionCookie))
                            {
                                httpRequest.Headers.Add("Cookie", _meter.SessionCookie);
                            }

                            using (var audioResponse = httpRequest.GetResponse())
                            {
                                // Set after any successful response, so the finally block knows it
                                // must send endaudiostream.
                                _meter.StreamingAudio = true;
                                if (_browser != null && !_browser.IsDisposed && _playing)
                                {
                                    ConsoleHelper.WriteLine($"Received {audioResponse.ContentLength} from the server");
                                    // Responses with zero or unknown (-1) length carry nothing to
                                    // decode and are skipped.
                                    if (audioResponse.ContentLength > 0)
                                    {
                                        using (var strm = audioResponse.GetResponseStream())
                                        {
                                            if (audioBuffer.Length < audioResponse.ContentLength)
                                            {
                                                audioBuffer = new byte[audioResponse.ContentLength];
                                            }
                                            
                                            // Reads until Content-Length bytes have arrived or
                                            // five empty reads 10 ms apart have occurred. For
                                            // example, a 3000-byte body arriving as 1024 and then
                                            // 1976 bytes finishes in two reads, while a stalled
                                            // one gives up after about 50 ms and whatever was read
                                            // is still used.
                                            int emptyReadsLeft = 5;
                                            int read = 0;
                                            int totalRead = 0;
                                            while (totalRead < audioResponse.ContentLength && emptyReadsLeft > 0)
                                            {
                                                read = strm.Read(audioBuffer, totalRead, audioBuffer.Length - totalRead);
                                                if (read <= 0)
                                                {
                                                    emptyReadsLeft--; 
                                                    Thread.Sleep(10);
                                                }
                                                else
                                                {
                                                    totalRead += read;
                                                }
                                            }
                                            // The first chunk creates the decoder: Ogg when
                                            // compressed, otherwise mono WAV at the reported
                                            // sample rate. Later chunks are appended with
                                            // PushBytes, and DynamicGain is copied from the
                                            // current setting.
                                            if (_audioStream == null)
                                            {
                                                if (_compressed)
                                                {
                                                    _audioStream = new LDOggStream(audioBuffer, totalRead);
                                                    _audioStream.DynamicGain = _dynamicRange;
                                                }
                                                else
                                                {
                                                    _audioStream = new LDWaveStream(audioBuffer, totalRead, sampleRate, 1);
                                                    _audioStream.DynamicGain = _dynamicRange;

                                                    lock (_mutex)
                                                    {
                                                        if (_fs != null)
                                                        {
                                                            // Leaves WaveAudio.HeaderSize bytes at the start of
                                                            // the file for the header that CloseFileIfNeeded
                                                            // writes when recording ends; this happens only if
                                                            // the file is already open when the first
                                                            // uncompressed chunk arrives.
                                                            _fs.Seek(WaveAudio.HeaderSize, SeekOrigin.Begin);
                                                        }
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                _audioStream.PushBytes(audioBuffer, totalRead);
                                            }
                                            // The received bytes are written exactly as they
                                            // arrived, as Ogg or raw PCM, not as decoded audio.
                                            lock (_mutex)
                                            {
                                                if (_fs != null)
                                                {
                                                    _fs.Write(audioBuffer, 0, totalRead);
                                                }
                                            }
                                            
                                        }
                                    }
                                }
                            }
                        
                        }

                        catch (Exception ex)
                        {
                            // An error in one poll is only logged, and the loop tries again after
                            // the next 250 ms sleep.
                            ConsoleHelper.WriteLine(ex.Message);
                        }

                        // Playback is adjusted after every poll, whether or not new data came in.
                        if (_audioStream != null && _player != null && _playing)
                        {
                            switch (_player.PlaybackState)
                            {
                                case PlaybackState.Stopped:
                                    // Stopped: playback starts only once the queued time exceeds
                                    // _bufferSize. With a 2 s buffer, 1.5 s queued keeps waiting
                                    // and 2.5 s starts it; the volume is applied before Init.
                                    if ((_audioStream.TotalTime-_audioStream.CurrentTime) > TimeSpan.FromSeconds(_bufferSize))
                                    {
                                        _audioStream.Volume = _volume;
							            _player.Init(_audioStream);
                                        _player.Play();
                                    }
                                   break;
                                case PlaybackState.Paused:
                                    // Paused: the player is only paused again, and only when less
                                    // than 0.5 s is buffered.
                                    if (_audioStream.TimeBuffered < TimeSpan.FromSeconds(0.5))
                                    {
                                        _player.Pause();
                                    }
                                    break;
                                case PlaybackState.Playing:
                                    // Playing: Play is called again whenever the queued time
                                    // exceeds _bufferSize.
                                    if ((_audioStream.TotalTime-_audioStream.CurrentTime) > TimeSpan.FromSeconds(_bufferSize))
                                    {
                                        _player.Play();
                                    }
                                    break;
                                default:
                                    break;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // Errors from parsing the start response also end up here, and the finally
                    // block still runs.
                    ConsoleHelper.WriteLine(e.Message);
                }
                finally
                {
                    // Under _mutex, endaudiostream is sent only if StreamingAudio is still set,
                    // then FinishStopping runs. RunClock and UpdateFFT below return early unless
                    // _playing is still true, so the final values reach the page only when the
                    // loop ended for another reason, such as the browser being disposed.
                    lock (_mutex)
                    {
                        if (_meter != null && _meter.StreamingAudio)
                        {
                            _meter.GetJSON($"/sdk?func=endaudiostream&id={_streamID}", "Success", out response);
                        }
                        FinishStopping();
                    }

                    if (_audioStream != null)
                    {
                        RunClock(_audioStream.CurrentTime.TotalSeconds, 0d);
                    }
                    UpdateFFT(new float[FFT_BIN_COUNT]);
                }
            }

            else if (_browser != null && !_browser.IsDisposed && response != null && (string)response["ResultName"] == "Device Busy")
            {
                var result = MessageBoxResult.None;
                // Invoke blocks this stream thread until the user answers.
                _dispatcher.Invoke(new Action(() =>
                {
                    result = MsgBox.Show(LDCommon.Properties.Resources.GIDS_AUDIO_STREAM_IN_PROGRESS, "", MessageBoxButton.OKCancel,
                                MessageBoxImage.None, MessageBoxResult.None, WindowStyle.None, MsgBox.DontShowList.ShowAlways);
                }));
                if (MessageBoxResult.OK == result)
                {
                    if (_meter != null)
                    {
                        // Sent without an id, so it targets whatever stream currently holds the
                        // device.
                        _meter.GetJSON("/sdk?func=endaudiostream", "Success", out response);
                    }
                    // The retry runs on a new thread and replaces _streamThread; this thread ends
                    // after starting it.
                    _streamThread = new Thread(StreamLoop);
                    _streamThread.Start();
                }
                else
                {
                    if (_browser != null && !_browser.IsDisposed)
                    {
                        Stop();
                    }
                }
            }
            else
            {
                // Covers a missing meter, a failed request and a missing response; clearing
                // _playing also ends UpdateLoop.
                Stop();
            }
        }

        /// <summary>
        /// For WAV, the data length is the file position minus the header size, and the header is
        /// rewritten at offset 0 with the decoder's rate, its channels and 16 bits. With a
        /// HeaderSize of H and a position of H+16000, the header records 16000 bytes. Ogg files are
        /// closed unchanged, and this path expects _audioStream to be non-null.
        /// </summary>
        private void CloseFileIfNeeded()
        {
            if (_fs != null)
            {
                if (!_compressed)
                {
                    int count = (int)_fs.Position - WaveAudio.HeaderSize;
                    _fs.Seek(0, SeekOrigin.Begin);

                    WaveAudio.WriteHeader(new BinaryWriter(_fs), _audioStream.SampleRate, _audioStream.Channels, 16, count);
                }
                
                _save = false;
                _fs.Close();
                _fs = null;
            }
        }

        private Boolean HasBrowser()
        {
            return _browser != null && !_browser.IsDisposed; 
        }

        /// <summary>
        /// True only when the main window is not minimized, the session is unlocked, the browser is
        /// alive, visible and finished loading, and its address contains "audiostreaming" in any
        /// case. It reads WPF objects, so every caller runs it through a dispatcher.
        /// </summary>
        private Boolean HasVisibleBrowser()
        {
            bool visibleBrowser = false;
            if (Application.Current.MainWindow.WindowState != WindowState.Minimized
                && !_sessionLocked && HasBrowser() 
                && _browser.IsVisible && !_browser.IsLoading
                && _browser.Address.ToLower().Contains("audiostreaming"))
            {
                visibleBrowser = true;
            }

            return visibleBrowser;
        }

        /// <summary>
        /// Every 250 ms while playing, sends the position and the buffered seconds, computed as
        /// BufferedSamples / SampleRate (16000 samples at 8000 Hz gives 2 s), along with the
        /// spectrum. Exceptions, for example from a decoder disposed between the null check and its
        /// use, are swallowed.
        /// </summary>
        private void UpdateLoop()
        {
            while (_playing)
            {
                Thread.Sleep(250);
                if (_audioStream != null)
                {
                    try
                    {
                        RunClock(_audioStream.CurrentTime.TotalSeconds, ((double)_audioStream.BufferedSamples / (double)_audioStream.SampleRate));
                        UpdateFFT(_audioStream.FFT);
                    }
                    catch
                    {
                    }
                }
            }
        }

        #endregion ///////////////////////////////////////////////////////////////

        #region Public Methods

        /// <summary>
        /// _bufferSize and _playing are set before either thread starts, so both loops see true on
        /// their first check.
        /// </summary>
        public void Start(double bufferSize)
        {
            _bufferSize = bufferSize;
            _playing = true;

            _streamThread = new Thread(StreamLoop);
            _streamThread.Start();

            _updateThread = new Thread(UpdateLoop);
            _updateThread.Start();
        }

        /// <summary>
        /// Only clears the flag, and the loops notice it on their next check; force also tells the
        /// meter at once to end the stream by id. Does nothing when not playing.
        /// </summary>
        public void Stop(Boolean force = false)
        {
            if (_playing)
            {
                if (force)
                {
                    JObject response = null;
                    _meter?.GetJSON($"/sdk?func=endaudiostream&id={_streamID}", "Success", out response);
                }
                _playing = false;
            }
        }

        /// <summary>
        /// Closes the recording, tells the page to stop now if it is visible or else when its
        /// visibility next changes, stops the player, clears StreamingAudio, and disposes and drops
        /// the decoder. Errors are logged with their stack trace rather than thrown.
        /// </summary>
        private void FinishStopping()
        {
            try
            {
                CloseFileIfNeeded();
                if (HasBrowser() && _browser.CanExecuteJavascriptInMainFrame)
                {
                    _browser.Dispatcher.Invoke(new Action(() =>
                    {
                        if (HasVisibleBrowser())
                        {
                            _browser.ExecuteScriptAsync("stopAudio();");
                        }
                        else if (HasBrowser())
                        {
                            // A one-shot handler: _browser_IsVisibleChanged removes itself after
                            // it runs.
                            _browser.IsVisibleChanged += _browser_IsVisibleChanged;
                        }
                    }));
                }

                if (_player != null)
                {
                    _player.Stop();
                }
                if (_meter != null)
                {
                    _meter.StreamingAudio = false;
                }
                if (_audioStream != null)
                {
                    _audioStream.Dispose();
                    _audioStream = null;
                }
            }
            catch (Exception e)
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("An error occurred while trying to stop an audio stream:\n\n");
                sb.Append(e.Message);
                sb.Append("\n\nStack Trace:\n");
                sb.Append(e.StackTrace);
                LogFile.WriteLog(sb.ToString());
            }
        }

        /// <summary>
        /// Runs stopAudio only if the page is still the audio streaming page, and unsubscribes in
        /// either case.
        /// </summary>
        private void _browser_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (_browser.CanExecuteJavascriptInMainFrame && _browser.Address.ToLower().Contains("audiostreaming"))
            {
                _browser.ExecuteScriptAsync("stopAudio();");
            }
            _browser.IsVisibleChanged -= _browser_IsVisibleChanged;
        }

        #endregion ///////////////////////////////////////////////////////////////

        #region Public Properties

        public Boolean IsRunning
        {
            get
            {
                return _playing;
            }
        }

        /// <summary>
        /// StreamLoop reads it after every poll, so a change takes effect at the next playback
        /// check.
        /// </summary>
        public double BufferSize
        {
            get
            {
                return _bufferSize;
            }
            set
            {
                _bufferSize = value;
            }
        }

        /// <summary>
        /// Stored as float; applied to the current decoder now and to the next one when the player
        /// is initialised.
        /// </summary>
        public double Volume
        {
            get
            {
                return _volume;
            }
            set
            {
                _volume = (float)value;
                if(_audioStream != null)
                {
                    _audioStream.Volume = _volume;
                }
            }
        }

        /// <summary>
        /// Applied to the existing decoder and copied into any decoder created later.
        /// </summary>
        public bool DynamicRange
        {
            get
            {
                return _dynamicRange;
            }
            set
            {
                if(_dynamicRange != value)
                {
                    _dynamicRange = value;
                    if (_audioStream != null)
                    {
                        _audioStream.DynamicGain = value;
                    }
                }
            }
        }

        /// <summary>
        /// Read when the stream is requested and when the decoder and save dialog are created;
        /// changing it mid-stream does not replace an existing decoder.
        /// </summary>
        public bool Compressed
        {
            get
            {
                return _compressed;
            }
            set
            {
                _compressed = value;
            }
        }

        public Boolean CompressionSupported
        {
            get;
            set;
        }

        /// <summary>
        /// The setter hands off to SaveFile, and for true the getter changes only after the dialog
        /// completes.
        /// </summary>
        public Boolean Save
        {
            get
            {
                return _save;
            }
            set
            {
                SaveFile(value);
            }
        }

        #endregion ///////////////////////////////////////////////////////////////

        #region JavaScript Helpers

        /// <summary>
        /// Re-checks _playing under _mutex before setting _updatingUI, then queues the runClock
        /// script; invariant culture keeps '.' as the decimal mark, giving for example
        /// runClock({seconds:12.5,size:2});. Exceptions are swallowed.
        /// </summary>
        private async void RunClock(double seconds, double size)
        {
            try
            {
                if (HasBrowser() && _playing)
                {
                    lock (_mutex)
                    {
                        if (!_playing)//check that still playing within lock
                        {
                            return;
                        }
                        _updatingUI = true;
                    }

                    await _dispatcher.BeginInvoke((Action)(() => 
                    {
                        if (HasVisibleBrowser() && _browser.CanExecuteJavascriptInMainFrame)
                        {
                            _browser.ExecuteScriptAsync("runClock({seconds:" + seconds.ToString(CultureInfo.InvariantCulture) + ",size:" + size.ToString(CultureInfo.InvariantCulture) + "});");
                        }
                        _updatingUI = false;
                    }));
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Copies the array first, or uses 32 zeros for null, so the decoder can keep changing the
        /// original. Values are joined with commas and the trailing comma is removed, so [0.1, 0.2]
        /// becomes updateFFT([0.1,0.2]);. The script is queued at Render priority, and exceptions
        /// are swallowed.
        /// </summary>
        private async void UpdateFFT(float[] fft)
        {
            try
            {
                float[] fftDup = new float[fft?.Length ?? FFT_BIN_COUNT];
                if (fft != null)
                {
                    fft.CopyTo(fftDup, 0);
                }

                if (HasBrowser() && _playing && _browser.CanExecuteJavascriptInMainFrame)
                {
                    lock (_mutex)
                    {
                        if (!_playing)//check that still playing within lock
                        {
                            return;
                        }
                        _updatingFFT = true;
                    }

                    string script = "updateFFT([";
                    foreach (float value in fftDup)
                    {
                        script += value.ToString(CultureInfo.InvariantCulture);
                        script += ",";
                    }
                    script = script.Remove(script.Length - 1);
                    script += "]);";

                    await _dispatcher.BeginInvoke(DispatcherPriority.Render, (Action)(() => 
                    {
                        if (HasVisibleBrowser())
                        {
                            _browser.ExecuteScriptAsync(script);
                        }
                        _updatingFFT = false;
                    }));
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Uses a blocking Invoke and sends 1 for true and 0 for false to the page's checkbox.
        /// </summary>
        private void SetSaveState(Boolean state)
        {
            try
            {
                if (HasBrowser())
                {
                    _dispatcher.Invoke(new Action(() => 
                    {
                        if (HasVisibleBrowser() && _browser.CanExecuteJavascriptInMainFrame)
                        {
                            _browser.ExecuteScriptAsync($"setSaveChkBox({(state ? 1 : 0)});");
                        }
                    }));
                }
            }
            catch
            {
            }
        }

        #endregion ///////////////////////////////////////////////////////////////

        #region IDisposable

        private bool isDisposed;

        /// <summary>
        /// Runs once. It clears the playing flag, disposes the player, unhooks the meter event and
        /// drops the meter and browser references; loops that are still running exit on their null
        /// checks.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!isDisposed)
            {
                if (disposing)
                {
                    Stop();
                    if(_player != null)
                    {
                        _player.Dispose();
                        _player = null;
                    }
                    if(_meter != null)
                    {
                        _meter.AudioStreamEnded -= _meter_AudioStreamEnded;
                        _meter = null;
                    }
                    _browser = null;
                }
                isDisposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        #endregion ///////////////////////////////////////////////////////////////
    }
}
