/*
 * Holds a port number and name and formats them for display. An entry flagged IsTapi shows only
 * its name in angle brackets; otherwise Id 3 with name "USB Serial" gives "COM3 <USB Serial>".
 */
namespace BrireTo.SelmeVex.G4.Core
{
    public class PortInfo
    {
        public int Id { get; set; }
        public string Name { get; set; }

        private bool IsTapi { get; set; }

        public PortInfo(int id, string name, bool isTapi)
        {
            Id = id;
            Name = name;
            IsTapi = isTapi;
        }

        public override string ToString()
        {
            if (IsTapi)
                return string.Format("<{0}>", Name);
            return string.Format("COM{0} <{1}>", Id, Name);
        }
    }
}
