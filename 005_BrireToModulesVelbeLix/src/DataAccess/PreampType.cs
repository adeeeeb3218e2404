namespace BrireTo.Modules.VelbeLix.DataAccess
{
    /// <summary>
    /// EquipmentUsedInTests.EquipmentSubType of a Preamp.
    /// </summary>
    public enum PreampType
    {
        General = 0
    }
}
