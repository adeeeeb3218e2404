using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace BrireTo.Modules.VelbeLix.DataAccess
{
    /// <summary>
    /// A piece of equipment used in a test suite or booth test (TestResultId).
    /// </summary>
    [Table("EquipmentUsedInTests")]
    public class EquipmentUsedInTest
    {
        [Key, DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public long Id { get; set; }
        public long TestResultId { get; set; }
        public long? EquipmentId { get; set; }
        public int EquipmentType { get; set; }
        public int EquipmentSubType { get; set; }
        public int RecordStatus { get; set; }
        public long CreatedOn { get; set; }
        public long LastModified { get; set; }
    }
}
