/*
 * Entity Framework row for an equipment maker. Mastoid, Meter, Microphone, Preamp and Transducer
 * each point to one through a required ManufacturerId.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace BrireTo.Modules.VelbeLix.DataAccess
{
    /// <summary>
    /// A maker of equipment.
    /// </summary>
    [Table("Manufacturers")]
    public class Manufacturer
    {
        [Key, DatabaseGenerated(DatabaseGeneratedOption.None)]
        public long Id { get; set; }
        public string Name { get; set; }
        public int RecordStatus { get; set; }
        public long CreatedOn { get; set; }
        public long LastModified { get; set; }
    }
}
