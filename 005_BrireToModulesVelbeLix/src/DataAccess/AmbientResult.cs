/*
 * Maps one row of the AmbientResults table to an EF6 entity tied to a booth test through the
 * required BoothTestResultId, with the measured third octave levels kept as one blob.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace BrireTo.Modules.VelbeLix.DataAccess
{
    /// <summary>
    /// The third octave levels of a booth test.
    /// </summary>
    [Table("AmbientResults")]
    public class AmbientResult
    {
        /// <summary>
        /// The database assigns no key, so the caller must set Id before the row is added.
        /// </summary>
        [Key, DatabaseGenerated(DatabaseGeneratedOption.None)]
        public long Id { get; set; }
        public long BoothTestResultId { get; set; }
        [ForeignKey("BoothTestResultId")]
        public virtual BoothTestResult BoothTestResult { get; set; }
        public byte[] MeasuredThirdOctaveSPL { get; set; }
        public int RecordStatus { get; set; }
        public long CreatedOn { get; set; }
        public long LastModified { get; set; }
    }
}
