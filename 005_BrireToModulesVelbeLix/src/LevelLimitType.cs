namespace BrireTo.Modules.VelbeLix
{
    /// <summary>
    /// Values are stored as numbers; keep Count last.
    /// </summary>
    public enum LevelLimitType
    {
        /// <summary>
        /// Uncovered
        /// </summary>
        Uncovered = 0,
        /// <summary>
        /// Supra Aural - Over the ears
        /// </summary>
        Supra = 1,
        /// <summary>
        /// Insert - In the ear
        /// </summary>
        Insert = 2,
        /// <summary>
        /// OSHA occupational standard
        /// </summary>
        Osha = 3,
        /// <summary>
        /// Custom Level
        /// </summary>
        Custom = 4,
        /// <summary>
        /// Total number of Level Limits
        /// </summary>
        Count = 5
    }
}
