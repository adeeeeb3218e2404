namespace BrireTo.Modules.VelbeLix
{
    /// <summary>
    /// Result codes of the legacy CalData.TestResults cells (see LegacyTestResult).
    /// </summary>
    public enum LegacyTestStatus
    {
        TestFailed = -1,
        TestNotSelected = 0,
        TestPassed = 1,
        TestAborted = 99
    }
}
