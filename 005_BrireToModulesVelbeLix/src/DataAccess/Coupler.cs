/*
 * Maps a row of the Couplers table to an EF6 entity with required links to its manufacturer and
 * model and an optional link to a Microphone row.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace BrireTo.Modules.VelbeLix.DataAccess
{
    /// <summary>
    /// An acoustic coupler; CouplerType is a CouplerType, LegacyCouplerType the AUDit coupler slot.
    /// </summary>
    [Table("Couplers")]
    public class Coupler
    {
        /// <summary>
        /// The database generates no key, so the caller sets Id before insert.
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
        public string SerialNumber { get; set; }
        public long CalDueDate { get; set; }
        /// <summary>
        /// CouplerType and LegacyCouplerType are separate int columns, so setting one does not set
        /// the other.
        /// </summary>
        public int CouplerType { get; set; }
        public int LegacyCouplerType { get; set; }
        /// <summary>
        /// Nullable, so a coupler may have no microphone, and the ForeignKey attribute ties this
        /// key to the Microphone navigation.
        /// </summary>
        public long? MicrophoneId { get; set; }
        [ForeignKey("MicrophoneId")]
        public virtual Microphone Microphone { get; set; }
        public int RecordStatus { get; set; }
        public long CreatedOn { get; set; }
        public long LastModified { get; set; }
    }
}
