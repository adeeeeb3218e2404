/*
 * Entity Framework row for an equipment model, shared by mastoids, meters, microphones, preamps
 * and transducers through a required ModelId.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace BrireTo.Modules.VelbeLix.DataAccess
{
    /// <summary>
    /// An equipment model; EquipmentType holds a BrireTo.Modules.VelbeLix.EquipmentType value.
    /// </summary>
    [Table("Models")]
    public class Model
    {
        [Key, DatabaseGenerated(DatabaseGeneratedOption.None)]
        public long Id { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Stored as a plain int rather than as the enum type.
        /// </summary>
        public int EquipmentType { get; set; }
        public int RecordStatus { get; set; }
        public long CreatedOn { get; set; }
        public long LastModified { get; set; }
    }
}
