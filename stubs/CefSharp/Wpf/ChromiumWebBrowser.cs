// Stand-in for CefSharp (CefSharp.Wpf): the ChromiumWebBrowser control and IWpfWebBrowser. A browser is a
// renderer, so this is a plain stand-in: it keeps its address and request handler, but no Chromium
// runs behind it, so it never becomes initialized, loads nothing, runs no scripts and raises none of
// its browser events.
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.cefsharp.org/winfx", "CefSharp.Wpf")]

namespace CefSharp.Wpf
{
    public interface IWpfWebBrowser : IWebBrowser
    {
        event DependencyPropertyChangedEventHandler IsBrowserInitializedChanged;

        System.Windows.Threading.Dispatcher Dispatcher { get; }
    }

    public class ChromiumWebBrowser : Control, IWpfWebBrowser
    {
        public static readonly DependencyProperty AddressProperty = DependencyProperty.Register(
            nameof(Address), typeof(string), typeof(ChromiumWebBrowser), new PropertyMetadata(null));

        /// <summary>The browser behind the control, for view models that bind to it (the control itself).</summary>
        public static readonly DependencyProperty WebBrowserProperty = DependencyProperty.Register(
            nameof(WebBrowser), typeof(IWebBrowser), typeof(ChromiumWebBrowser), new PropertyMetadata(null));

        private readonly NoBrowser browser = new NoBrowser();

        public event EventHandler<ConsoleMessageEventArgs> ConsoleMessage;

        public event EventHandler<LoadingStateChangedEventArgs> LoadingStateChanged;

        public event EventHandler<FrameLoadEndEventArgs> FrameLoadEnd;

        public event DependencyPropertyChangedEventHandler IsBrowserInitializedChanged;

        public string Address
        {
            get { return (string)GetValue(AddressProperty); }
            set { SetValue(AddressProperty, value); }
        }

        /// <summary>Always false: no Chromium browser is created.</summary>
        public bool IsBrowserInitialized
        {
            get { return false; }
        }

        public bool IsLoading
        {
            get { return false; }
        }

        public bool CanExecuteJavascriptInMainFrame
        {
            get { return false; }
        }

        public bool IsDisposed { get; private set; }

        public IRequestHandler RequestHandler { get; set; }

        /// <summary>The element whose unloading disposes the browser.</summary>
        public FrameworkElement CleanupElement { get; set; }

        public IWebBrowser WebBrowser
        {
            get { return (IWebBrowser)GetValue(WebBrowserProperty); }
            set { SetValue(WebBrowserProperty, value); }
        }

        public ChromiumWebBrowser()
        {
            WebBrowser = this;
        }

        public IBrowser GetBrowser()
        {
            return browser;
        }

        public void Reload(bool ignoreCache = false)
        {
            // Nothing is loaded, so there is nothing to load again.
        }

        public void LoadHtml(string html, string url)
        {
            Address = url;
        }

        public void ExecuteScriptAsync(string script)
        {
            if (IsDisposed)
            {
                throw new ObjectDisposedException(nameof(ChromiumWebBrowser));
            }
            // No page: the script is dropped.
        }

        public Task<JavascriptResponse> EvaluateScriptAsync(string script, TimeSpan? timeout = null)
        {
            return Task.FromResult(JavascriptResponse.NotRun());
        }

        public void RegisterJsObject(string name, object objectToBind, BindingOptions options = null)
        {
            // No scripts run, so nothing is bound.
        }

        public void ShowDevTools()
        {
            // No Chromium, so no developer tools.
        }

        public void Dispose()
        {
            if (IsDisposed)
            {
                return;
            }
            IsDisposed = true;
            browser.CloseBrowser(true);
        }
    }
}
