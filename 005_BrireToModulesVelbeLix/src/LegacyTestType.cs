namespace BrireTo.Modules.VelbeLix
{
    /// <summary>
    /// Values are stored and numbered without gaps, so they can index per-test arrays; Count equals
    /// T_NUMTESTS.
    /// </summary>
    public enum LegacyTestType
    {
        /// <summary>
        /// Hearing Level Test
        /// </summary>
        HearingLevel = 0,
        /// <summary>
        /// Frequency Test
        /// </summary>
        Frequency = 1,
        /// <summary>
        /// Linearity Test
        /// </summary>
        Linearity = 2,
        /// <summary>
        /// Harmonic Distortion Test
        /// </summary>
        HarmonicDistortion = 3,
        /// <summary>
        /// Pulse Test
        /// </summary>
        Pulse = 4,
        /// <summary>
        /// Cross Talk Test
        /// </summary>
        CrossTalk = 5,
        /// <summary>
        /// Frequency Modulation Test
        /// </summary>
        FrequencyModulation = 6,
        /// <summary>
        /// Narrow Band Level Test
        /// </summary>
        NarrowBandLevel = 7,
        /// <summary>
        /// Broad Band Noise Test
        /// </summary>
        BroadBandNoise = 8,
        /// <summary>
        /// Speech Test
        /// </summary>
        Speech = 9,
        /// <summary>
        /// Speech Distortion Test
        /// </summary>
        SpeechDistortion = 10,
        /// <summary>
        /// Frequency Response Test - Microphone only
        /// </summary>
        FrequencyResponse = 11,
        /// <summary>
        /// Mask Linearity Test
        /// </summary>
        MaskLinearity = 12,
        /// <summary>
        /// Microphone Frequency Response
        /// </summary>
        MicrophoneFrequencyResponse = 13,
        /// <summary>
        /// Display RETSPL Message
        /// </summary>
        DisplayRETSPLMessage = 14,
        /// <summary>
        /// Total number of items in enum
        /// </summary>
        Count = 15
    }
}
