using System.Windows.Controls;

namespace BrireTo.SelmeVex.LDCommon.Legacy
{
    /// <summary>
    /// The view of the tonality metrics of an FFT file.
    /// </summary>
    public partial class TonalityMetricsView : UserControl
    {
        public TonalityMetricsView()
        {
            InitializeComponent();
        }
    }
}
