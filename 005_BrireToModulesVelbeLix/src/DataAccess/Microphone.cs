/*
 * Entity Framework row for a measuring microphone, which Mastoid and ReceiverSet reference
 * optionally through MicrophoneId.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace BrireTo.Modules.VelbeLix.DataAccess
{
    /// <summary>
    /// A measuring microphone; corrections are float arrays stored as bytes.
    /// </summary>
    [Table("Microphones")]
    public class Microphone
    {
        [Key, DatabaseGenerated(DatabaseGeneratedOption.None)]
        public long Id { get; set; }
        public long ManufacturerId { get; set; }
        [ForeignKey("ManufacturerId")]
        public virtual Manufacturer Manufacturer { get; set; }
        public long ModelId { get; set; }
        [ForeignKey("ModelId")]
        public virtual Model Model { get; set; }
        public string Description { get; set; }
        public string SerialNumber { get; set; }
        public long CalDueDate { get; set; }
        /// <summary>
        /// Sensitivity is a single float, while the two corrections below are arrays packed into
        /// byte blobs. The float[] ToByteArray overload, for example, copies each value in machine
        /// byte order.
        /// </summary>
        public float Sensitivity { get; set; }
        public byte[] ResponseCorrection { get; set; }
        public byte[] GridCorrection { get; set; }
        public int RecordStatus { get; set; }
        public long CreatedOn { get; set; }
        public long LastModified { get; set; }
    }
}
