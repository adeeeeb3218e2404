/*
 * Shows an SLM record report as a web page in an embedded Chromium browser and lets the page reach
 * .NET objects. The main constructor builds a view model from the record and the optional modified
 * record. It points the browser at a report template served on the local setup port for the
 * current language. It then registers the view model, an optional chart provider and a PDF saver
 * as JavaScript objects. The buttons run functions in the page's focused frame.
 */
using System.Windows;
using System.Windows.Controls;
using CefSharp;
using CefSharp.Wpf;
using BrireTo.SelmeVex.G4.Core;
using BrireTo.SelmeVex.G4.ViewModels;
using BrireTo.SelmeVex.LDCommon.Legacy;
using BrireTo.SelmeVex.LDCommon.Helpers;
using System.Windows.Input;

namespace BrireTo.SelmeVex.G4.Dialogs
{
    public partial class PrintSlmReport : Window
    {
        #region constructor and properties

        public PrintSlmReport()
        {
            InitializeComponent();
        }

        public PrintSlmReport(SlmRecord record, SlmRecord modifiedRecord = null, HtmlChartsBridge provider = null)
        {
            InitializeComponent();
            var vm = new PrintSlmReportViewModel(record, modifiedRecord);
            vm.BrowserAddress = $"http://localhost:{App.SetupManagerPort}/{Lang.Language}/reports/SlmReportTemplate.html";
            DataContext = vm;
            // Turning off camel-casing keeps the view model's member names unchanged when page
            // script uses them.
            Browser.RegisterJsObject("DataSource", vm, new BindingOptions() { CamelCaseJavascriptNames = false });
            Browser.PreviewMouseWheel += Browser_PreviewMouseWheel;

            if (provider != null) Browser.RegisterJsObject("ChartSource", provider);

            Browser.RegisterJsObject("SavePDF", new SavePDFBridge("slmReportDir"));
        }
        #endregion

        #region Events
        private void SavePDF_Click(object sender, RoutedEventArgs e)
        {
            Browser.WebBrowser.GetBrowser().FocusedFrame.ExecuteJavaScriptAsync("getPDF()", "about:blank");
        }
        
        private void ShowDevTools_Click(object sender, RoutedEventArgs e)
        {
            Browser.ShowDevTools();
        }

        private void PrintReport_Click(object sender, RoutedEventArgs e)
        {
            Browser.WebBrowser.GetBrowser().FocusedFrame.ExecuteJavaScriptAsync("print()", "about:blank");
        }
        #endregion

        #region UI Methods
        /// <summary>
        /// Passes wheel movement to the enclosing ScrollViewer, which must be the browser's direct
        /// parent or the cast throws.
        /// </summary>
        private void Browser_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            ((ScrollViewer)Browser.Parent).ScrollToDelta(e.Delta);
        }
        #endregion
    }
}
