// Stand-in for CefSharp (CefSharp.Wpf): the browser, frame and host interfaces, the event args of the
// browser control, key events and the request handler. A plain stand-in: no page is loaded, so scripts,
// key events and closing are accepted and do nothing.
using System;

namespace CefSharp
{
    public interface IWebBrowser : IDisposable
    {
        event EventHandler<ConsoleMessageEventArgs> ConsoleMessage;

        event EventHandler<LoadingStateChangedEventArgs> LoadingStateChanged;

        event EventHandler<FrameLoadEndEventArgs> FrameLoadEnd;

        bool IsBrowserInitialized { get; }

        IBrowser GetBrowser();

        void Reload(bool ignoreCache = false);
    }

    public interface IBrowser
    {
        bool IsLoading { get; }

        bool HasDocument { get; }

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
        public ConsoleMessageEventArgs(string message)
        {
            Message = message;
        }

        public string Message { get; }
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

        public IFrame FocusedFrame
        {
            get { return this; }
        }

        public IBrowserHost GetHost()
        {
            return this;
        }

        public void CloseBrowser(bool forceClose)
        {
            // No page: there is nothing to close.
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
