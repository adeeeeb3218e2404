/*
 * Entity Framework row for one attenuator linearity run at a single Frequency, which is held as a
 * float rather than a blob. The measured SPL and hearing levels are packed into blobs, while the
 * accumulated error and the noise floor are single values.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace BrireTo.Modules.VelbeLix.DataAccess
{
    /// <summary>
    /// Attenuator linearity at one frequency.
    /// </summary>
    [Table("LinearityResults")]
    public class LinearityResult
    {
        [Key, DatabaseGenerated(DatabaseGeneratedOption.None)]
        public long Id { get; set; }
        public long TestSuiteResultId { get; set; }
        [ForeignKey("TestSuiteResultId")]
        public virtual TestSuiteResult TestSuiteResult { get; set; }
        public int TransducerType { get; set; }
        public int? SideTested { get; set; }
        public long? TransducerId { get; set; }
        public long? ReceiverSetId { get; set; }
        public int IncidenceAngle { get; set; }
        public float Frequency { get; set; }
        public byte[] MeasuredSPL { get; set; }
        public byte[] HearingLevel { get; set; }
        public float AccumulatedError { get; set; }
        public float NoiseFloor { get; set; }
        public int TestType { get; set; }
        /// <summary>
        /// dBMaxLevel and dBStep are stored as whole numbers, unlike the float frequency and error
        /// columns.
        /// </summary>
        public int dBMaxLevel { get; set; }
        public int dBStep { get; set; }
        public int RecordStatus { get; set; }
        public long CreatedOn { get; set; }
        public long LastModified { get; set; }
    }
}
