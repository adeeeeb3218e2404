/*
 * Maps a row of the Booths table to an EF6 entity, with the custom level limits kept as a blob.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace BrireTo.Modules.VelbeLix.DataAccess
{
    /// <summary>
    /// A test booth at a location.
    /// </summary>
    [Table("Booths")]
    public class Booth
    {
        [Key, DatabaseGenerated(DatabaseGeneratedOption.None)]
        public long Id { get; set; }
        public string BoothName { get; set; }
        public string Description { get; set; }
        public long TestDueDate { get; set; }
        public byte[] CustomLevelLimits { get; set; }
        /// <summary>
        /// Nullable, so a booth may have no location and EF6 treats the link as optional.
        /// </summary>
        public long? LocationId { get; set; }
        [ForeignKey("LocationId")]
        public virtual Location Location { get; set; }
        public int RecordStatus { get; set; }
        public long CreatedOn { get; set; }
        public long LastModified { get; set; }
    }
}
