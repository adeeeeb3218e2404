using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace BrireTo.Modules.VelbeLix.DataAccess
{
    /// <summary>
    /// One audiometer calibration: the test results ([TestType, transducer type] ints) and the tests selected per transducer type, stored as bytes.
    /// </summary>
    [Table("TestSuiteResults")]
    public class TestSuiteResult
    {
        [Key, DatabaseGenerated(DatabaseGeneratedOption.None)]
        public long Id { get; set; }
        public long? AudiometerId { get; set; }
        [ForeignKey("AudiometerId")]
        public virtual Audiometer Audiometer { get; set; }
        public long TestDate { get; set; }
        public byte[] TestResults { get; set; }
        public byte[] TestSelected { get; set; }
        public string Notes { get; set; }
        public int RecordStatus { get; set; }
        public long CreatedOn { get; set; }
        public long LastModified { get; set; }
    }
}
