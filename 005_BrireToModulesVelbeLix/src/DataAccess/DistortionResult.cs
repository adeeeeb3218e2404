/*
 * Maps a row of DistortionResults to an EF6 entity that belongs to one test suite result through
 * the required TestSuiteResultId, with the fundamental, harmonic and total distortion values
 * stored as blobs.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace BrireTo.Modules.VelbeLix.DataAccess
{
    /// <summary>
    /// Harmonic distortion per frequency.
    /// </summary>
    [Table("DistortionResults")]
    public class DistortionResult
    {
        [Key, DatabaseGenerated(DatabaseGeneratedOption.None)]
        public long Id { get; set; }
        public long TestSuiteResultId { get; set; }
        [ForeignKey("TestSuiteResultId")]
        public virtual TestSuiteResult TestSuiteResult { get; set; }
        public int TransducerType { get; set; }
        /// <summary>
        /// SideTested is nullable, so a result may name no side.
        /// </summary>
        public int? SideTested { get; set; }
        /// <summary>
        /// These ids have no navigation or ForeignKey attribute, so EF6 joins nothing through them.
        /// </summary>
        public long? TransducerId { get; set; }
        public long? ReceiverSetId { get; set; }
        public int IncidenceAngle { get; set; }
        /// <summary>
        /// Each of these columns is a blob whose layout the entity does not define, so code that
        /// writes them and code that reads them must use the same layout.
        /// </summary>
        public byte[] FundamentalFreq { get; set; }
        public byte[] FundamentalLevel { get; set; }
        public byte[] Harmonic2 { get; set; }
        public byte[] Harmonic3 { get; set; }
        public byte[] Harmonic4 { get; set; }
        public byte[] Harmonic5 { get; set; }
        public byte[] TotalHarmonicDistortion { get; set; }
        public int RecordStatus { get; set; }
        public long CreatedOn { get; set; }
        public long LastModified { get; set; }
    }
}
