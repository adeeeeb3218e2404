using System;

namespace BrireTo.Modules.VelbeLix
{
    [Serializable]
    public struct EquipList
    {
        // Calibration technician name etc.
        public int Type;
        public int NextEquip; //Points to the next list item

         public EquipUnion Equip;
    }
}
