namespace BrireTo.Modules.VelbeLix.DataAccess
{
    /// <summary>
    /// EquipmentUsedInTests.EquipmentSubType of a Meter.
    /// </summary>
    public enum MeterType
    {
        General = 0
    }
}
