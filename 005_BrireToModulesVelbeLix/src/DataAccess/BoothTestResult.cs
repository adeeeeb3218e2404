/*
 * Maps a row of BoothTestResults to an EF6 entity that AmbientResult rows point back to through
 * their BoothTestResultId.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace BrireTo.Modules.VelbeLix.DataAccess
{
    /// <summary>
    /// One ambient noise test of a booth.
    /// </summary>
    [Table("BoothTestResults")]
    public class BoothTestResult
    {
        [Key, DatabaseGenerated(DatabaseGeneratedOption.None)]
        public long Id { get; set; }
        /// <summary>
        /// Nullable, so a test row can exist without a booth.
        /// </summary>
        public long? BoothId { get; set; }
        [ForeignKey("BoothId")]
        public virtual Booth Booth { get; set; }
        public string TestName { get; set; }
        public long TestDate { get; set; }
        public int RecordStatus { get; set; }
        public long CreatedOn { get; set; }
        public long LastModified { get; set; }
    }
}
