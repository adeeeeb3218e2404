/*
 * Entity Framework row for tone-pulse timing of one transducer in a TestSuiteResult. Unlike the
 * blob-based results, each timing, the overshoot and the pulse level are single floats, so each
 * row holds one set of scalar values.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace BrireTo.Modules.VelbeLix.DataAccess
{
    /// <summary>
    /// Tone pulse timing.
    /// </summary>
    [Table("PulseResults")]
    public class PulseResult
    {
        /// <summary>
        /// This key is assigned by the caller; the database will not create one.
        /// </summary>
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
        public float RiseTime { get; set; }
        public float FallTime { get; set; }
        public float OnTime { get; set; }
        public float OffTime { get; set; }
        public float PlateauTime { get; set; }
        public float Overshoot { get; set; }
        public float PulseLevel { get; set; }
        public int SetNumber { get; set; }
        /// <summary>
        /// Flag0 and Flag1 are ints here, whereas FreqModulationResult keeps its flags as byte
        /// blobs.
        /// </summary>
        public int Flag0 { get; set; }
        public int Flag1 { get; set; }
        public int RecordStatus { get; set; }
        public long CreatedOn { get; set; }
        public long LastModified { get; set; }
    }
}
