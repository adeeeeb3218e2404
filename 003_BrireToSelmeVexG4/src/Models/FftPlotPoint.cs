/*
 * Pairs one frequency with its value as a single mutable plot point.
 */
namespace BrireTo.SelmeVex.G4.Models
{
    public class FftPlotPoint
    {
        public FftPlotPoint(double freq, double value)
        {
            Frequency = freq;
            Value = value;
        }

        public double Frequency{ get; set; }

        public double Value { get; set; }
    }
}
