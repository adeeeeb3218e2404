using System;
using System.Collections.Generic;
using BrireTo.SelmeVex.LDCommon.Core;

namespace BrireTo.SelmeVex.LDCommon.Legacy
{
    /// <summary>
    /// The FFT part of an SLM record: its settings (from the measurement properties), the overall
    /// spectrum and the FFT history.
    /// </summary>
    public partial class SlmRecord
    {
        public FftSpectrum FftOverall { get; set; }

        public List<FftSpectrum> FftHistory { get; } = new List<FftSpectrum>();

        /// <summary>Number of spectra averaged into the overall spectrum.</summary>
        public uint FftCount { get; set; }

        /// <summary>Duration of the FFT measurement (s).</summary>
        public float FftDuration { get; set; }

        /// <summary>Frequency-span setting (index into SlmConstants.FftFreqSpanLookup).</summary>
        public uint FftFreqSpan => MeasProperties.FftFreqSpan.data;

        /// <summary>Lines setting (index into SlmConstants.FftLinesLookup).</summary>
        public uint FftLines => MeasProperties.FftLines.data;

        public FftTonalityStandard FftTonality => (FftTonalityStandard)MeasProperties.FftTonality.data;

        /// <summary>Weighting of the spectra, as a FrequencyWeighting number.</summary>
        public int ObaWeightIndex => (int)MeasProperties.SpectrumWeighting.data;

        /// <summary>Weighting of the spectra.</summary>
        public FrequencyWeighting FrequencyWeighting => GetRmsWeightId(ObaWeightIndex);

        public FrequencyWeighting GetRmsWeightId(int weightIndex)
        {
            return (FrequencyWeighting)weightIndex;
        }

        /// <summary>Name of the RMS frequency weighting ("A", "C" or "Z").</summary>
        public string GetRmsWeightString()
        {
            return GetRmsWeightId((int)MeasProperties.RmsWeighting.data).ToString();
        }

        public int GetFftFrequencySpan()
        {
            return SlmConstants.GetGenericIntValue(SlmConstants.FftFreqSpanLookup, (int)FftFreqSpan);
        }

        public int GetFftNumLines()
        {
            return SlmConstants.GetGenericIntValue(SlmConstants.FftLinesLookup, (int)FftLines);
        }

        /// <summary>Values per spectrum: one per line, 0 Hz included.</summary>
        public uint GetFftArraySize()
        {
            return FftOverall == null ? 0 : (uint)GetFftNumLines() + 1;
        }

        public float GetFftData(FftLevel level, int line, VsqConvert convert)
        {
            return FftOverall.GetData(level, line, convert);
        }

        public string GetFftWindowString()
        {
            return ((FftWindow)MeasProperties.FftWindow.data).ToString();
        }

        /// <summary>
        /// Equivalent noise bandwidth of the window, in lines (Uniform 1, Hanning 1.5, flat top
        /// 3.77), which the tonality assessment corrects the levels by.
        /// </summary>
        public float GetFftWindowCorrection()
        {
            switch ((FftWindow)MeasProperties.FftWindow.data)
            {
                case FftWindow.Hanning:
                    return 1.5f;
                case FftWindow.FlatTop:
                    return 3.77f;
                default:
                    return 1.0f;
            }
        }

        public float GetFftToneSeekDelta()
        {
            return MeasProperties.FftToneSeekDelta.data;
        }

        public float GetFftRegressionRange()
        {
            return MeasProperties.FftRegressionRange.data;
        }

        public float GetFftCount()
        {
            return FftCount;
        }

        public float GetFftDuration()
        {
            return FftDuration;
        }
    }
}
