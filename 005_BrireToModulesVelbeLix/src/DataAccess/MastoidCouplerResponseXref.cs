/*
 * Entity Framework row linking a mastoid to a coupler, with the response correction measured for
 * that pairing stored as a blob.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace BrireTo.Modules.VelbeLix.DataAccess
{
    /// <summary>
    /// The response of a mastoid measured on a coupler.
    /// </summary>
    [Table("MastoidCouplerResponseXref")]
    public class MastoidCouplerResponseXref
    {
        /// <summary>
        /// Unlike the other tables here, Id is an identity column, so the database assigns it on
        /// insert and EF reads it back afterwards.
        /// </summary>
        [Key, DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public long Id { get; set; }
        public long? MastoidId { get; set; }
        [ForeignKey("MastoidId")]
        public virtual Mastoid Mastoid { get; set; }
        public long? CouplerId { get; set; }
        [ForeignKey("CouplerId")]
        public virtual Coupler Coupler { get; set; }
        public byte[] ResponseCorrection { get; set; }
        public int RecordStatus { get; set; }
        public long CreatedOn { get; set; }
        public long LastModified { get; set; }
    }
}
