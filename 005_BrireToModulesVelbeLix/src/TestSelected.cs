using System;

namespace BrireTo.Modules.VelbeLix
{
    /// <summary>
    /// Bit order differs from LegacyTestType numbering, so map between the two rather than shifting
    /// by the legacy value.
    /// </summary>
    [Flags]
    public enum TestSelected
    {
        /// <summary>
        /// No Tests
        /// </summary>
        None = 0,
        /// <summary>
        /// Harmonic Distortion Test
        /// </summary>
        HarmonicDistortion = 0x01,
        /// <summary>
        /// Frequency Test
        /// </summary>
        Frequency = 0x02,
        /// <summary>
        /// Hearing Level Test
        /// </summary>
        HearingLevel = 0x04,
        /// <summary>
        /// Linearity Test
        /// </summary>
        Linearity = 0x08,
        /// <summary>
        /// Pulse Test
        /// </summary>
        Pulse = 0x10,
        /// <summary>
        /// Cross Talk Test
        /// </summary>
        CrossTalk = 0x20,
        /// <summary>
        /// Frequency Modulation Test
        /// </summary>
        FrequencyModulation = 0x40,
        /// <summary>
        /// Narrow Band Level Test
        /// </summary>
        NarrowBandLevel = 0x80,
        /// <summary>
        /// Broad Band Noise Test
        /// </summary>
        BroadBandNoise = 0x100,
        /// <summary>
        /// Speech Test
        /// </summary>
        Speech = 0x200,
        /// <summary>
        /// Speech Distortion
        /// </summary>
        SpeechDistortion = 0x400,
        /// <summary>
        /// Frequency Response Test
        /// </summary>
        FrequencyResponse = 0x800,
        /// <summary>
        /// Mask Linearity Test
        /// </summary>
        MaskLinearity = 0x1000,
        /// <summary>
        /// Microphone Response Test
        /// </summary>
        MicrophoneFrequencyResponse = 0x2000
    }
}
