namespace BrireTo.Modules.VelbeLix
{
    /// <summary>
    /// Earphone Types
    /// </summary>
    public enum EarphoneType
    {
        /// <summary>
        /// Supra Aural - Over the ears
        /// </summary>
        SupraAural,
        /// <summary>
        /// Insert - In the ears
        /// </summary>
        Insert,
        /// <summary>
        /// Circum Aural - Surrounding the ears
        /// </summary>
        CircumAural,
        /// <summary>
        /// Total number of EarphoneTypes
        /// </summary>
        Count
    }
}
