namespace BrireTo.Modules.VelbeLix
{
    /// <summary>
    /// Numbering differs from EquipmentType, so values must be mapped between the two rather than
    /// cast.
    /// </summary>
    public enum LegacyEquipmentType
    {
        /// <summary>
        /// Sound Level Calibrator
        /// </summary>
        Calibrator = 0,
        /// <summary>
        /// Sound Level Meter
        /// </summary>
        Meter = 1,
        /// <summary>
        /// Earphone
        /// </summary>
        Earphone = 2,
        /// <summary>
        /// Microphone
        /// </summary>
        Microphone = 3,
        /// <summary>
        /// Audiometer
        /// </summary>
        Audiometer = 4,
        /// <summary>
        /// Speaker
        /// </summary>
        Speaker = 5,
        /// <summary>
        /// Vibrator
        /// </summary>
        Vibrator = 6,
        /// <summary>
        /// Mastoid
        /// </summary>
        Mastoid = 7,
        /// <summary>
        /// Calibration Technician
        /// </summary>
        Technician = 8,
        /// <summary>
        /// Pre-amplifier for measuring when connecting traditionally using EarPhone/Microphone
        /// </summary>
        Preamp = 9,
        /// <summary>
        /// Count is the number of types and must stay past the last value.
        /// </summary>
        Count = 10
    }
}
