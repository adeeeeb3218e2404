namespace BrireTo.SelmeVex.LDCommon.Legacy
{
    /// <summary>
    /// The kind of a calibration history entry. The name is what the calibration history log
    /// stores.
    /// </summary>
    public enum CalibrationType
    {
        LegacyCalibration = 0,
        LegacyCalCheck,
        Compensation
    }
}
