/*
 * Maps a row of the Audiometers table to an EF6 entity with required links to its manufacturer and
 * model, an optional location, and five optional links into the Transducers table, one for each
 * kind of transducer. Options and frequencies are stored as blobs.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace BrireTo.Modules.VelbeLix.DataAccess
{
    /// <summary>
    /// An audiometer with the transducers it was calibrated with.
    /// </summary>
    [Table("Audiometers")]
    public class Audiometer
    {
        /// <summary>
        /// Not generated by the database, so the caller assigns Id before insert.
        /// </summary>
        [Key, DatabaseGenerated(DatabaseGeneratedOption.None)]
        public long Id { get; set; }
        /// <summary>
        /// ManufacturerId and ModelId are non-nullable, so EF6 treats both links as required.
        /// </summary>
        public long ManufacturerId { get; set; }
        [ForeignKey("ManufacturerId")]
        public virtual Manufacturer Manufacturer { get; set; }
        public long ModelId { get; set; }
        [ForeignKey("ModelId")]
        public virtual Model Model { get; set; }
        public string Description { get; set; }
        public string SerialNumber { get; set; }
        public long CalDueDate { get; set; }
        public int AudiometerType { get; set; }
        public float FmModulationRate { get; set; }
        public float FmDeviation { get; set; }
        public string InventoryNumber { get; set; }
        public int NumberOfChannels { get; set; }
        public byte[] Options { get; set; }
        public byte[] Frequencies { get; set; }
        public long? LocationId { get; set; }
        [ForeignKey("LocationId")]
        public virtual Location Location { get; set; }
        /// <summary>
        /// Each of the five transducer keys is nullable, which makes its link optional, and its
        /// ForeignKey attribute pairs it with its own navigation to Transducer.
        /// </summary>
        public long? SupraEarphoneId { get; set; }
        [ForeignKey("SupraEarphoneId")]
        public virtual Transducer SupraEarphone { get; set; }
        public long? InsertEarphoneId { get; set; }
        [ForeignKey("InsertEarphoneId")]
        public virtual Transducer InsertEarphone { get; set; }
        public long? CircumEarphoneId { get; set; }
        [ForeignKey("CircumEarphoneId")]
        public virtual Transducer CircumEarphone { get; set; }
        public long? VibratorId { get; set; }
        [ForeignKey("VibratorId")]
        public virtual Transducer Vibrator { get; set; }
        public long? SpeakerId { get; set; }
        [ForeignKey("SpeakerId")]
        public virtual Transducer Speaker { get; set; }
        public int RecordStatus { get; set; }
        public long CreatedOn { get; set; }
        public long LastModified { get; set; }
    }
}
