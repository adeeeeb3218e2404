using System.Windows.Controls;
using System.Windows.Threading;
using CefSharp;
using BrireTo.SelmeVex.G4.Core;
using BrireTo.SelmeVex.LDCommon.Utilities;

namespace BrireTo.SelmeVex.G4.Views
{
    /// <summary>
    /// Interaction logic for AudCalView.xaml
    /// </summary>
    /// 
    public partial class AudCalView : UserControl
    {
        public AudCalView()
        {
            InitializeComponent();
            // Registered before the report page loads, so its script can reach the PDF saver as
            // "audCalBridge".
            AudCalBrowser.RegisterJsObject("audCalBridge", new SavePDFBridge("audCalReportDir"));
            DataContext = MainWindow.AudCalManager;
        }
    }
}
