/*
 * Hosts an embedded CefSharp browser for the audio calibration page and binds the view to the
 * shared MainWindow.AudCalManager. The browser gets a save-PDF bridge that the page's JavaScript
 * can reach as audCalBridge, and the manager gets a reference to the browser. Preview key events
 * from the browser are forwarded to the manager's key commands.
 */
using System.Windows.Controls;
using System.Windows.Input;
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
            AudCalBrowser.RegisterJsObject("audCalBridge", new SavePDFBridge("audCalReportDir"));
            DataContext = MainWindow.AudCalManager;
            // The tab reloads this browser after an AUDit import or a sync.
            if (MainWindow.AudCalManager != null)
                MainWindow.AudCalManager.AudCalBrowser = AudCalBrowser;
        }

        private void AudCalBrowser_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // The null-conditional call means key presses are ignored when no manager exists.
            MainWindow.AudCalManager?.KeyDownEventCommand.Execute(e);
        }

        private void AudCalBrowser_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            MainWindow.AudCalManager?.KeyUpEventCommand.Execute(e);
        }
    }
}
