namespace BrireTo.Modules.VelbeLix.DataAccess
{
    /// <summary>
    /// EquipmentUsedInTests.EquipmentSubType of a Mastoid.
    /// </summary>
    public enum MastoidType
    {
        General = 0
    }
}
