/*
 * Maps a row of the Customers table to an EF6 entity holding a name and the common status and
 * timestamp columns.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace BrireTo.Modules.VelbeLix.DataAccess
{
    /// <summary>
    /// A customer, whose sites are the locations.
    /// </summary>
    [Table("Customers")]
    public class Customer
    {
        /// <summary>
        /// The caller assigns Id, since the database does not.
        /// </summary>
        [Key, DatabaseGenerated(DatabaseGeneratedOption.None)]
        public long Id { get; set; }
        public string Name { get; set; }
        public int RecordStatus { get; set; }
        public long CreatedOn { get; set; }
        public long LastModified { get; set; }
    }
}
