namespace BrireTo.Modules.VelbeLix
{
    /// <summary>
    /// Row of the converted test results; the order follows the TestSelected bits.
    /// </summary>
    public enum TestType
    {
        HarmonicDistortion = 0,
        Frequency = 1,
        HearingLevel = 2,
        Linearity = 3,
        Pulse = 4,
        CrossTalk = 5,
        FrequencyModulation = 6,
        NarrowBandLevel = 7,
        BroadBandNoise = 8,
        Speech = 9,
        SpeechDistortion = 10,
        FrequencyResponse = 11,
        MaskLinearity = 12,
        MicrophoneFrequencyResponse = 13,
        Count = 14
    }
}
