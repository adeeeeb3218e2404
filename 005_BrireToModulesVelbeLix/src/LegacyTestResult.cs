namespace BrireTo.Modules.VelbeLix
{
    /// <summary>
    /// Test Results
    /// </summary>
    public enum LegacyTestResult : int
    {
        /// <summary>
        /// Test Failed Tolerance
        /// </summary>
        Fail = -1,
        /// <summary>
        /// Test has not been performed yet
        /// </summary>
        NotTested = 0,
        /// <summary>
        /// Test performed successfully
        /// </summary>
        Pass = 1,
        /// <summary>
        /// Test selected
        /// </summary>
        Selected = 2,
        /// <summary>
        /// Test was not applicable for the current device being tested
        /// </summary>
        NA = 99
    }
}
