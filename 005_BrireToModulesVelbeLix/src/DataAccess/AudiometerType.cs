namespace BrireTo.Modules.VelbeLix.DataAccess
{
    /// <summary>
    /// EquipmentUsedInTests.EquipmentSubType of a Audiometer.
    /// </summary>
    public enum AudiometerType
    {
        General = 0
    }
}
