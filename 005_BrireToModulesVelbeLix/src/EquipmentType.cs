namespace BrireTo.Modules.VelbeLix
{
    /// <summary>
    /// Equipment Types
    /// </summary>
    public enum EquipmentType
    {
        /// <summary>
        /// Sound Level Meter
        /// </summary>
        Meter,
        /// <summary>
        /// Pre-amplifier for measuring when connecting traditionally using EarPhone/Microphone
        /// </summary>
        Preamp,
        /// <summary>
        /// Mastoid
        /// </summary>
        Mastoid,
        /// <summary>
        /// Coupler
        /// </summary>
        Coupler,
        /// <summary>
        /// Microphone
        /// </summary>
        Microphone,
        /// <summary>
        /// Sound Level Calibrator
        /// </summary>
        Calibrator,
        /// <summary>
        /// Audiometer
        /// </summary>
        Audiometer,
        /// <summary>
        /// Supra aural Ear Phone  - Over the ear
        /// </summary>
        SupraEarphone,
        /// <summary>
        /// Insert Ear Phone - In the ear
        /// </summary>
        InsertEarphone,
        /// <summary>
        /// Circum aural Ear Phone - Surrounding the ear
        /// </summary>
        CircumEarphone,
        /// <summary>
        /// Vibrator
        /// </summary>
        Vibrator,
        /// <summary>
        /// Speaker
        /// </summary>
        Speaker,
        /// <summary>
        /// Number of items in the enum
        /// </summary>
        Count
    }
}
