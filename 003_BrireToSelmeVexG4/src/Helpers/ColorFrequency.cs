/*
 * Holds a WPF color together with a settable integer frequency value.
 */
using System.Windows.Media;

namespace BrireTo.SelmeVex.G4.Helpers
{
    public class ColorFrequency
    {
        public Color Color { get; set; }
        public int Frequency { get; set; }

        public ColorFrequency()
        {
        }
    }
}
