namespace BrireTo.Modules.VelbeLix
{
    /// <summary>
    /// Numbering differs from EquipmentType and EarphoneType, so map values rather than cast; Count
    /// equals NUMTRANSDUCERS.
    /// </summary>
    public enum LegacyTransducerType
    {
        /// <summary>
        /// Supra Aural - Over the ears
        /// </summary>
        SupraAural = 0,
        /// <summary>
        /// Vibrator - Used for Bone Conduction
        /// </summary>
        Vibrator = 1,
        /// <summary>
        /// Speaker - Used for Sound Field Audiometry
        /// </summary>
        Speaker = 2,
        /// <summary>
        /// Insert - In the ears
        /// </summary>
        Insert = 3,
        /// <summary>
        /// Circum Aural - Surrounding the ears
        /// </summary>
        CircumAural = 4,
        /// <summary>
        /// Number of items in enum
        /// </summary>
        Count = 5
    }
}
