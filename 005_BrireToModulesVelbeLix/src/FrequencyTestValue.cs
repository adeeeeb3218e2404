namespace BrireTo.Modules.VelbeLix
{
    /// <summary>
    /// Frequency index (FreqIndex) a test is rated at.
    /// </summary>
    public enum FrequencyTestValue
    {
        /// <summary>
        /// Broad band and speech levels are rated against the 1000 Hz reference.
        /// </summary>
        TestHearingLevel = FreqIndex.F1000
    }
}
