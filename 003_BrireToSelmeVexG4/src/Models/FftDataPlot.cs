/*
 * Holds one FFT curve: a caption, a visibility flag and two parallel collections of values and
 * frequencies, both created empty so callers can add points at once.
 */
using System.Collections.ObjectModel;

namespace BrireTo.SelmeVex.G4.Models
{
    public class FftDataPlot
    {
        public FftDataPlot(string caption = "", bool visible = true)
        {
            Caption = caption;
            Visible = visible;
            FftVals = new ObservableCollection<double>();
            Frequencies = new ObservableCollection<double>();
        }

        public bool Visible { get; set; }
        public string Caption { get; set; }
        public ObservableCollection<double> FftVals { get; set; }
        public ObservableCollection<double> Frequencies { get; set; }
    }
}
