/*
 * Maps a row of BroadBandResults to an EF6 entity that belongs to one test suite result through
 * the required TestSuiteResultId.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace BrireTo.Modules.VelbeLix.DataAccess
{
    /// <summary>
    /// Broad band noise level and spectrum.
    /// </summary>
    [Table("BroadBandResults")]
    public class BroadBandResult
    {
        [Key, DatabaseGenerated(DatabaseGeneratedOption.None)]
        public long Id { get; set; }
        public long TestSuiteResultId { get; set; }
        [ForeignKey("TestSuiteResultId")]
        public virtual TestSuiteResult TestSuiteResult { get; set; }
        public int TransducerType { get; set; }
        public int? SideTested { get; set; }
        /// <summary>
        /// TransducerId and ReceiverSetId have no navigation or ForeignKey attribute, so EF6 treats
        /// them as plain columns and loads no related row.
        /// </summary>
        public long? TransducerId { get; set; }
        public long? ReceiverSetId { get; set; }
        public int IncidenceAngle { get; set; }
        /// <summary>
        /// The level and FFT data are blobs whose layout this entity does not define.
        /// </summary>
        public byte[] SplAt1000Hz { get; set; }
        public byte[] HearingLevel { get; set; }
        public int SelectedHL { get; set; }
        public int DataType { get; set; }
        public byte[] FftData { get; set; }
        public int RecordStatus { get; set; }
        public long CreatedOn { get; set; }
        public long LastModified { get; set; }
    }
}
