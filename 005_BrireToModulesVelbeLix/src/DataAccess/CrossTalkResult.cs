/*
 * Maps a row of CrossTalkResults to an EF6 entity that belongs to one test suite result, holding
 * the levels measured with the tone on and with it off at one frequency.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace BrireTo.Modules.VelbeLix.DataAccess
{
    /// <summary>
    /// Cross talk with the tone on and off.
    /// </summary>
    [Table("CrossTalkResults")]
    public class CrossTalkResult
    {
        [Key, DatabaseGenerated(DatabaseGeneratedOption.None)]
        public long Id { get; set; }
        public long TestSuiteResultId { get; set; }
        [ForeignKey("TestSuiteResultId")]
        public virtual TestSuiteResult TestSuiteResult { get; set; }
        public int TransducerType { get; set; }
        /// <summary>
        /// Nullable, so a result may record no side.
        /// </summary>
        public int? SideTested { get; set; }
        /// <summary>
        /// These two ids are plain columns with no navigation, so EF6 loads no related row for
        /// them.
        /// </summary>
        public long? TransducerId { get; set; }
        public long? ReceiverSetId { get; set; }
        public int IncidenceAngle { get; set; }
        public float Frequency { get; set; }
        /// <summary>
        /// ToneOn and ToneOff are blobs whose layout this entity leaves open.
        /// </summary>
        public byte[] ToneOn { get; set; }
        public byte[] ToneOff { get; set; }
        public int RecordStatus { get; set; }
        public long CreatedOn { get; set; }
        public long LastModified { get; set; }
    }
}
