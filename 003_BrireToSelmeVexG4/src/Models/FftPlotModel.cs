/*
 * Describes one FFT or tonality series: its caption, its Branch and Limb strings, flags for
 * showing it in the FFT and tones trees, a checked flag, a measurement index and the float samples
 * of its line plot. Both constructors set SlmRecMeasIndex to 0, PlotType to Measurement and
 * DataType to avg, and create a new empty LinePlot.
 */
using System.Collections.Generic;

namespace BrireTo.SelmeVex.G4.Models
{
    public class FftPlotModel
    {
        /// <summary>
        /// Overall has the value 0 and Measurement the value 1; both constructors choose
        /// Measurement.
        /// </summary>
        public enum TypeOfPlot : int
        {
            Overall,
            Measurement
        }
        public enum TypeOfData : int
        {
            avg,
            max
        }
        public string Caption { get; set; }
        public string Branch { get; set; }
        public string Limb { get; set; }
        public bool ShowInFftTree { get; set; }
        public bool ShowInTonesTree { get; set; }
        public bool IsTonalityData { get; set; }
        public bool IsChecked { get; set; }
        public int SlmRecMeasIndex { get; set; }
        public TypeOfPlot PlotType { get; set; }
        public TypeOfData DataType { get; set; }
        public List<float> LinePlot { get; set; }

        /// <summary>
        /// Uses empty strings rather than null and turns both tree flags on.
        /// </summary>
        public FftPlotModel()
        {
            Caption = "";
            Branch = "";
            Limb = "";
            ShowInFftTree = true;
            ShowInTonesTree = true;
            IsTonalityData = false;
            IsChecked = false;
            SlmRecMeasIndex = 0;
            PlotType = TypeOfPlot.Measurement;
            DataType = TypeOfData.avg;
            LinePlot = new List<float>();
        }

        /// <summary>
        /// Sets only the text and flag fields; the other fields get the same values as in the
        /// parameterless constructor.
        /// </summary>
        public FftPlotModel(string caption, string branch, string limb, bool showInFftTree,
            bool showInTonesTree, bool isTonalityData, bool isChecked)
        {
            Caption = caption;
            Branch = branch;
            Limb = limb;
            ShowInFftTree = showInFftTree;
            ShowInTonesTree = showInTonesTree;
            IsTonalityData = isTonalityData;
            IsChecked = isChecked;
            SlmRecMeasIndex = 0;
            PlotType = TypeOfPlot.Measurement;
            DataType = TypeOfData.avg;
            LinePlot = new List<float>();
        }
    }
}
