namespace BrireTo.Modules.VelbeLix.DataAccess
{
    /// <summary>
    /// EquipmentUsedInTests.EquipmentSubType of a Calibrator.
    /// </summary>
    public enum CalibratorType
    {
        General = 0
    }
}
