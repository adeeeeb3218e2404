/*
 * Entity Framework row for an earphone pair, bone vibrator or speaker. It has a required
 * manufacturer and model, separate left and right serial numbers, and a Reference blob.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace BrireTo.Modules.VelbeLix.DataAccess
{
    /// <summary>
    /// An earphone pair, bone vibrator or speaker; TransducerType is a TransducerType.
    /// </summary>
    [Table("Transducers")]
    public class Transducer
    {
        /// <summary>
        /// Result rows point here through an unmapped TransducerId, so keep Id stable once results
        /// exist.
        /// </summary>
        [Key, DatabaseGenerated(DatabaseGeneratedOption.None)]
        public long Id { get; set; }
        public long ManufacturerId { get; set; }
        [ForeignKey("ManufacturerId")]
        public virtual Manufacturer Manufacturer { get; set; }
        public long ModelId { get; set; }
        [ForeignKey("ModelId")]
        public virtual Model Model { get; set; }
        public string Description { get; set; }
        public string SerialLeft { get; set; }
        public string SerialRight { get; set; }
        public int TransducerType { get; set; }
        public bool IsPreDefined { get; set; }
        public byte[] Reference { get; set; }
        /// <summary>
        /// Nullable and without a navigation property, so no relationship is mapped for it here.
        /// </summary>
        public long? ReceiverId { get; set; }
        public int RecordStatus { get; set; }
        public long CreatedOn { get; set; }
        public long LastModified { get; set; }
    }
}
