using System.Windows;
using System.Windows.Controls;
using Syncfusion.UI.Xaml.Charts;


namespace BrireTo.SelmeVex.GalviLia.Models
{
    // EditBand class definition
    //      This is used to support multiple editable bands
    //      in RangeNavigator and LDChartView.
    //      The bands are rendered as StripLines

    public class EditBand
    {
        #region Public Members


        // Constructor
        public EditBand()
        {
            // Every band starts with its own stripline, so StripLine is only null if a caller sets
            // it so.
            stripLine = new LDChartStripLine();
        }


        // ToolTip for the band (Linked to stripline)
        // Default is that its empty (Only used for summary type info)
        public ToolTip ToolTip { get; set; }


        // Disable tool tip for this band
        public bool DisableToolTip { get; set; }


        // Actual StripLine to display

        private LDChartStripLine stripLine;
        public LDChartStripLine StripLine
        {
            get
            {
                return stripLine;
            }

            set
            {
                stripLine = value;
            }
        }


        // BandType Definition
        private EditBandType _bandType;
        public EditBandType BandType
        {
            get { return _bandType; }
            set { _bandType = value; }
        }
        #endregion

    }  //  End of EditBand class





    // Custom version of ChartStripLine that is needed for this project

    public class LDChartStripLine : ChartStripLine
    {
        /// <summary>
        /// Holds a per-band offset alongside the drawn range. ChartStripLine itself has no such
        /// value.
        /// </summary>
        public double Offset { get; set; }
        public LDChartStripLine() : base()
        {
        }


    } // End of class LDChartStripLine


}
