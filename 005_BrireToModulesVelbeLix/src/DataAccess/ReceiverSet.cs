/*
 * Entity Framework row grouping a mastoid, a coupler and a microphone. All three links are
 * nullable, so a set may name only the parts that apply.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace BrireTo.Modules.VelbeLix.DataAccess
{
    /// <summary>
    /// The mastoid, coupler and microphone a transducer is measured with.
    /// </summary>
    [Table("ReceiverSets")]
    public class ReceiverSet
    {
        /// <summary>
        /// Result rows refer to a set through their plain ReceiverSetId column, so the caller must
        /// assign this Id and keep it stable.
        /// </summary>
        [Key, DatabaseGenerated(DatabaseGeneratedOption.None)]
        public long Id { get; set; }
        public long? MastoidId { get; set; }
        [ForeignKey("MastoidId")]
        public virtual Mastoid Mastoid { get; set; }
        public long? CouplerId { get; set; }
        [ForeignKey("CouplerId")]
        public virtual Coupler Coupler { get; set; }
        public long? MicrophoneId { get; set; }
        [ForeignKey("MicrophoneId")]
        public virtual Microphone Microphone { get; set; }
        public int RecordStatus { get; set; }
        public long CreatedOn { get; set; }
        public long LastModified { get; set; }
    }
}
