using System;
using NAudio.Dsp;
using NAudio.Wave;

namespace LDAudioStreaming
{
    /// <summary>
    /// Audio held as decoded samples and played as 16-bit PCM. Data can keep arriving while it
    /// plays (PushBytes): Length grows, Read hands out only what has arrived and returns 0 when it
    /// has caught up. Volume scales what is read; DynamicGain raises quiet audio towards full
    /// scale, by at most MaxGain. FFT holds the spectrum of the audio read last.
    /// </summary>
    public abstract class LDAudioStream : WaveStream
    {
        #region Constants

        /// <summary>
        /// The most DynamicGain raises the audio: about +33 dB.
        /// </summary>
        public const float MaxGain = 44.67f;

        /// <summary>
        /// Number of bands in FFT.
        /// </summary>
        public const int FftBandCount = 32;

        private const int FftExponent = 9;
        private const int FftLength = 1 << FftExponent;
        private const double FftFloorDb = -80.0;

        #endregion

        #region Member Variables

        protected readonly object SyncRoot = new object();

        private WaveFormat _waveFormat;
        private float[] _samples = new float[0];
        private long _sampleCount;
        private long _readIndex;
        private float _peak;
        private float _volume = 1f;
        private readonly float[] _fft = new float[FftBandCount];
        private readonly Complex[] _fftBuffer = new Complex[FftLength];

        #endregion

        #region Format

        public override WaveFormat WaveFormat
        {
            get { return _waveFormat; }
        }

        /// <summary>
        /// Set once the stream knows its format. Until then the stream is empty.
        /// </summary>
        protected void SetFormat(int sampleRate, int channels)
        {
            if (sampleRate <= 0 || channels <= 0)
            {
                throw new ArgumentException("The audio format is not valid: " + sampleRate + " Hz, " + channels + " channel(s).");
            }

            lock (SyncRoot)
            {
                _waveFormat = new WaveFormat(sampleRate, 16, channels);
            }
        }

        public int SampleRate
        {
            get { return _waveFormat?.SampleRate ?? 0; }
        }

        public int Channels
        {
            get { return _waveFormat?.Channels ?? 0; }
        }

        #endregion

        #region Position and Length

        /// <summary>
        /// Bytes of 16-bit PCM held so far.
        /// </summary>
        public override long Length
        {
            get
            {
                lock (SyncRoot)
                {
                    return _sampleCount * 2;
                }
            }
        }

        /// <summary>
        /// Bytes of 16-bit PCM read so far. Setting it moves to the start of the sample frame that
        /// holds the byte, within 0..Length.
        /// </summary>
        public override long Position
        {
            get
            {
                lock (SyncRoot)
                {
                    return _readIndex * 2;
                }
            }
            set
            {
                lock (SyncRoot)
                {
                    int channels = Math.Max(1, Channels);
                    long index = Math.Max(0, Math.Min(value / 2, _sampleCount));
                    _readIndex = index - index % channels;
                }
            }
        }

        public override TimeSpan CurrentTime
        {
            get { return ToTime(Position); }
            set
            {
                var format = _waveFormat;
                if (format != null)
                {
                    Position = (long)(value.TotalSeconds * format.AverageBytesPerSecond);
                }
            }
        }

        public override TimeSpan TotalTime
        {
            get { return ToTime(Length); }
        }

        /// <summary>
        /// Sample frames held but not yet read.
        /// </summary>
        public long BufferedSamples
        {
            get
            {
                lock (SyncRoot)
                {
                    return Channels == 0 ? 0 : (_sampleCount - _readIndex) / Channels;
                }
            }
        }

        /// <summary>
        /// Playing time held but not yet read.
        /// </summary>
        public TimeSpan TimeBuffered
        {
            get
            {
                int rate = SampleRate;
                return rate == 0 ? TimeSpan.Zero : TimeSpan.FromSeconds((double)BufferedSamples / rate);
            }
        }

        private TimeSpan ToTime(long bytes)
        {
            var format = _waveFormat;
            return format == null ? TimeSpan.Zero : TimeSpan.FromSeconds((double)bytes / format.AverageBytesPerSecond);
        }

        #endregion

        #region Gain and Spectrum

        /// <summary>
        /// Linear factor applied to every sample read: 1 plays the audio as it is.
        /// </summary>
        public float Volume
        {
            get { return _volume; }
            set { _volume = Math.Max(0f, value); }
        }

        public bool DynamicGain { get; set; }

        /// <summary>
        /// The factor DynamicGain applies now: the one that takes the loudest sample held so far to
        /// full scale, between 1 and MaxGain.
        /// </summary>
        private float Gain
        {
            get
            {
                lock (SyncRoot)
                {
                    if (!DynamicGain || _peak <= 0f)
                    {
                        return 1f;
                    }
                    return Math.Max(1f, Math.Min(MaxGain, 1f / _peak));
                }
            }
        }

