// Stand-in for CefSharp (CefSharp.Wpf): the browser, frame and host interfaces, the event args of the
// browser control, key events and the request handler. A plain stand-in: no page is loaded, so scripts,
// key events and closing are accepted and do nothing.
using System;
using System.Threading.Tasks;

namespace CefSharp
{
    public interface IWebBrowser : IDisposable
    {
        event EventHandler<ConsoleMessageEventArgs> ConsoleMessage;

        event EventHandler<LoadingStateChangedEventArgs> LoadingStateChanged;

        event EventHandler<FrameLoadEndEventArgs> FrameLoadEnd;

        string Address { get; set; }

        bool IsBrowserInitialized { get; }

        bool IsLoading { get; }

        bool CanExecuteJavascriptInMainFrame { get; }

        IRequestHandler RequestHandler { get; set; }

        IBrowser GetBrowser();

        void Reload(bool ignoreCache = false);

        void LoadHtml(string html, string url);

        void ExecuteScriptAsync(string script);

        Task<JavascriptResponse> EvaluateScriptAsync(string script, TimeSpan? timeout = null);

        void RegisterJsObject(string name, object objectToBind, BindingOptions options = null);

        void ShowDevTools();
    }

    public interface IBrowser
    {
        bool IsLoading { get; }

        bool HasDocument { get; }

        IFrame MainFrame { get; }

        IFrame FocusedFrame { get; }

        IBrowserHost GetHost();

        void CloseBrowser(bool forceClose);
    }

    public interface IFrame
    {
        void ExecuteJavaScriptAsync(string code, string scriptUrl = "about:blank", int startLine = 1);
    }

    public interface IBrowserHost
    {
        void SendKeyEvent(KeyEvent keyEvent);
    }

    /// <summary>Decides what the browser does with requests; this one leaves every request as it is.</summary>
    public interface IRequestHandler
    {
    }

    /// <summary>The default request handling.</summary>
    public class RequestHandler : IRequestHandler
    {
    }

    public enum KeyEventType
    {
        KeyDown,
        KeyUp
    }

    public struct KeyEvent
    {
        public KeyEventType Type { get; set; }

        public int WindowsKeyCode { get; set; }

        public int NativeKeyCode { get; set; }
    }

    public class ConsoleMessageEventArgs : EventArgs
    {
        public ConsoleMessageEventArgs(string message, string source, int line)
        {
            Message = message;
            Source = source;
            Line = line;
        }

        public string Message { get; }

        public string Source { get; }

        public int Line { get; }
    }

    public class LoadingStateChangedEventArgs : EventArgs
    {
        public LoadingStateChangedEventArgs(IBrowser browser, bool isLoading)
        {
            Browser = browser;
            IsLoading = isLoading;
        }

        public IBrowser Browser { get; }

        public bool IsLoading { get; }
    }

    public class FrameLoadEndEventArgs : EventArgs
    {
        public FrameLoadEndEventArgs(IBrowser browser, IFrame frame, string url, int httpStatusCode)
        {
            Browser = browser;
            Frame = frame;
            Url = url;
            HttpStatusCode = httpStatusCode;
        }

        public IBrowser Browser { get; }

        public IFrame Frame { get; }

        public string Url { get; }

        public int HttpStatusCode { get; }
    }

    /// <summary>The browser of a control that has no Chromium behind it.</summary>
    internal sealed class NoBrowser : IBrowser, IFrame, IBrowserHost
    {
        public bool IsLoading
        {
            get { return false; }
        }

        public bool HasDocument
        {
            get { return false; }
        }

        public IFrame MainFrame
        {
            get { return this; }
        }

        public IFrame FocusedFrame
        {
            get { return this; }
        }

        public bool IsClosed { get; private set; }

        public IBrowserHost GetHost()
        {
            return this;
        }

        public void CloseBrowser(bool forceClose)
        {
            IsClosed = true;
        }

        public void ExecuteJavaScriptAsync(string code, string scriptUrl = "about:blank", int startLine = 1)
        {
            // No page: the script is dropped, as Chromium drops scripts sent to a closed frame.
        }

        public void SendKeyEvent(KeyEvent keyEvent)
        {
            // No page: the key goes nowhere.
        }
    }
}
