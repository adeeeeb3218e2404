/*
 * Hosts an AudCal page in an embedded CefSharp Chromium browser as a tab view model. The
 * constructor builds BrowserAddress from the base class's BaseUrl plus the connection string, and
 * registers messenger callbacks that reload the page after a database import or a data sync. When
 * the view assigns AudCalBrowser, event handlers are attached, including one that moves focus to
 * the browser after each frame load; Dispose detaches them and closes the browser. A Shift, then
 * Ctrl, then D key sequence, tracked in KeyState, opens the browser's developer tools.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using BrireTo.SelmeVex.G4.Core;
using BrireTo.SelmeVex.LDCommon.Legacy;
using CefSharp.Wpf;
using CefSharp;
using Application = System.Windows.Application;
using BrireTo.SelmeVex.LDCommon.Mvvm;

namespace BrireTo.SelmeVex.G4.ViewModels
{
    /// <summary>
    /// Implements the needed logic to provide a Chromium Browser with AudCal information
    /// </summary>
    public class AudCalViewModel : BaseViewModel
    {
        #region Query Strings
        /// <summary>
        /// Being static readonly, this path is built once from Lang.Language when the type is
        /// initialized, so a later language change does not alter it.
        /// </summary>
        private static readonly string DefaultAudCalUri = "/" + Lang.Language + "/AUDit/Cochlea.html";
        #endregion

        #region Fields
        private string _browserAddress = string.Empty;
        //AudCal Browser Control
        private IWpfWebBrowser _audCalBrowser;
        #endregion

        #region Properties
        public string BrowserAddress
        {
            get { return _browserAddress; }
            set { Set(ref _browserAddress, value); }
        }
        public IWpfWebBrowser AudCalBrowser
        {
            get { return _audCalBrowser; }
            set
            {
                // Handlers are attached only when Set returns true and the assigned control is a
                // ChromiumWebBrowser; any other IWpfWebBrowser is stored but gets no handlers.
                if (Set(ref _audCalBrowser, value) && _audCalBrowser is ChromiumWebBrowser)
                {
                    _audCalBrowser.ConsoleMessage += OnAudCalBrowserConsoleMessage;
                    _audCalBrowser.LoadingStateChanged += OnAudCalBrowserLoadingStateChanged;
                    ((ChromiumWebBrowser)_audCalBrowser).IsBrowserInitializedChanged += OnIsBrowserInitializedChanged;
                    // The focus call goes through the browser's Dispatcher with BeginInvoke so the
                    // WPF control is touched on its own thread, and it is skipped once the browser
                    // has been disposed.
                    _audCalBrowser.FrameLoadEnd += (s, e) =>
                    {
                        if (s is ChromiumWebBrowser browser)
                        {
                            if (!browser.IsDisposed)
                            {
                                browser.Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    browser.Focus();
                                }));
                            }
                        }
                    };
                }
            }
        }
        private void OnFrameLoaded(object sender, FrameLoadEndEventArgs e)
        {
            if (sender is ChromiumWebBrowser browser)
            {
                if (!browser.IsDisposed)
                {
                    browser.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        browser.Focus();
                    }));
                }
            }
        }
        private void OnIsBrowserInitializedChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (sender is ChromiumWebBrowser b)
            {
                if (b.IsBrowserInitialized)
                {
                }
            }
        }
        private void OnAudCalBrowserConsoleMessage(object sender, ConsoleMessageEventArgs e)
        {
        }

        private void OnAudCalBrowserLoadingStateChanged(object sender, LoadingStateChangedEventArgs e)
        {
        }
        //Browser Commands
        private ICommand _keyDownEventCommand;
        private ICommand _keyUpEventCommand;
        private ICommand _showDevToolsCommand;
        /// <summary>
        /// Gets the KeyDown command.
        /// </summary>
        /// <value>The KeyDown command.</value>
        public ICommand KeyDownEventCommand
        {
            get { return _keyDownEventCommand ?? (_keyDownEventCommand = new DelegateCommand<KeyEventArgs>(OnKeyDown, p => true)); }
        }

        /// <summary>
        /// Gets the KeyUp command.
        /// </summary>
        /// <value>The KeyUp command.</value>
        public ICommand KeyUpEventCommand
        {
            get { return _keyUpEventCommand ?? (_keyUpEventCommand = new DelegateCommand<KeyEventArgs>(OnKeyUp, p => true)); }
        }

        /// <summary>
        /// Progress through the dev-tools key sequence: 0 is idle, 1 after Shift is pressed, 2
        /// after Ctrl is pressed while at 1.
        /// </summary>
        public int KeyState { get; set; } = 0;

        private void OnKeyDown(KeyEventArgs e)
        {
            if (e != null)
            {
                // Shift only moves 0 to 1, so auto-repeated Shift presses keep KeyState at 1
                // instead of running past 2.
                if (e.Key == Key.LeftShift || e.Key == Key.RightShift)
                {
                    if (KeyState < 1)
                        KeyState++;
                }

                // Ctrl advances only from exactly 1, so pressing Ctrl before Shift leaves KeyState
                // at 0 and the sequence has to start over with Shift.
                if (e.Key == Key.LeftCtrl || e.Key == Key.RightCtrl)
                {
                    if (KeyState == 1)
                        KeyState++;
                }

                // Example: Shift down gives 1, Ctrl down gives 2, then D opens dev tools for the
                // browser that was the event's original source; KeyState returns to 0 even when
                // the source was not a browser.
                if (e.Key == Key.D)
                {
                    if (KeyState > 1)
                    {
                        if (e.OriginalSource is ChromiumWebBrowser browser)
                        {
                            if (browser != null)
                            {
                                if (browser.IsBrowserInitialized)
                                {
                                    browser.ShowDevTools();
                                }
                            }
                        }
                        KeyState = 0;
                    }
                }
            }
        }

        /// <summary>
        /// Called on a key up from the user to reset the command sequence
        /// </summary>
        /// <param name="e"></param>
        private void OnKeyUp(KeyEventArgs e)
        {
            if (e != null)
            {
                // Releasing either modifier clears the sequence, so Shift and Ctrl must both stay
                // held until D is pressed.
                if (e.Key == Key.LeftShift || e.Key == Key.RightShift)
                {
                    KeyState = 0;
                }

                if (e.Key == Key.LeftCtrl || e.Key == Key.RightCtrl)
                {
                    KeyState = 0;
                }
            }
        }

        /// <summary>
        /// Gets the ShowDevTools command.
        /// </summary>
        /// <value>The ShowDevTools command.</value>
        public ICommand ShowDevToolsCommand
        {
            get { return _showDevToolsCommand ?? (_showDevToolsCommand = new DelegateCommand<KeyEventArgs>(ShowDevTools)); }
        }

        /// <summary>
        /// Opens the Dev Tools of the browser the key event came from
        /// </summary>
        /// <param name="e"></param>
        private void ShowDevTools(KeyEventArgs e)
        {
            if (e != null)
            {
                if (e.OriginalSource is ChromiumWebBrowser browser)
                {
                    if (browser != null)
                    {
                        // Unlike the key sequence, this command opens dev tools at once, but still
                        // only for an initialized browser.
                        if (browser.IsBrowserInitialized)
                        {
                            browser.ShowDevTools();
                        }
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// When called, updates the current embedded CefSharp browser
        /// </summary>
        public void RefreshAudCal()
        {
            if (_audCalBrowser != null)
            {
                // Messenger callbacks may arrive off the UI thread; in that case the method
                // re-runs itself synchronously on the browser's dispatcher, where the initialized
                // check and reload then happen.
                if (_audCalBrowser.Dispatcher.CheckAccess())
                {
                    // A refresh requested before the browser is initialized is dropped rather than
                    // queued; Reload(true) reloads while ignoring the cache.
                    if (_audCalBrowser.IsBrowserInitialized)
                    {
                        _audCalBrowser.Reload(true);
                    }
                }
                else
                {
                    _audCalBrowser.Dispatcher?.Invoke(new Action(RefreshAudCal));
                }

            }
        }

        #region Constructors
        /// <summary>
        /// The default tab uses a direct connection, USB id 0, and DefaultAudCalUri as its
        /// connection string, which the other constructor appends to BaseUrl to form the page
        /// address.
        /// </summary>
        public AudCalViewModel() : this("AudCal", ConnectionTypes.Direct, DefaultAudCalUri, 0)
        {
        }
        public AudCalViewModel(string header, ConnectionTypes connType, string connString, int usbID)
            : base(header, connType, connString, usbID)
        {
            BrowserAddress = BaseUrl + connString;
            //Model Specific Methods
            TabColor = (Color)Application.Current.Resources["TabColorConfig"];
            TabType = TabType.AudCal;

            // Both messages lead to the same reload; the string payload is ignored.
            App.Messenger.Register<string>("AUDit database import complete", (string p) =>
            {
                RefreshAudCal();
            });

            App.Messenger.Register<string>("AudCal data sync complete", (string p) =>
            {
                RefreshAudCal();
            });
        }
        #endregion

        /// <summary>
        /// Overriden from the base to also dispose AudCal browser when this is disposed
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_audCalBrowser != null)
                {
                    // Handlers are removed before the browser is closed and disposed, and the
                    // field is cleared so RefreshAudCal and any later Dispose call skip the
                    // browser.
                    _audCalBrowser.ConsoleMessage -= OnAudCalBrowserConsoleMessage;
                    _audCalBrowser.LoadingStateChanged -= OnAudCalBrowserLoadingStateChanged;
                    ((ChromiumWebBrowser)_audCalBrowser).IsBrowserInitializedChanged -= OnIsBrowserInitializedChanged;
                    // Passing true forces the close instead of letting the page delay it.
                    _audCalBrowser?.GetBrowser()?.CloseBrowser(true);
                    _audCalBrowser?.Dispose();
                    _audCalBrowser = null;
                }
            }
            base.Dispose(disposing);
        }
    }
}
