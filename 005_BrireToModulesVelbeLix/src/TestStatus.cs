namespace BrireTo.Modules.VelbeLix
{
    /// <summary>
    /// One side's byte of a converted test result: pass or fail, each with the selected bit
    /// (see TestResult). Shift by 8 for the right side and by 16 for binaural.
    /// </summary>
    public enum TestStatus
    {
        Pass = TestResult.LeftPass | TestResult.LeftSelect,
        Fail = TestResult.LeftFail | TestResult.LeftSelect
    }
}
