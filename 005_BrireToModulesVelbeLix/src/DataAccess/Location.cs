/*
 * Entity Framework row for a customer site, with a free-text name, address and contact.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace BrireTo.Modules.VelbeLix.DataAccess
{
    /// <summary>
    /// A customer's site, where audiometers and booths are.
    /// </summary>
    [Table("Locations")]
    public class Location
    {
        [Key, DatabaseGenerated(DatabaseGeneratedOption.None)]
        public long Id { get; set; }
        /// <summary>
        /// Nullable and without a navigation property, so a location may exist without a customer
        /// and the link is followed by id only.
        /// </summary>
        public long? CustomerId { get; set; }
        public string Name { get; set; }
        public string Address { get; set; }
        public string Contact { get; set; }
        public int RecordStatus { get; set; }
        public long CreatedOn { get; set; }
        public long LastModified { get; set; }
    }
}
