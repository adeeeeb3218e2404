using System;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Windows.Media;
using BrireTo.SelmeVex.G4.Core;
using BrireTo.SelmeVex.LDCommon.Mvvm;

namespace BrireTo.SelmeVex.G4.ViewModels
{
    /// <summary>
    /// Base of every tab of the main window: a meter, the Setup Manager, AudCal, the calibration
    /// history, a file or an import. It holds what the tab strip shows and the link to the local
    /// helper (HLD) or the meter behind the tab.
    /// </summary>
    public class BaseViewModel : ObservableObject, IDisposable
    {
        #region Fields
        private string _header = string.Empty;
        private string _toolTipText = string.Empty;
        private Color? _tabColor;
        private bool _activeTab;
        private bool _baseDisposed;
        #endregion

        #region Constructors
        public BaseViewModel() : this(string.Empty, ConnectionTypes.Offline, string.Empty, 0)
        {
        }

        public BaseViewModel(string header, ConnectionTypes connType) : this(header, connType, string.Empty, 0)
        {
        }

        public BaseViewModel(string header, ConnectionTypes connType, string connString) : this(header, connType, connString, 0)
        {
        }

        /// <summary>
        /// For TCP/IP the connection string is "address:port" of the meter. For the other links it
        /// holds the HLD arguments, whose "-p" value is the port HLD serves on this computer. A
        /// Direct tab with no port of its own talks to the Setup Manager's HLD.
        /// </summary>
        public BaseViewModel(string header, ConnectionTypes connType, string connString, int deviceId)
        {
            Header = header;
            ConnectionType = connType;
            ConnectionString = connString ?? string.Empty;
            DeviceID = deviceId;
            TabType = TabType.Unknown;
            IsNewTab = true;

            IpAddress = "localhost";
            if (connType == ConnectionTypes.TCPIP)
            {
                int colon = ConnectionString.LastIndexOf(':');
                if (colon > 0 && int.TryParse(ConnectionString.Substring(colon + 1), out int tcpPort))
                {
                    IpAddress = ConnectionString.Substring(0, colon);
                    Port = tcpPort;
                }
                else
                {
                    IpAddress = ConnectionString;
                    Port = 80;
                }
            }
            else
            {
                Match m = Regex.Match(ConnectionString, @"-p\s+(\d+)");
                if (m.Success)
                {
                    Port = int.Parse(m.Groups[1].Value);
                }
                else if (connType == ConnectionTypes.Direct)
                {
                    Port = App.SetupManagerPort;
                }
            }
        }
        #endregion

        #region Tab
        /// <summary>
        /// Text of the tab; also the key the close messages carry.
        /// </summary>
        public string Header
        {
            get { return _header; }
            set { Set(ref _header, value, "Header"); }
        }

        public string ToolTipText
        {
            get { return _toolTipText; }
            set { Set(ref _toolTipText, value, "ToolTipText"); }
        }

        public TabType TabType { get; set; }

        /// <summary>
        /// Background of the tab, taken from the skin (TabColorMeter, TabColorFile, TabColorConfig).
        /// </summary>
        public Color? TabColor
        {
            get { return _tabColor; }
            set { Set(ref _tabColor, value, "TabColor"); }
        }

        /// <summary>
        /// True until the tab strip has shown the tab once.
        /// </summary>
        public bool IsNewTab { get; set; }

        /// <summary>
        /// True while this tab is the selected one of the main window.
        /// </summary>
        public bool ActiveTab
        {
            get { return _activeTab; }
            set { Set(ref _activeTab, value, "ActiveTab"); }
        }

        /// <summary>
        /// Called by the main window when this tab becomes the selected one.
        /// </summary>
        public virtual void ActiveTabChanged()
        {
        }
        #endregion

        #region Connection
        public ConnectionTypes ConnectionType { get; set; }

        public string ConnectionString { get; set; }

        public int DeviceID { get; set; }

        public string IpAddress { get; set; }

        public int Port { get; set; }

        public string Password { get; set; }

        /// <summary>
        /// Root of the web server behind the tab, e.g. "http://localhost:2508".
        /// </summary>
        public string BaseUrl
        {
            get { return string.Format("{0}://{1}:{2}", Port == 443 ? "https" : "http", IpAddress, Port); }
        }

        /// <summary>
        /// Pauses the status polling of a meter tab while another exchange owns the link.
        /// </summary>
        public bool SuspendStatus { get; set; }

        /// <summary>
        /// The HLD started for this tab, if any; it ends with the tab.
        /// </summary>
        public Process mHLDProcess { get; set; }
        #endregion

        #region Dispose
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Derived tabs ask their HLD to close down first; whatever still runs is ended here.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_baseDisposed)
                return;

            if (disposing && mHLDProcess != null)
            {
                EndHLDProcess();
                mHLDProcess.Dispose();
                mHLDProcess = null;
            }
            _baseDisposed = true;
        }

        /// <summary>
        /// Gives the HLD of the tab 1.5 s to end and then ends it. One that ended meanwhile is
        /// passed over; one that cannot be ended is logged.
        /// </summary>
        protected void EndHLDProcess()
        {
            try
            {
                if (!mHLDProcess.HasExited && !mHLDProcess.WaitForExit(1500))
                {
                    mHLDProcess.Kill();
                }
            }
            catch (InvalidOperationException)
            {
                // It ended between the check and Kill.
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                Utilities.LogFile.WriteLog("Ending HLD failed: " + ex.Message);
            }
        }
        #endregion
    }
}