        /// <summary>
        /// Spectrum of the last audio read, as played (after volume and gain), in FftBandCount bands
        /// of equal width from 0 Hz to half the sample rate. Each value is the band's level from 0
        /// (-80 dB or less) to 1 (a full-scale sine).
        /// </summary>
        public float[] FFT
        {
            get
            {
                lock (SyncRoot)
                {
                    return (float[])_fft.Clone();
                }
            }
        }

        #endregion

        #region Data

        /// <summary>
        /// Appends encoded data (as the stream's kind expects) to the end of the stream.
        /// </summary>
        public abstract void PushBytes(byte[] buffer, int count);

        /// <summary>
        /// Appends interleaved samples in -1..1.
        /// </summary>
        protected void AppendSamples(float[] samples, int offset, int count)
        {
            lock (SyncRoot)
            {
                if (_sampleCount + count > _samples.Length)
                {
                    long size = Math.Max(_samples.Length * 2L, _sampleCount + count);
                    Array.Resize(ref _samples, (int)Math.Min(size, Int32.MaxValue));
                }
                for (int i = 0; i < count; i++)
                {
                    float sample = samples[offset + i];
                    _samples[_sampleCount + i] = sample;
                    float magnitude = Math.Abs(sample);
                    if (magnitude > _peak)
                    {
                        _peak = magnitude;
                    }
                }
                _sampleCount += count;
            }
        }

        /// <summary>
        /// Appends 16-bit little-endian PCM.
        /// </summary>
        protected void AppendPcm16(byte[] buffer, int offset, int count)
        {
            var samples = new float[count / 2];
            for (int i = 0; i < samples.Length; i++)
            {
                samples[i] = (short)(buffer[offset + 2 * i] | (buffer[offset + 2 * i + 1] << 8)) / 32768f;
            }
            AppendSamples(samples, 0, samples.Length);
        }

        /// <summary>
        /// Reads whole sample frames of 16-bit PCM, as many as fit in count and have arrived.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            lock (SyncRoot)
            {
                if (_waveFormat == null)
                {
                    return 0;
                }

                int channels = Channels;
                long available = _sampleCount - _readIndex;
                int samples = (int)Math.Min(count / 2, available);
                samples -= samples % channels;

                float gain = _volume * Gain;
                for (int i = 0; i < samples; i++)
                {
                    int value = (int)Math.Round(_samples[_readIndex + i] * gain * 32768f);
                    short pcm = (short)Math.Max(Int16.MinValue, Math.Min(Int16.MaxValue, value));
                    buffer[offset + 2 * i] = (byte)pcm;
                    buffer[offset + 2 * i + 1] = (byte)(pcm >> 8);
                }

                _readIndex += samples;
                if (samples > 0)
                {
                    UpdateSpectrum(gain);
                }
                return samples * 2;
            }
        }

        /// <summary>
        /// Hann-windowed FFT of the last FftLength frames read (mixed to mono).
        /// </summary>
        private void UpdateSpectrum(float gain)
        {
            int channels = Channels;
            long frames = _readIndex / channels;
            long first = frames - FftLength;
            for (int i = 0; i < FftLength; i++)
            {
                float mono = 0f;
                long frame = first + i;
                if (frame >= 0)
                {
                    for (int c = 0; c < channels; c++)
                    {
                        mono += _samples[frame * channels + c];
                    }
                    mono = Math.Max(-1f, Math.Min(1f, mono / channels * gain));
                }
                _fftBuffer[i].X = (float)(mono * FastFourierTransform.HannWindow(i, FftLength));
                _fftBuffer[i].Y = 0f;
            }

            FastFourierTransform.FFT(true, FftExponent, _fftBuffer);

            int binsPerBand = FftLength / 2 / FftBandCount;
            for (int band = 0; band < FftBandCount; band++)
            {
                double strongest = 0;
                for (int bin = band * binsPerBand; bin < (band + 1) * binsPerBand; bin++)
                {
                    double magnitude = Math.Sqrt(_fftBuffer[bin].X * _fftBuffer[bin].X + _fftBuffer[bin].Y * _fftBuffer[bin].Y);
                    strongest = Math.Max(strongest, magnitude);
                }
                // The forward transform divides by its length and the window halves the level, so
                // a full-scale sine gives 0.25 in its bin.
                double db = strongest > 0 ? 20.0 * Math.Log10(strongest * 4.0) : FftFloorDb;
                _fft[band] = (float)Math.Max(0.0, Math.Min(1.0, (db - FftFloorDb) / -FftFloorDb));
            }
        }

        #endregion

        #region Cleanup

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                lock (SyncRoot)
                {
                    _samples = new float[0];
                    _sampleCount = 0;
                    _readIndex = 0;
                }
            }
            base.Dispose(disposing);
        }

        #endregion
    }
}
