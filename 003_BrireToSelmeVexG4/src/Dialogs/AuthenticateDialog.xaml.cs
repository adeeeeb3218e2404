/*
 * Runs a login page in a CefSharp browser inside a modal dialog and returns the token the page
 * hands back. A receiver object is exposed to page script as "authenticator". After a load that
 * ends on an "authorize_submit" address, a script copies the token from the page into it. The
 * receiver passes the token on only while the browser is on the host of the starting URL. A
 * non-null token closes the dialog with DialogResult true, and Authenticate then returns it, or
 * null if the user closed the window.
 */
using CefSharp;
using CefSharp.Wpf;
using System;
using System.Windows;
using System.Windows.Threading;

namespace BrireTo.SelmeVex.G4.Dialogs
{
    /// <summary>
    /// Interaction logic for AuthenticateDialog.xaml
    /// </summary>
    public partial class AuthenticateDialog : Window
    {
        private string _token;
        public string Token
        {
            get
            {
                return _token;
            }
            // Setting DialogResult needs a window shown with ShowDialog. It runs through the
            // Dispatcher because the setter can be reached from browser threads.
            set
            {
                _token = value;
                if(this._token!=null)
                {
                    this.Dispatcher.Invoke(()=>{
                        this.DialogResult = true;
                        this.Close();
                    });
                }
            }
        }

        public AuthenticateDialog()
        {
            InitializeComponent();
        }

        // Exposed to page script in place of the dialog; accepts a token only while the
        // browser shows a page on the host the dialog was opened with.
        private class TokenReceiver
        {
            private readonly AuthenticateDialog _dialog;
            private readonly string _host;

            public TokenReceiver(AuthenticateDialog dialog, string url)
            {
                _dialog = dialog;
                Uri start;
                // If the URL is not absolute, _host stays null and every token assignment is
                // ignored.
                _host = Uri.TryCreate(url, UriKind.Absolute, out start) ? start.Host : null;
            }

            public string Token
            {
                get
                {
                    return _dialog.Token;
                }
                set
                {
                    // Runs on the dialog thread so the browser address can be read. Only the host
                    // is compared, case-insensitively, not the scheme or port.
                    _dialog.Dispatcher.Invoke(() =>
                    {
                        Uri current;
                        if (_host != null
                            && Uri.TryCreate(_dialog.AuthenticationBrowser.Address, UriKind.Absolute, out current)
                            && string.Equals(current.Host, _host, StringComparison.OrdinalIgnoreCase))
                        {
                            _dialog.Token = value;
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Called off the UI thread, it calls itself again through the application Dispatcher. That
        /// blocks the caller until the dialog closes.
        /// </summary>
        public static string Authenticate(string url)
        {
            string token = null;
            if(Application.Current.Dispatcher.CheckAccess())
            {
                AuthenticateDialog a = new AuthenticateDialog();
                a.Owner = Application.Current.MainWindow;
                a.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                // Exposes a receiver for this dialog to page script as "authenticator" so the script
                // can assign Token.
                a.AuthenticationBrowser.RegisterJsObject("authenticator", new TokenReceiver(a, url));
                // The receiver is registered before the address is set, so it is in place when
                // pages load.
                a.AuthenticationBrowser.Address = url;
                a.ShowDialog();
                token = a.Token;
            }
            else
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    token = Authenticate(url);
                });
            }

            return token;
        }

        private void AuthenticationBrowser_LoadingStateChanged(object sender, LoadingStateChangedEventArgs e)
        {
            AuthenticationBrowser.Dispatcher.Invoke(()=>{
                if(!e.IsLoading && this.AuthenticationBrowser.Address.Contains("authorize_submit"))
                {
                    // Reads the data-token of the first element with class auth-box. The value
                    // still passes through the receiver's host check.
                    this.AuthenticationBrowser.ExecuteScriptAsync("authenticator.token = document.getElementsByClassName('auth-box')[0].dataset.token;");
                }
            });
        }
    }
}
