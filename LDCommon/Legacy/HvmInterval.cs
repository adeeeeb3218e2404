namespace BrireTo.SelmeVex.LDCommon.Legacy
{
    /// <summary>
    /// The averaging (storage) interval of an HVM record's time history.
    /// </summary>
    public class HvmInterval
    {
        private readonly int seconds;

        public HvmInterval(int seconds)
        {
            this.seconds = seconds;
        }

        /// <summary>
        /// The interval length in whole seconds.
        /// </summary>
        public int GetHvmAverageTime()
        {
            return seconds;
        }
    }
}
