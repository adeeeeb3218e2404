/*
 * Entity Framework row for one warble-tone modulation result, tied to its TestSuiteResult by the
 * required TestSuiteResultId. Frequency, ModulationRate, MinFrequency, MaxFrequency and both flags
 * are packed byte blobs. Their element type is not fixed here, so the writer and the reader must
 * agree on it.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace BrireTo.Modules.VelbeLix.DataAccess
{
    /// <summary>
    /// Warble tone modulation per frequency.
    /// </summary>
    [Table("FreqModulationResults")]
    public class FreqModulationResult
    {
        /// <summary>
        /// With DatabaseGeneratedOption.None the caller must set Id before insert.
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
        public byte[] Frequency { get; set; }
        public byte[] ModulationRate { get; set; }
        public byte[] MinFrequency { get; set; }
        public byte[] MaxFrequency { get; set; }
        public byte[] Flag0 { get; set; }
        public byte[] Flag1 { get; set; }
        public int RecordStatus { get; set; }
        public long CreatedOn { get; set; }
        public long LastModified { get; set; }
    }
}
