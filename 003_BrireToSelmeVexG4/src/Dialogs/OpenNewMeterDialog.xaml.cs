/*
 * Shows a dialog where the user picks a meter model and a connection route (USB, TCP/IP, analog
 * modem or serial), lists the matching meters from the shared MeterCatalog, and opens a
 * MeterViewModel tab for the chosen meter, optionally starting a firmware upgrade. Init reads the
 * last choices from the registry and asks the local server for attached USB meters.
 * ProcessUsbMeterList then EnumerateUsbDevices update catalog entries and connection states from
 * that reply. ConfigureConnectionDialog then swaps in the table, analog or serial panel. A
 * WM_DEVICECHANGE hook installed on Loaded repeats the USB scan whenever the waiting flag is
 * clear. Connect saves the choices, and a SetUp* method closes this window and passes
 * MeterViewModel a callback that adds the tab, sets catalog states and reports errors.
 */
namespace BrireTo.SelmeVex.G4.Dialogs
{
    #region Libraries

    using BrireTo.SelmeVex.G4.Core;
    using BrireTo.SelmeVex.G4.Helpers;
    using BrireTo.SelmeVex.G4.Models;
    using BrireTo.SelmeVex.G4.Properties;
    using BrireTo.SelmeVex.G4.Utilities;
    using BrireTo.SelmeVex.G4.ViewModels;
    using BrireTo.SelmeVex.G4.Views;
    using BrireTo.SelmeVex.LDCommon.Core;
    using BrireTo.SelmeVex.LDCommon.Legacy;
    using BrireTo.SelmeVex.LDCommon.Utilities;

    using Newtonsoft.Json.Linq;

    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Management;
    using System.Net;
    using System.Net.Sockets;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Threading;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Interop;

    using CommonResources = BrireTo.SelmeVex.LDCommon.Properties.Resources;

    #endregion

    /// <summary>
    /// Interaction logic for OpenNewMeterDialog.xaml
    /// </summary>
    public partial class OpenNewMeterDialog : Window
    {
        #region Properties

        /// <summary>
        /// Windows message number sent when devices are attached or removed; WndProc compares each
        /// incoming message with it to start a USB rescan.
        /// </summary>
        private const int WM_DEVICECHANGE = 0x0219;
        /// <summary>
        /// Host name written into ConnectionProps.IpAddress for USB meters, which are reached
        /// through a port from App.GetNextAvailablePort on this machine rather than through an
        /// address of their own.
        /// </summary>
        public static string Loopback   = "localhost";

        #endregion //Properties

        #region Constructors

        /// <summary>
        /// Sets up a new connection type selection window
        /// </summary>
        public OpenNewMeterDialog()
        {
            InitializeComponent();
            // Owner must be set before Init, because Init reaches CenterWindow (and, for TCP/IP,
            // ShowTcp) through ConfigureConnectionDialog, and both read Owner's size and position.
            Owner = Application.Current.MainWindow;

            // tcpMode false keeps the connection route read from the registry; only the
            // ConnectionTypes constructor can force the TCP/IP table.
            Init(false);

            // Upgrade mode stays off for this constructor; Init has already built the panels with
            // that setting.
            this.viewModel.UpgradeMeter = false;
        }

        /// <summary>
        /// Sets up a new connection type selection window
        /// </summary>
        public OpenNewMeterDialog(bool upgradeMeter)
        {
            InitializeComponent();
            Owner = Application.Current.MainWindow;

            // Must be assigned before Init, which copies it into the view model before
            // ConfigureConnectionDialog decides whether analog and serial views are allowed and
            // whether controls are disabled.
            _upgradeMeter = upgradeMeter;

            Init(false);

            // Set again after Init so the view model ends in the requested mode even though Init
            // replaced the view model object.
            this.viewModel.UpgradeMeter = upgradeMeter;
        }

        /// <summary>
        /// Sets up a new connection type selection window
        /// </summary>
        public OpenNewMeterDialog(ConnectionTypes type)
        {
            InitializeComponent();
            Owner = Application.Current.MainWindow;

            // Only TCPIP turns tcpMode on; any other ConnectionTypes value opens on the route
            // stored in the registry.
            var tcpMode = (type == ConnectionTypes.TCPIP);
            Init(tcpMode);

            this.viewModel.UpgradeMeter = false;
        }

        #endregion //Constructors

        #region Initialization Methods

        /// <summary>
        /// Builds a new view model and DataContext on each call, so any bindings to an earlier view
        /// model are dropped. It then restores the model and per-model routes from the registry,
        /// starts the USB scan and shows the first panel.
        /// </summary>
        public void Init(bool tcpMode = false)
        {
            this.viewModel = new OpenNewMeterDlgViewModel();
            // The view model must exist before the per-model routes below are stored on it and
            // before ConfigureConnectionDialog reads UpgradeMeter from it.
            this.DataContext = this.viewModel;

            // The stored text goes through Enum.Parse, which throws ArgumentException if it names
            // no MeterType member. M831's name is passed as the default for a missing value.
            meterType = (MeterType)Enum.Parse(typeof(MeterType), RegistryAccess.Get<string>("", "LastMeterType", MeterType.M831.ToString()));
            this.connectionType = (ConnectionTypes)Enum.Parse(typeof(ConnectionTypes), RegistryAccess.Get<string>("", "LastConnectionType", ConnectionTypes.USB.ToString()));
            
            // Each of the two models that can use more than one route keeps its own last route, so
            // switching between the 831 and HVM200 radio buttons restores each model's own choice.
            this.viewModel.last831ConnType        = (ConnectionTypes)Enum.Parse(typeof(ConnectionTypes), RegistryAccess.Get<string>("", "Last831ConnectionType", ConnectionTypes.USB.ToString()));
            this.viewModel.lastHvm200ConnType     = (ConnectionTypes)Enum.Parse(typeof(ConnectionTypes), RegistryAccess.Get<string>("", "LastHvm200ConnectionType", ConnectionTypes.USB.ToString()));

            // Picks the opening route from the model. 831 and HVM200 use their own saved route,
            // HVM100 is forced to serial, and every other model falls back to USB. For example, a
            // saved model of LxT opens on USB whatever LastConnectionType holds.
            switch (meterType)
            {
                case MeterType.M831:
                    this.connectionType = viewModel.last831ConnType; break;

                case MeterType.HVM200:
                    this.connectionType = viewModel.lastHvm200ConnType; break;

                case MeterType.HVM100:
                    this.connectionType = ConnectionTypes.Serial; break;

                default:
                    this.connectionType = ConnectionTypes.USB; break;
            }

            // The TCP/IP constructor opens on the TCP/IP table, for the models reached that way.
            if (tcpMode && (meterType == MeterType.M831 || meterType == MeterType.HVM200))
            {
                this.connectionType = ConnectionTypes.TCPIP;
            }
            
            // The parameterless and ConnectionTypes constructors leave _upgradeMeter false, so
            // upgrade mode here comes only from the bool constructor. ConfigureConnectionDialog
            // reads it to refuse analog and serial.
            this.viewModel.UpgradeMeter = this._upgradeMeter;

            // Starts the query for attached USB meters. Its callbacks run EnumerateUsbDevices and
            // then MeterCatalog.BackupCatalog when the reply arrives. The panel built just below
            // can therefore at first list only meters already marked UsbVisible.
            // EnumerateUsbDevices redraws the USB table afterwards if USB is still selected.
            GetListOfUsbDevices(EnumerateUsbDevices, MeterCatalog.BackupCatalog);
            // Stores the model and route in the fields and builds the matching panel. In upgrade
            // mode an analog or serial route may become USB.
            ConfigureConnectionDialog(this.meterType, this.connectionType);

            // Set before IfUpgradeDisableControls so that upgrade mode can replace this title with
            // its own.
            this.Title = CommonResources.GIDS_CONNECT_TO_METER;

            this.IfUpgradeDisableControls();
        }

        /// <summary>
        /// Creates a list of Usb Devices that are currently connected to the computer
        /// </summary>
        private void EnumerateUsbDevices(IList<UsbDevice> usbDevices)
        {
            // Runs after the meter list has been processed into catalog entries. The ID list is
            // read once and used by both passes. The first pass clears stale USB visibility. The
            // second pass marks each reported device visible or inserts it.
            var meterIDs = MeterCatalog.GetMeterIDsList();

            /* Step 1: Remove any currently USB visible state from ALL of the meters*/
            foreach (var id in meterIDs)
            {
                var meter = MeterCatalog.GetMeterCopyById(id);
                // IDs for which no meter comes back are skipped.
                if (meter != null)
                {
                    // Only UsbVisible is reset to Unknown. UsbConnected, TCP and upgrading states
                    // keep their value, so an open tab's catalog state survives a replug event.
                    if (meter.ConnectionState == MeterUniqueId.ConnectionStates.UsbVisible)
                    {
                        if (MeterCatalog.SetProperty<MeterUniqueId.ConnectionStates>(meter.ID, "ConnectionState", MeterUniqueId.ConnectionStates.Unknown))
                        {
                            // NOTE: Logs to Connections_###.log file*** EchoConsole = false***
                            LogFile.WriteConnectionsLog($"EnumerateUsbDevices(): setting meter to connection state 'Unknown' -- {meter.MeterName}, {meter.SerialNumber}", false);
                        }
                        else
                        {
                            LogFile.WriteConnectionsLog($"Failed to SetProperty in EnumerateUsbDevices(): {MeterUniqueId.ConnectionStates.UsbVisible}", false);
                        }
                    }
                }
            }

            /* Step 2: Find the Newly Connected USB Devices and update their states*/
            foreach (var device in usbDevices)
            {
                // Tells the step after the catalog loop whether the device needs a new catalog
                // entry.
                bool foundDevice = false;
                // Gives an unnamed device "<type>-<serial>" with the M831 prefix shortened. For
                // example, type M831 with serial 1234 becomes "M831-1234" and then "831-1234".
                // ProcessUsbMeterList has already folded 831C into M831, so both show as 831.
                if (string.IsNullOrEmpty(device.MeterName))
                {
                    device.MeterName = $"{device.MeterType}-{device.SerialNumber}";
                    device.MeterName = device.MeterName.Replace("M831", "831");
                }
                foreach (var id in meterIDs)
                {
                    // A catalog entry matches only when serial number and model both agree, so the
                    // same serial on two different models counts as two meters.
                    var meter = MeterCatalog.GetMeterCopyById(id);
                    /* First make sure we don't already have the new device in our catalog*/
                    if (meter.SerialNumber == device.SerialNumber && meter.Model == device.Model)
                    {
                        foundDevice = true;
                        // Blue 'Not Connected' icon
                        if (!MeterCatalog.IsAlreadyConnected(meter) && !MeterCatalog.IsUpgrading(meter))
                        {
                            if (MeterCatalog.SetProperty<MeterUniqueId.ConnectionStates>(meter.ID, "ConnectionState", MeterUniqueId.ConnectionStates.UsbVisible))
                            {
                                // NOTE: Logs to Connections_###.log file*** EchoConsole = false***
                                LogFile.WriteConnectionsLog("EnumerateUsbDevices(): setting meter to connection state 'USB Visible' -- " + meter.MeterName + ", " + meter.SerialNumber, false);
                            }
                            else
                            {
                                LogFile.WriteConnectionsLog($"Failed to SetProperty in EnumerateUsbDevices(): Meter -- {meter.MeterName}, Property -- {MeterUniqueId.ConnectionStates.UsbVisible}", false);
                            }

                            // Keeps the local meter object in step with the state just written to
                            // the catalog.
                            meter.ConnectionState = MeterUniqueId.ConnectionStates.UsbVisible;
                            
                            // NOTE: Logs to Connections_###.log file*** EchoConsole = false***
                            LogFile.WriteConnectionsLog("EnumerateUsbDevices(): setting meter to connection state 'UsbVisible' -- " + device.MeterName + ", " + device.SerialNumber, false);
                        }
                        // Not all Tabs in use or device is already connected on another com port
                        else
                        {
                            // The catalog says connected or upgrading, so each open USB or TCP/IP
                            // tab is compared by serial number and model. If no tab matches, the
                            // catalog state is treated as stale and the meter is marked UsbVisible
                            // again.
                            bool meterFound = false;
                            foreach (var openMeter in MainWindow.mainWindowViewModel.MeterCollection)
                            {
                                if (openMeter.ConnectionType == ConnectionTypes.USB || openMeter.ConnectionType == ConnectionTypes.TCPIP)
                                {
                                    // 831C and 831 are folded to one model on both sides. For
                                    // example, a catalog M831C and a tab M831 with the same serial
                                    // count as the same meter.
                                    var catalogType = meter.Model == MeterType.M831C ? MeterType.M831 : meter.Model;
                                    // Every MeterCollection item is cast to MeterViewModel. An
                                    // item of any other type would throw InvalidCastException
                                    // here.
                                    var tabType = ((MeterViewModel)openMeter).meterModel.MeterType == MeterType.M831C ? MeterType.M831 : ((MeterViewModel)openMeter).meterModel.MeterType;

                                    if (((MeterViewModel)openMeter).SerialNumber == meter.SerialNumber && catalogType == tabType)
                                    {
                                        meterFound = true;
                                    }
                                }
                            }

                            // Blue 'Not Connected' icon if not found in main window collection
                            if (!meterFound)
                            {
                                if (MeterCatalog.SetProperty<MeterUniqueId.ConnectionStates>(meter.ID, "ConnectionState", MeterUniqueId.ConnectionStates.UsbVisible))
                                {
                                    // NOTE: Logs to Connections_###.log file*** EchoConsole = false***
                                    LogFile.WriteConnectionsLog("EnumerateUsbDevices(): setting meter to connection state 'USB Visible' -- " + meter.MeterName + ", " + meter.SerialNumber, false);
                                }
                                else
                                {
                                    LogFile.WriteConnectionsLog($"Failed to SetProperty in EnumerateUsbDevices(): Meter -- {meter.MeterName}, Property -- {MeterUniqueId.ConnectionStates.UsbVisible}", false);
                                }

                                meter.ConnectionState = MeterUniqueId.ConnectionStates.UsbVisible;
                                
                                // NOTE: Logs to Connections_###.log file*** EchoConsole = false***
                                LogFile.WriteConnectionsLog($"EnumerateUsbDevices() - CheckTabs: setting meter to connection state 'UsbVisible' -- {device.MeterName}, {device.SerialNumber}", false);
                            }
                        }

                        // Catalog name and password take priority. The device's values only fill
                        // blanks, and the result is written back to the catalog by ID.
                        meter.MeterName = string.IsNullOrEmpty(meter.MeterName) ? device.MeterName : meter.MeterName;
                        MeterCatalog.SetProperty<string>(meter.ID, "MeterName", meter.MeterName);

                        meter.Password = string.IsNullOrEmpty(meter.Password) ? device.Password : meter.Password;
                        MeterCatalog.SetProperty<string>(meter.ID, "Password", meter.Password);

                        // Stops at the first catalog match, so a device updates at most one entry.
                        break;
                    }
                }
                if (!foundDevice)
                {
                    if (string.IsNullOrEmpty(device.MeterName))
                    {
                        device.MeterName = $"{device.MeterType}".Replace("M831", "831") + $" - {device.SerialNumber}";
                    }
                    // A device with no catalog match gets a new entry marked USB-available and
                    // UsbVisible, so the USB table lists it straight away.
                    MeterCatalog.Insert(new MeterUniqueId(device.MeterName, device.MeterType, device.SerialNumber, "", 0, "", MeterUniqueId.AvailConnTypes.USB, MeterUniqueId.ConnectionStates.UsbVisible,false));
                    LogFile.WriteConnectionsLog($"EnumerateUsbDevices(): Adding new meter to catalog -- {device.MeterName}, {device.SerialNumber}", false);
                }
            }

            // Redraws the table only while the USB view is active, so another route's panel is
            // left as the user set it.
            if (this.UsbCheckbox.IsChecked == true)
            {
                this.ShowUsb();
            }

            // Ends the busy state and clears waiting, which starts true, so device-change messages
            // are ignored until the first scan finishes. If both the server query and the fallback
            // fail, this method never runs and waiting stays true.
            LDBusyIndicator.SetIsBusy(this.ConnectionPanel, false);
            this.waiting = false;
        }

        // Initializes the WNDPROC hook.
        private void InitializeWndProc()
        {
            // Get the window (HWND) handle
            var windowHandle = new WindowInteropHelper(this).Handle;

            // FromHwnd returns null when no HwndSource wraps the handle, and the hook is then
            // skipped. OnLoaded calls this after the window has a handle.
            var source = HwndSource.FromHwnd(windowHandle);

            // Every message sent to this window passes through WndProc from here on, until
            // OnClosed removes the hook.
            source?.AddHook(WndProc);
        }

        // Windows' window procedure (used to catch messages from the operating system)
        private IntPtr WndProc(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // Only one rescan runs at a time. Device changes that arrive while waiting is set are
            // dropped, not queued. Passing null for afterListReady keeps the catalog backup to the
            // first scan started by Init.
            if ((msg == WM_DEVICECHANGE) && (!this.waiting))
            {
                this.waiting = true;
                // Runs the same query and EnumerateUsbDevices path as Init, which clears waiting
                // again once the list has been applied.
                GetListOfUsbDevices(EnumerateUsbDevices, null);
            }
           
            // Returns zero without setting handled, so WPF and any other hooks still process the
            // message.
            return IntPtr.Zero;
        }

        // Method called when the window is closed
        protected override void OnClosed(EventArgs e)
        {
            // Removes the hook with the same delegate that was added. Any error during removal is
            // swallowed so that base.OnClosed always runs. ConnectMeter closes this window before
            // the meter connects, so device changes stop starting rescans from that point.
            try
            {
                // Get the window (HWND) handle
                var windowHandle = new WindowInteropHelper(this).Handle;
                if (IntPtr.Zero != windowHandle)
                {
                    var source = HwndSource.FromHwnd(windowHandle);
                    
                    source?.RemoveHook(WndProc);
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                // Call the base OnClosed method to finish shutting down the window
                base.OnClosed(e);
            }
        }

        #endregion //Initialization Methods

        #region Private Methods

        /// <summary>
        /// Method to handle the 'Loaded' event called on startup.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // TCP/IP is checked first, then the box for the stored route. USB covers USB and any
            // other value.
            TcpipCheckbox.IsChecked = true;
            if (this.connectionType == ConnectionTypes.TCPIP)
            {
                TcpipCheckbox.IsChecked = true;
            }
            else if (this.connectionType == ConnectionTypes.Analog)
            {
                AnalogCheckbox.IsChecked = true;
            }
            else if (this.connectionType == ConnectionTypes.Serial)
            {
                SerialCheckbox.IsChecked = true;
            }
            else
            {
                this.UsbCheckbox.IsChecked = true;
            }

            // Installed on Loaded because WindowInteropHelper.Handle is zero until the window's
            // HWND has been created.
            this.InitializeWndProc(); // Set up the WNDPROC to catch messages from the operating system.
        }

        // Handles the ConnectButton click event
        private void ConnectButton_Click(object sender, RoutedEventArgs e)
        {
            // Both the Connect button and the IntEt upgrade button end in the same helper.
            this.ConnectButtonHelper();
        }

        // Handles the IntEtUpgrade click event
        private void IntEtUpgrade_Click(object sender, RoutedEventArgs e)
        {
            // Set before connecting so that UpgradeMeter and Upgrade831A pass the flag on to the
            // new meter's view model. It stays set on this dialog's view model afterwards.
            this.viewModel.UpgradingIntEt = true;
            this.ConnectButtonHelper();
        }

        // Actual implementaion for both event handlers
        private void ConnectButtonHelper()
        {
            // The wait cursor is turned back to an arrow only in the no-meter branches of
            // ConnectMeter. In the other branches the window closes.
            this.Cursor = Cursors.Wait;

            ConnectCancelDlg dlg = null;
            ConnectionParameters connParams = null;
            // Stays 0 for analog and serial, which have no catalog entry.
            int catalogId = 0;

            // The choices are saved before connecting, so the next dialog reopens on them even if
            // this connection fails.
            RegistryAccess.Set("", "LastConnectionType", this.connectionType.ToString());
            RegistryAccess.Set("", "Last831ConnectionType", this.viewModel.last831ConnType.ToString());
            RegistryAccess.Set("", "LastHvm200ConnectionType", this.viewModel.lastHvm200ConnType.ToString());
            RegistryAccess.Set("", "LastMeterType", this.meterType.ToString());

            // Owned by the main window rather than this dialog, because this dialog closes at the
            // start of ConnectMeter while the cancel dialog stays up.
            dlg = new ConnectCancelDlg(false);
            dlg.Owner = Application.Current.MainWindow;

            // A non-null table panel means the USB or TCP/IP view, because RemoveAllPanels leaves
            // only one panel set. The selected row must exist, or SelectedItems[0] throws. Connect
            // is enabled only after a row is added, and the Show methods select the first row.
            if (this.CommonConnPanel != null)
            {
                //Get the connection info from the tabled connections
                connParams = (ConnectionParameters)this.CommonConnPanel.dlgConnectionTable.SelectedItems[0];
                var index = this.CommonConnPanel.ConnectionParamsList.IndexOf(connParams);
                catalogId = connParams.CatalogId;

                // A name edited in the table is written to the catalog before connecting, so
                // ConnectMeter and the new tab use the edited name.
                var tableMeterName = connParams.MeterName;
                var currentCatalogMeterName = MeterCatalog.GetProperty<string>(catalogId, "MeterName");
                if (currentCatalogMeterName != tableMeterName)
                {
                    MeterCatalog.SetProperty<string>(catalogId, "MeterName", tableMeterName);
                }

                // The checked box picks the route, and each SetUp* method reads the selected row
                // again.
                if (this.UsbCheckbox.IsChecked == true)
                {
                    this.SetUpUsbMeter(dlg, catalogId);
                }
                else if (this.TcpipCheckbox.IsChecked == true)
                {
                    this.SetUpTcpIpMeter(dlg, catalogId);
                }
            }
            else
            {
                // Analog and serial read their settings from their own panels instead of a table
                // row.
                if (this.AnalogCheckbox.IsChecked == true)
                {
                    this.SetUpAnalogMeter(dlg);
                }
                else if (this.SerialCheckbox.IsChecked == true)
                {
                    this.SetUpSerialMeter(dlg);
                }
            }

            // If a SetUp* path has already closed the cancel dialog, Show on a closed Window
            // throws InvalidOperationException. The catch keeps that from stopping the connect
            // flow.
            try
            {
                dlg.Show();
            }
            catch
            {
                //Do not show cancel dialog dramatically
            }
            MessagePump.SleepWithPump(100);
        }

        /// <summary>
        /// Copies the selected row into ConnectionProps and points it at the loopback host on a
        /// fresh port. It makes sure the catalog entry is at least UsbVisible, then hands over to
        /// ConnectMeter.
        /// </summary>
        private void SetUpUsbMeter(ConnectCancelDlg cancelDlg, int meterId)
        {
            string serialNumber = string.Empty;
            int portNum     = 0; // Port value for the LD Daemon

            this.connectionType = ConnectionTypes.USB;

            //Get the connection info from the tabled connections
            if (this.CommonConnPanel != null)
            {
                var connParams = (ConnectionParameters)this.CommonConnPanel.dlgConnectionTable.SelectedItems[0];
                var index = this.CommonConnPanel.ConnectionParamsList.IndexOf(connParams);
                // ConnectionProps is also read later by SetMeterToolTipText, whose USB branch
                // takes its serial number from here.
                this.ConnectionProps.MeterName    = this.CommonConnPanel.ConnectionParamsList[index].MeterName;
                this.ConnectionProps.SerialNumber = this.CommonConnPanel.ConnectionParamsList[index].SerialNumber;
                this.ConnectionProps.Password     = this.CommonConnPanel.ConnectionParamsList[index].Password;
                cancelDlg.meterInfoString.Content = $"{this.ConnectionProps.MeterName} : {this.ConnectionProps.SerialNumber}";

                // Each call hands out a new port number from App.
                portNum              = App.GetNextAvailablePort();
                serialNumber             = this.ConnectionProps.SerialNumber;
                this.ConnectionProps.IpAddress = Loopback;
                this.ConnectionProps.Port      = portNum;

                // Normalizes the display name. An empty name becomes, for example, "831-1234" for
                // model M831 with serial 1234. Otherwise every "M831" inside the name is
                // shortened, so "Lab M831" becomes "Lab 831".
                if (string.IsNullOrEmpty(this.ConnectionProps.MeterName))
                {
                    this.ConnectionProps.MeterName = $"{meterType.ToString().Replace("M831", "831")}-{serialNumber}";
                }
                else
                {
                    this.ConnectionProps.MeterName = this.ConnectionProps.MeterName.Replace("M831", "831");
                }

                // Blue 'Not Connected' icon
                var connectionState = MeterCatalog.GetProperty<MeterUniqueId.ConnectionStates>(meterId, "ConnectionState");

                // UsbConnected and UsbVisible are left alone. Any other state, such as Unknown
                // after an unplug or a TCP state, is set to UsbVisible and logged.
                if ((connectionState != MeterUniqueId.ConnectionStates.UsbConnected) && (connectionState != MeterUniqueId.ConnectionStates.UsbVisible))
                {
                    MeterCatalog.SetProperty(meterId, "ConnectionState", MeterUniqueId.ConnectionStates.UsbVisible);
                    LogFile.WriteConnectionsLog($"SetUpUsbMeter(): setting meter to connection state 'UsbVisible' -- {this.ConnectionProps.MeterName}, {serialNumber}", false);
                }

                this.ConnectMeter(cancelDlg, meterId, this.connectionType);
            }
        }

        /// <summary>
        /// Reads name, IP and port from the selected row, then takes IP, port and password from the
        /// catalog entry. It resolves a host name to its first IPv4 address, marks the entry
        /// TcpVisible and hands over to ConnectMeter.
        /// </summary>
        private void SetUpTcpIpMeter(ConnectCancelDlg cancelDlg, int meterId)
        {
            string meterName  = string.Empty;

            this.connectionType = ConnectionTypes.TCPIP ;

            if (this.CommonConnPanel != null)
            {
                this.CommonConnPanel.EnConnectBtnIfSelRowValid();
                //Get the connection info from the tabled connections
                var connParams = (ConnectionParameters)this.CommonConnPanel.dlgConnectionTable.SelectedItems[0];
                var index = this.CommonConnPanel.ConnectionParamsList.IndexOf(connParams);
                this.ConnectionProps.MeterName = this.CommonConnPanel.ConnectionParamsList[index].MeterName;
                this.ConnectionProps.IpAddress = this.CommonConnPanel.ConnectionParamsList[index].IpAddress;

                try
                {
                    // Convert.ToInt32 throws FormatException or OverflowException for bad port
                    // text. The user is then told and 2001 is used. The catalog port read below
                    // takes the place of this value.
                    this.ConnectionProps.Port = Convert.ToInt32(this.CommonConnPanel.ConnectionParamsList[index].Port);
                }
                catch (Exception)
                {
                    MsgBox.Show($"Invalid value entered for Port: {this.CommonConnPanel.ConnectionParamsList[index].Port}", "", MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None, WindowStyle.None, MsgBox.DontShowList.ShowAlways);
                    this.ConnectionProps.Port = 2001;
                }
                
                this.ConnectionProps.Password = MeterCatalog.GetProperty<string>(meterId, "Password");

                // Catalog values are what the cancel dialog shows and what ConnectMeter dials. A
                // null catalog IP would throw at the Trim below.
                var ipAddress = MeterCatalog.GetProperty<string>(meterId, "IpAddress");
                var port      = MeterCatalog.GetProperty<int>(meterId, "Port");
                cancelDlg.meterInfoString.Content = $"{ipAddress} : {port}";

                this.ConnectionProps.IpAddress = ipAddress.Trim();
                this.ConnectionProps.Port      = port;

                IPAddress ip;
                // TryParse sets ip to null when the text is not a literal address. The DNS lookup
                // then keeps the first InterNetwork (IPv4) address. If none is found, ip stays
                // null, ToString throws, the error is logged, and the host name is kept as typed.
                if (!IPAddress.TryParse(this.ConnectionProps.IpAddress, out ip))
                {
                    try
                    {
                        foreach (var address in Dns.GetHostAddresses(this.ConnectionProps.IpAddress))
                        {
                            if (address.AddressFamily == AddressFamily.InterNetwork)
                            {
                                ip = address;
                                break;
                            }
                        }

                        this.ConnectionProps.IpAddress = ip.ToString();
                    }
                    catch (Exception ex)
                    {
                        LogFile.WriteLog("Unable to Resolve Host: " + ex.Message);
                    }
                }

                // "<ip>:<port>" becomes the display name when the row has no name. The password is
                // appended only after that choice, so it never shows up in the name.
                string command0 = $"{this.ConnectionProps.IpAddress}:{this.ConnectionProps.Port}";

                if (string.IsNullOrEmpty(this.ConnectionProps.MeterName))
                {
                    meterName = command0;
                }
                else
                {
                    meterName = this.ConnectionProps.MeterName;
                }
                if (!string.IsNullOrEmpty(this.ConnectionProps.Password))
                {
                    command0 += $":{this.ConnectionProps.Password}";
                }
                var device = new TcpDevice(this.ConnectionProps.SerialNumber, this.ConnectionProps.Password, this.ConnectionProps.IpAddress, this.ConnectionProps.Port)
                {
                    MeterName = meterName
                };

                // Blue 'Not Connected' icon
                MeterCatalog.SetProperty(meterId, "ConnectionState", MeterUniqueId.ConnectionStates.TcpVisible);

                // ConnectMeter uses the catalog IP and port for TCP/IP, not the resolved value
                // kept in ConnectionProps.
                this.ConnectMeter(cancelDlg, meterId, this.connectionType);
            }
        }

        /// <summary>
        /// Builds the daemon command line for a serial meter from the view model's device type, a
        /// fresh port and serialConnectionString, then calls the daemon-based ConnectMeter. The COM
        /// port and baud rate are saved afterwards.
        /// </summary>
        private void SetUpSerialMeter(ConnectCancelDlg cancelDlg)
        {
            string tmpCmd               = string.Empty;
            string command              = string.Empty;
            ushort udpPort              = 0; // Port value for the LD Daemon

            cancelDlg.meterInfoString.Content = $"{this.SerialPanel.dlgComPort.SelectedValue} : {this.SerialPanel.dlgBaudRate.SelectedValue} bps";
            this.connectionType = ConnectionTypes.Serial;

            if (this.SerialPanel != null)
            {
                //Get connection info from panel
                udpPort = (ushort)App.GetNextAvailablePort();
                // For example, device type 3 with port 5001 gives "-d 3 -p 5001 -r Resources -c
                // <connection string> -ignorePassword".
                command = $"-d {(int)this.viewModel.DeviceType} -p {udpPort} -r Resources -c {this.serialConnectionString} -ignorePassword";

                ConnectMeter(cancelDlg, null, command, udpPort, tmpCmd);
            }

            // Saved after the connect call, so the next serial panel can start from the same port
            // and rate.
            RegistryAccess.Set("", "LastSerialComPort", this.SerialPanel.dlgComPort.SelectedValue);
            RegistryAccess.Set("", "LastSerialBaudRate", this.SerialPanel.dlgBaudRate.SelectedValue);
        }

        /// <summary>
        /// Connects only when a modem port is selected. Otherwise the cancel dialog just reports
        /// "No Port Found" and no meter is created. Unlike the serial command line, this one
        /// carries no -d device type.
        /// </summary>
        private void SetUpAnalogMeter(ConnectCancelDlg cancelDlg)
        {
            string command             = string.Empty;
            string tmpCmd            = string.Empty;
            ushort udpPort           = 0; // Port value for the LD Daemon
           
            // Set before anything else, so SetMeterToolTipText uses its analog branch.
            this.connectionType = ConnectionTypes.Analog;

            if (this.analogConnViewModel.SelectedModemPort != null)
            {
                cancelDlg.meterInfoString.Content = $"{this.analogConnViewModel.SelectedModemPort.Name} : {this.analogConnViewModel.SelectedBaudRate} bps : {this.analogConnViewModel.SelectedSitePhone}";

                if (this.AnalogPanel != null)
                {
                    //Get connection info from panel
                    udpPort = (ushort)App.GetNextAvailablePort();
                    // The analog view model builds the connection string from the modem settings
                    // the user chose.
                    command = $"-p {udpPort} -r Resources -c {this.analogConnViewModel.AnalogConnectionString} -ignorePassword";

                    // The phone number is both the value name and the value under ModemPhoneNums.
                    // Each number dialed adds one entry, and dialing the same number again
                    // rewrites that entry.
                    RegistryAccess.Set("ModemPhoneNums", this.analogConnViewModel.SelectedSitePhone.ToString(), this.analogConnViewModel.SelectedSitePhone);
                    RegistryAccess.Set("", "LastSitePhone", this.analogConnViewModel.SelectedSitePhone);
                    RegistryAccess.Set("", "LastModemPort", this.analogConnViewModel.SelectedModemPort);
                    RegistryAccess.Set("", "LastModemBaudRate", this.analogConnViewModel.SelectedBaudRate);
                    RegistryAccess.Set("", "LastNumPassword", this.analogConnViewModel.NumPassword);
                    // Stored as the text "true" or "false", not as a bool.
                    RegistryAccess.Set("", "LastTapiModem", this.analogConnViewModel.UseTAPI ? "true" : "false");

                    ConnectMeter(cancelDlg, null, command, udpPort, tmpCmd);
                }
            }
            else
            {
                cancelDlg.meterInfoString.Content = $"No Port Found : {this.analogConnViewModel.SelectedBaudRate} bps : {this.analogConnViewModel.SelectedSitePhone}";
            }
        }

        /// <summary>
        /// Serves the USB and TCP/IP routes. It closes this window, then, for a catalog meter that
        /// is neither connected nor upgrading, builds a connection string and creates a
        /// MeterViewModel. All later work happens in the callback that MeterViewModel receives with
        /// proceed. The catalog is saved whatever the outcome.
        /// </summary>
        private void ConnectMeter(ConnectCancelDlg cancelDlg, int meterId, ConnectionTypes connectionType)
        {
            var connectionString = string.Empty;

            try
            {
                // Closing first runs OnClosed, which removes the device-change hook. The callback
                // below still uses this instance's fields and view model after the window is gone.
                this.Close();

                // Catalog IDs for table rows are positive. An ID of 0 shows the no-meter message
                // instead.
                if (meterId > 0)
                {
                    var meter = MeterCatalog.GetMeterCopyById(meterId);
                    // A meter already connected or upgrading is skipped here, and no
                    // MeterViewModel is created.
                    if (!MeterCatalog.IsAlreadyConnected(meter) && !MeterCatalog.IsUpgrading(meter))
                    {
                        if (connectionType == ConnectionTypes.TCPIP)
                        {
                            // The TCP/IP connection string is "<ip>:<port>" from the catalog.
                            // AvailConnections is set to TCPIP alone, while ShowTcp and
                            // ProcessUsbMeterList OR a flag into the existing value.
                            connectionString = $"{meter.IpAddress}:{meter.Port}";
                            MeterCatalog.SetProperty<MeterUniqueId.AvailConnTypes>(meterId, "AvailConnections", MeterUniqueId.AvailConnTypes.TCPIP);
                        }
                        else if (connectionType == ConnectionTypes.USB)
                        {
                            // The USB route starts a daemon on a fresh port. For example, serial
                            // 1234 and model M831 give "-c USB;S1234M831;300", and model M831C
                            // gives "USB;S1234M831C;300" because only the "M831" part is replaced.
                            connectionString = $"-d {(int)this.viewModel.DeviceType} -p {App.GetNextAvailablePort()} -r Resources -c USB;S{meter.SerialNumber}M{meter.Model.ToString().Replace("M831", "831")};300 -ignorePassword";
                            MeterCatalog.SetProperty<MeterUniqueId.AvailConnTypes>(meterId, "AvailConnections", MeterUniqueId.AvailConnTypes.USB);
                        }
                        
                        MeterViewModel newMeter = null;
                        // Only TCP/IP and USB fill the string, so any other route creates nothing.
                        if (connectionString != string.Empty)
                        {
                            var creationTimeFlags = CreationTimeFlags.None;
                            if (this.viewModel.UpgradeMeter)
                            {
                                creationTimeFlags = CreationTimeFlags.Upgrading;
                            }

                            // We already have a licensed HVM100 connected and Device Manager can upgrade it.
                            if (MeterType.HVM100 == this.meterType && this.viewModel.UpgradeMeter)
                            {
                                CommandLineApp.LaunchHvmProgrammer(() => cancelDlg.Close());
                                return;
                            }
                                                        
                            // The lambda reads newMeter, which holds the new object only once this
                            // constructor has returned. Password, catalog ID and creation flags
                            // are passed after the callback.
                            newMeter = new MeterViewModel(meter.MeterName, connectionType, connectionString, meter.UsbId, this.meterType.ToString(),
                            proceed =>
                            {
                                if (proceed) // Existing HVM does not prompt for upgrade
                                {                                    
                                    // Records the serial number the meter reported against its
                                    // catalog ID.
                                    MeterCatalog.UpdateSerNumAndLastConnected(meterId, newMeter.SerialNumber);

                                    // Checked again inside the callback, because another tab may
                                    // have connected to or started upgrading the meter since the
                                    // check above.
                                    bool alreadyConnToAnyPort = MeterCatalog.IsAlreadyConnected(meter) || MeterCatalog.IsUpgrading(meter);

                                    // A meter that reports it needs an upgrade, or a dialog opened
                                    // in upgrade mode, goes down the upgrade path. That path is
                                    // refused with a message when the meter is already held
                                    // elsewhere. The return skips the try/finally below, so the
                                    // cancel dialog is closed here or by the upgrade dialogs.
                                    if (newMeter.UpgradeRequired || this.viewModel.UpgradeMeter) 
                                    {
                                        if (!alreadyConnToAnyPort)
                                        {
                                            this.UpgradeMeter(newMeter, connectionString, meter, proceed);
                                        }
                                        else
                                        {
                                            MsgBox.Show(CommonResources.GIDS_meterConnectedCantUpgrade, CommonResources.GIDS_INFO, MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.None, WindowStyle.None, MsgBox.DontShowList.ShowAlways);
                                         cancelDlg.Close();
                                        }
                                        return;
                                    }

                                    try 
                                    {
                                        // The HVM license is checked only while the static result
                                        // is still None, and the result is cached. If it stays
                                        // None, the meter is marked closing and the finally block
                                        // disposes it.
                                        if (newMeter.meterModel.IsHVM() && MainWindowViewModel.HvmLicenseValid == LicenseType.None)
                                        {
                                            MainWindowViewModel.HvmLicenseValid = App.LicenseMgr.CheckHvmLicense();
                                            if (MainWindowViewModel.HvmLicenseValid == LicenseType.None)
                                            {
                                                newMeter.IsClosing = true;
                                            }
                                        }
                                        if (!newMeter.IsClosing)
                                        {
                                            if (!alreadyConnToAnyPort)
                                            {
                                                // Tooltip, tab, meter listing and MetersConnected
                                                // are set only for a meter that is not closing and
                                                // not held elsewhere.
                                                this.SetMeterToolTipText(newMeter, meterId, meter.Port, meter.IpAddress);

                                                MainWindow.AddToMeterCollection(newMeter, TabType.Meter);

                                                MainWindow.MeterListing.Add(newMeter.Header);
                                                MainWindow.SetupManager.MetersConnected = true;

                                                // A pool thread hands the AudCal check back to the
                                                // UI thread with Dispatcher.Invoke, so the prompt
                                                // runs as separate dispatcher work after the tab
                                                // setup.
                                                ThreadPool.QueueUserWorkItem(_ =>
                                                {
                                                    this.Dispatcher.Invoke(() =>
                                                    {
                                                        // Applies only to an 831C in AudCal mode. The
                                                        // null-conditional keeps a null newMeter from
                                                        // throwing.
                                                        if (((newMeter?.Is831C ?? false) && newMeter.IsAudCalMode))
                                                        {
                                                            // Asks only while the AudCal option is off. A Yes
                                                            // answer saves the option and turns it on for this
                                                            // session.
                                                            if (!MainWindow.mainWindowViewModel.EnableAudCal)
                                                            {
                                                                if (MsgBox.Show(CommonResources.GIDS_EnableAudCalPrompt, "", MessageBoxButton.YesNo, MessageBoxImage.None, MessageBoxResult.None, WindowStyle.None, MsgBox.DontShowList.ShowAlways) == MessageBoxResult.Yes)
                                                                {
                                                                    RegistryAccess.Set("Options", "EnableAudCal", true);
                                                                    MainWindow.mainWindowViewModel.EnableAudCal = true;
                                                                }
                                                            }

                                                            if (MainWindow.mainWindowViewModel.EnableAudCal)
                                                            {
                                                                // Auto-sync is read with true as the default. The
                                                                // database sync runs on its own Task so the UI
                                                                // thread is not blocked.
                                                                if(RegistryAccess.Get("Options", "AutoSyncAudCalData", true))
                                                                {
                                                                    var t1 = new System.Threading.Tasks.Task(() => {
                                                                        MainWindow.mainWindowViewModel.SyncDatabases(true);
                                                                    });
                                                                    t1.Start();
                                                                }                                                                
                                                            }
                                                        }
                                                    });
                                                });

                                                // The catalog state then shows the meter connected
                                                // for its route, and only the USB change is logged.
                                                if (connectionType == ConnectionTypes.TCPIP)
                                                {
                                                    MeterCatalog.SetProperty<MeterUniqueId.ConnectionStates>(meterId, "ConnectionState", MeterUniqueId.ConnectionStates.TcpConnected);
                                                }
                                                else if (connectionType == ConnectionTypes.USB)
                                                {
                                                    MeterCatalog.SetProperty<MeterUniqueId.ConnectionStates>(meterId, "ConnectionState", MeterUniqueId.ConnectionStates.UsbConnected);
                                                    LogFile.WriteConnectionsLog($"ConnectMeter(): Setting meter to 'Connected' -- {meter.MeterName}, {meter.SerialNumber}", false);
                                                }
                                            }
                                            else
                                            {
                                                // Reached when the recheck above finds the meter
                                                // held by another tab.
                                                MsgBox.Show(CommonResources.GIDS_METER_ALREADY_CONNECTED, CommonResources.GIDS_INFO, MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.None, WindowStyle.None, MsgBox.DontShowList.ShowAlways);
                                                cancelDlg.Close();
                                            }
                                        }
                                    }
                                    catch (TimeoutException)
                                    {
                                        MsgBox.Show(CommonResources.GIDS_ERROR_3444, "", MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None, WindowStyle.None, MsgBox.DontShowList.ShowAlways);
                                    }
                                    catch (WebException wex)
                                    {
                                        // A connect failure, or a message containing that text,
                                        // shows the unable-to-connect text followed by the
                                        // exception's type name. Other web errors format their
                                        // message into the resource text with "_1" appended to the
                                        // format string.
                                        if (wex.Status == WebExceptionStatus.ConnectFailure || wex.Message.Contains("connect to the remote"))
                                        {
                                            var errorType = wex.GetType();
                                            MsgBox.Show(CommonResources.GIDS_UNABLE_TO_CONNECT + errorType.ToString(), "", MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None, WindowStyle.None, MsgBox.DontShowList.ShowAlways);
                                        }
                                        else
                                        {
                                            MsgBox.Show(string.Format(CommonResources.GIDS_ERROR_3445 + "_1", wex.Message), "", MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None, WindowStyle.None, MsgBox.DontShowList.ShowAlways);
                                        }
                                    }
                                    catch (Infralution.Licensing.WPF.AuthenticatedLicenseException)
                                    {
                                        MsgBox.Show(string.Format(CommonResources.GIDS_licenseException, newMeter.ModelNumber), string.Empty, MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None, WindowStyle.None, MsgBox.DontShowList.ShowAlways);
                                    }
                                    catch (Exception e)
                                    {
                                        // Matching "imeout" catches both "Timeout" and "timeout"
                                        // in the message.
                                        if (e.Message.Contains("imeout"))
                                        {
                                            MsgBox.Show(CommonResources.GIDS_ERROR_3444, "", MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None, WindowStyle.None, MsgBox.DontShowList.ShowAlways);
                                        }
                                        else if (e.Message.Contains("Not Licensed to Connect to HVM Device"))
                                        {
                                            MsgBox.Show(string.Format(CommonResources.GIDS_licenseException, newMeter.ModelNumber), string.Empty, MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None, WindowStyle.None, MsgBox.DontShowList.ShowAlways);
                                        }
                                        else
                                        {
                                            MsgBox.Show(string.Format(CommonResources.GIDS_ERROR_3445, e.Message), "", MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None, WindowStyle.None, MsgBox.DontShowList.ShowAlways);
                                        }
                                    }
                                    finally
                                    {
                                        // A meter marked closing is disposed. Otherwise the setup
                                        // manager is asked to select the last meter connected. The
                                        // cancel dialog closes in either case.
                                        if (newMeter != null)
                                        {
                                            if (newMeter.IsClosing)
                                            {
                                                newMeter.Dispose();
                                            }
                                            else
                                            {
                                                App.Messenger.NotifyColleagues("Setup Manager - Select the Last Meter Connected", "");
                                            }
                                        }

                                        if (cancelDlg != null)
                                        {
                                            cancelDlg.Close();
                                        }
                                    }
                                }
                                else // cancelled Upgrade Required msg or PTB Approval msg*********************************************
                                {
                                    // proceed false means a required-upgrade or approval prompt
                                    // was declined. The dialog closes and the meter shuts down.
                                    cancelDlg.Close();
                                    newMeter.CloseDown(false);
                                }
                            }, meter.Password, meterId, creationTimeFlags);
                        }
                    }
                }
                else
                {
                    MsgBox.Show(CommonResources.GIDS_NO_METER_DETECTED, "", MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None, WindowStyle.None, MsgBox.DontShowList.ShowAlways);
                    // Resets the wait cursor set in ConnectButtonHelper.
                    this.Cursor = Cursors.Arrow;
                }
            }
            catch (Exception e)
            {
                // Catches anything thrown before or during MeterViewModel construction. Errors
                // inside the callback are handled by its own catches.
                MsgBox.Show($"Something went wrong while trying to connect.\n\n{e.Message}", "", MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None, WindowStyle.None, MsgBox.DontShowList.ShowAlways);
            }
            finally
            {
                // Save the catalogue in case something went wrong and the meter couldn't connect
                MeterCatalog.SaveCatalog();
            }
        }

        /// <summary>
        /// Handler function for UpgradeMeterProperties() delegate.
        /// Initializes the upgrade process.
        /// </summary>
        private void UpgradeMeter(MeterViewModel meterViewModel, string connectionString, MeterUniqueId meter, bool proceed)
        {
            // Chooses the upgrade path from the model selected in this dialog, not from what the
            // meter reports.
            switch (this.meterType)
            {
                case MeterType.HVM200:

                    // HVM200 status polling is suspended before any upgrade dialog opens.
                    meterViewModel.SuspendStatus = true;

                    if (!meterViewModel.IsClosing)
                    {
                        // With HLD upgrade on, an HVM200 goes through the same approval-checked
                        // UpgradeDialog path as an 831C. Otherwise it uses the HTML upgrade
                        // dialog.
                        if (App.UseHLDUpgrade)
                        {
                            this.Upgrade831C(meterViewModel, meter.ID);
                        }
                        else
                        {
                            // The HVM200 upgrade page of the meter's HLD drives the upgrade.
                            App.Messenger.NotifyColleagues("Close the Cancel Connection Dialog", "");
                            var htmlUpgradeDialog = new HtmlUpgradeDialog(meterViewModel)
                            {
                                Owner          = this.Owner,
                                directPort     = MainWindow.SetupManager.Port
                            };
                            htmlUpgradeDialog.Show();
                        }
                    }

                    break;

                case MeterType.LxT:
                case MeterType.SLM:
                case MeterType.M831:
                case MeterType.M831C:
                    // For the 831 family, LxT and SLM, HLD upgrade opens UpgradeDialog directly,
                    // with no approval prompt and no catalog state change.
                    if (App.UseHLDUpgrade)
                    {
                        // Copies the IntEt choice so the upgrade dialog knows which kind of
                        // upgrade was requested.
                        meterViewModel.UpgradingIntEt = this.viewModel.UpgradingIntEt;

                        // Use HLD
                        var upgradeDialog = new UpgradeDialog(meterViewModel)
                        {
                            Owner          = this.Owner,
                            directPort     = MainWindow.SetupManager.Port
                        };
                        upgradeDialog.Show();
                    }
                    else if (this.viewModel.UpgradingIntEt)
                    {
                        // IntEt upgrades always use the 831A path, without asking the meter its
                        // model.
                        this.Upgrade831A(connectionString, meter, meterViewModel);
                    }
                    else if (proceed) // Existing 831 or 831C may prompt for upgrade
                    {
                        // Status polling is suspended before the model query below is sent.
                        meterViewModel.SuspendStatus = true;

                        JObject json;

                        // Server can crash when attempting to read SD card while meter is being rebooted/locked.
                        //
                        // New code to prevent possible HLDServer exception crash.  This issue will be fixed in an upcomming
                        // release of the HLDServer, but for now we do not want to upgrade a meter that is locked/rebooting/whatever.
                        //
                        if ((meterViewModel.meterModel.PostCommandToHLD(meterViewModel.IpAddress, meterViewModel.Port, "/sdk?func=getproperty&tagid=0x54414749&group=103&type=int",
                            "Success", out json) == true) && ((json != null) && (json["value"] != null)) && (!meterViewModel.IsClosing))
                        {
                            // The query counts only if the post returned true, the reply has a
                            // value and the meter is not closing. The number is read as four ASCII
                            // characters and compared with "831C". A failed post that still
                            // returned JSON takes the 831A path. With no JSON, no upgrade starts.
                            var modelText = this.ConvertIntToString((uint)json["value"]);
                            // "M831C" without its "M" gives "831C".
                            var model831C = MeterType.M831C.ToString().Replace("M", "");
                            if (modelText.Equals(model831C))
                            {
                                this.Upgrade831C(meterViewModel, meter.ID);
                            }
                            else
                            {
                                this.Upgrade831A(connectionString, meter, meterViewModel);
                            }
                        }
                        // There was a problem connecting
                        else if (json != null)
                        {
                            this.Upgrade831A(connectionString, meter, meterViewModel);
                        }
                    }
                    else
                    {
                        this.Upgrade831A(connectionString, meter, meterViewModel);
                    }

                    break;

                // this method should never be called when newMeter.metersModel.Type is Unknown
                default:
                    // Any other model, including HVM100 and Unknown, takes the 831A path.
                    this.Upgrade831A(connectionString, meter, meterViewModel);
                    break;
            }
        }

        /// <summary>
        /// Builds the tab tooltip from this dialog's route, not from the meter's own route field.
        /// </summary>
        private void SetMeterToolTipText(MeterViewModel newMeter, int catalogId, int connectionPort, string ipAddress)
        {
            switch (this.connectionType)
            {
                case ConnectionTypes.USB:
                    // The USB serial number comes from ConnectionProps when SetUpUsbMeter filled
                    // it, and is also copied onto the meter. Otherwise it is read from the catalog
                    // by ID.
                    if (!string.IsNullOrEmpty(this.ConnectionProps.SerialNumber))
                    {
                        newMeter.SerialNumber = this.ConnectionProps.SerialNumber;
                        newMeter.ToolTipText  = $"Meter: {this.ConnectionProps.SerialNumber} via USB";
                    }
                    else
                    {
                        var serNum           = MeterCatalog.GetProperty<string>(catalogId, "SerialNumber");
                        newMeter.ToolTipText = $"Meter: {serNum} via USB";
                    }
                    break;
                case ConnectionTypes.TCPIP:
                    // The TCP/IP tooltip uses the address and port passed in, plus the serial
                    // number the meter reported.
                    newMeter.ToolTipText = $"Connection: {ipAddress}:{connectionPort}  SN: {newMeter.SerialNumber}";
                    break;
                case ConnectionTypes.Analog:
                    // The analog tooltip needs port, baud rate and the site-phone box. Otherwise
                    // it shows the no-port text.
                    if ((this.analogConnViewModel.SelectedModemPort != null) && (this.analogConnViewModel.SelectedBaudRate != null) && (this.AnalogPanel.dlgSitePhone != null))
                    {
                        newMeter.ToolTipText = $"Meter: COM{this.analogConnViewModel.SelectedModemPort}, {this.analogConnViewModel.SelectedBaudRate} bps, {this.AnalogPanel.dlgSitePhone.Text}";
                    }
                    else
                    {
                        newMeter.ToolTipText = $"Meter: No COM Port or TAPI Modem Selected";
                    }
                    break;
                case ConnectionTypes.Serial:
                    // Reads the serial panel's current selection, which is still held after the
                    // window has closed.
                    newMeter.ToolTipText = $"Meter: {this.SerialPanel.dlgComPort.SelectedValue}, {this.SerialPanel.dlgBaudRate.SelectedValue} bps";
                    break;
            }
        }

        /// <summary>
        /// Handles the call to open the Upgrade firmware dialog.
        /// </summary>
        private void Upgrade831A(string connectionString, MeterUniqueId meter, MeterViewModel meterViewModel)
        {
            // Null-conditional access leaves serial and model null when no catalog meter is given.
            // Model M831C becomes "831C".
            meterViewModel.SerialNumber = meter?.SerialNumber;
            meterViewModel.ModelNumber  = meter?.Model.ToString().Replace("M831", "831");
            meterViewModel.UpgradingIntEt = this.viewModel.UpgradingIntEt;

            meterViewModel.UpgradeMeter(meter, "", false);
        }

        /// <summary>
        /// Open the HLD Firmware Upgrade dialog window
        /// </summary>
        /// <param name="newMeter"></param>
        /// <param name="meterId"></param>
        private void Upgrade831C(MeterViewModel newMeter, int meterId)
        {
            // The cancel dialog is closed by message before the approval prompt is shown.
            App.Messenger.NotifyColleagues("Close the Cancel Connection Dialog", "");

            // After confirmation the catalog shows the red upgrading state. Any route other than
            // TCP/IP counts as USB. The HLD upgrade dialog then opens on the main window's
            // setup-manager port. Declining shuts the meter down.
            if (this.ConfirmPtbUpgrade(newMeter))
            {
                // Red 'Upgrading' icon
                if (newMeter.ConnectionType == ConnectionTypes.TCPIP)
                {
                    MeterCatalog.SetProperty<MeterUniqueId.ConnectionStates>(meterId, "ConnectionState", MeterUniqueId.ConnectionStates.TcpUpgrading);
                }
                else
                {
                    MeterCatalog.SetProperty<MeterUniqueId.ConnectionStates>(meterId, "ConnectionState", MeterUniqueId.ConnectionStates.UsbUpgrading);
                }

                var upgradeDialog       = new UpgradeDialog(newMeter)
                {
                    Owner               = this.Owner,
                    directPort          = MainWindow.SetupManager.Port
                };
                upgradeDialog.Show();
            }
            else
            {
                newMeter.CloseDown(false);
            }
        }

        /// <summary>
        /// Returns true to go ahead. A firmware version containing "p" or "P" asks before losing
        /// the approval, and No refuses. A version of digits and dots only passes without a prompt.
        /// An empty or unread version refuses after an information message.
        /// </summary>
        private bool ConfirmPtbUpgrade(MeterViewModel meter)
        {
            bool upgradeMeter = true;

            string version = meter.GetMeterFirmwareVersion();
            if (!string.IsNullOrEmpty(version))
            {
                if (version.ToLower().Contains("p"))
                {
                    var result = MsgBox.Show(CommonResources.GIDS_fwUpdateNegatesPtbApproval, CommonResources.GIDS_WARNING, MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.None, WindowStyle.None, MsgBox.DontShowList.ShowAlways);
                    if (MessageBoxResult.No == result)
                    {
                        upgradeMeter = false;
                    }
                }
            }
            else
            {
                MsgBox.Show(CommonResources.GIDS_firmwareVersionNotRead, CommonResources.GIDS_INFO, MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.None, WindowStyle.None, MsgBox.DontShowList.ShowAlways);
                upgradeMeter = false;
            }
            return upgradeMeter;
        }

        /// <summary>
        /// BitConverter gives the bytes in machine order, low byte first on little-endian machines.
        /// Reversing them puts the high byte first, so a value whose high-to-low bytes are the
        /// ASCII codes of '8', '3', '1', 'C' returns "831C".
        /// </summary>
        private string ConvertIntToString(uint number)
        {
            var bytes = BitConverter.GetBytes(number);
            Array.Reverse(bytes);
            return Encoding.ASCII.GetString(bytes);
        }
        /// <summary>
        /// Shows the USB panel and hides all other panels
        /// </summary>
        private void ShowUsb()
        {
            // Always starts from a fresh table. RemoveAllPanels nulls CommonConnPanel, so a new
            // ConnectionTableView is built below and Connect stays disabled until a row is added.
            this.RemoveAllPanels();

            // The model comes from the device radio buttons. With none checked it becomes Unknown.
            if (this.M831Device.IsChecked == true)
            {
                this.meterType = MeterType.M831;
            }
            else if (this.LxTDevice.IsChecked == true)
            {
                this.meterType = MeterType.LxT;
            }
            else if (this.HVM200Device.IsChecked == true)
            {
                this.meterType = MeterType.HVM200;
            }
            else if (this.HVM100Device.IsChecked == true)
            {
                this.meterType = MeterType.HVM100;
            }
            else
            {
                this.meterType = MeterType.Unknown;
            }

            // Records USB as this model's last route and hides the IntEt button.
            SetLastConnectionType(this.meterType, ConnectionTypes.USB);

            if (this.CommonConnPanel == null)
            {
                this.CommonConnPanel = new ConnectionTableView(this);
                this.ConnectButton.IsEnabled = false;
            }

            // USB rows need no password, port or IP, and USB meters are added by the scan, so
            // those columns and the add, remove and search controls are hidden.
            this.CommonConnPanel.Column_Password.Width   = 0;
            this.CommonConnPanel.Column_Port.Width       = 0;
            this.CommonConnPanel.Column_IpAddress.Width  = 0;
            this.CommonConnPanel.AddMeterButton.Visibility    = Visibility.Collapsed;
            this.CommonConnPanel.RemoveMeterButton.Visibility = Visibility.Collapsed;
            this.CommonConnPanel.SearchColumns.Visibility = Visibility.Collapsed;

            this.CommonConnPanel.meterType = this.meterType;
            this.CommonConnPanel.ConnectionParamsList.Clear();

            var meterIDs = MeterCatalog.GetMeterIDsList();

            foreach (var id in meterIDs)
            {
                // Models are compared as display text, so M831C catalog entries match only an
                // M831C selection. The USB scan stores 831C meters as M831, so they list under
                // 831.
                string meterModel = this.meterType.ToString().Replace("M831", "831");

                // Copy the supplied Meter instance
                var tempMeter = MeterCatalog.GetMeterCopyById(id);

                // Only UsbVisible entries are listed, so meters already connected or upgrading
                // can't be opened twice from this table.
                if (MeterUniqueId.ConnectionStates.UsbVisible == tempMeter.ConnectionState)
                {
                    if (tempMeter.Model.ToString().Replace("M831", "831") == meterModel)
                    {
                        var connectionProperties = new ConnectionParameters
                        {
                            CatalogId    = tempMeter.ID,
                            MeterName    = tempMeter.MeterName,
                            SerialNumber = tempMeter.SerialNumber,
                            MeterType    = tempMeter.Model.ToString().Replace("M831", "831")
                        };

                        // LastConnected is stored as text and parsed with Convert.ToDateTime. A
                        // parse failure is logged and leaves the column empty.
                        if (!string.IsNullOrEmpty(tempMeter.LastConnected))
                        {
                            try
                            {
                                connectionProperties.LastConnected = Convert.ToDateTime(tempMeter.LastConnected);
                            }
                            catch (Exception e)
                            {
                                LogFile.WriteLog($"Exception duing DateTime conversion: {e.Message}");
                            }
                        }

                        this.CommonConnPanel.ConnectionParamsList.Add(connectionProperties);

                        this.CommonConnPanel.RemoveMeterButton.IsEnabled = true;
                        this.ConnectButton.IsEnabled     = true;
                    }
                }
            }

            if (this.CommonConnPanel.ConnectionParamsList.Count > 0)
            {
                this.ConnectButton.IsEnabled = true;
            }

            // The USB table uses the same saved sort column and direction as the TCP/IP table.
            var column = this.GetColumnFromName(App.LastTcpColumnSort);
            this.CommonConnPanel.SortByColumn(column, App.LastTcpColumnSortDir);

            this.ConnectionPanel.Children.Add(this.CommonConnPanel);
            // Selects the first row after sorting, so ConnectButtonHelper has an item at
            // SelectedItems[0] whenever the list isn't empty.
            this.CommonConnPanel.dlgConnectionTable.SelectedIndex = 0;

            this.UsbCheckbox.IsChecked = true;
            
            // SizeToContent is set before CenterWindow, which then also sets the height from the
            // owner.
            SizeToContent = SizeToContent.WidthAndHeight;
            this.CenterWindow(this);
        }

        /// <summary>
        /// Shows the TCP panel and hides all other panels
        /// </summary>
        private void ShowTcp()
        {
            // Lists catalog entries of the current model that allow TCP/IP and are neither
            // connected nor upgrading. Unlike ShowUsb, the model comes from the meterType field,
            // not from the radio buttons.
            this.RemoveAllPanels();

            SetLastConnectionType(this.meterType, ConnectionTypes.TCPIP);

            if (this.CommonConnPanel == null)
            {
                this.CommonConnPanel = new ConnectionTableView(this);
                this.ConnectButton.IsEnabled = false;
            }
            // TCP/IP meters are entered by hand, so add is available. Remove waits until a row
            // exists.
            this.CommonConnPanel.AddMeterButton.Visibility       = Visibility.Visible;
            this.CommonConnPanel.RemoveMeterButton.Visibility    = Visibility.Visible;
            this.CommonConnPanel.AddMeterButton.IsEnabled        = true;
            this.CommonConnPanel.RemoveMeterButton.IsEnabled     = false;
            this.CommonConnPanel.meterType                          = this.meterType;

            var meterIDs = MeterCatalog.GetMeterIDsList();

            foreach (var id in meterIDs)
            {
                string meterModel = this.meterType.ToString().Replace("M831", "831");

                // Copy the supplied Meter instance
                var tempMeter = MeterCatalog.GetMeterCopyById(id);

                if (!MeterCatalog.IsAlreadyConnected(tempMeter) && !MeterCatalog.IsUpgrading(tempMeter))
                {
                    // Both checks must hold. For example, an M831 entry with only the USB flag is
                    // left out of the 831 table.
                    var isTcpMeter = tempMeter.IsAvailConnection(MeterUniqueId.AvailConnTypes.TCPIP);
                    var isTypeMatch = tempMeter.Model.ToString().Replace("M831", "831") == meterModel;
                    if (isTcpMeter && isTypeMatch)
                    {
                        var connectionProperties = new ConnectionParameters
                        {
                            CatalogId    = tempMeter.ID,
                            MeterName    = tempMeter.MeterName,
                            SerialNumber = tempMeter.SerialNumber,
                            IpAddress    = tempMeter.IpAddress,
                            Port         = tempMeter.Port.ToString(),
                            Password     = tempMeter.Password,
                            MeterType    = tempMeter.Model.ToString().Replace("M831", "831")
                        };
                        tempMeter.AvailConnections |= MeterUniqueId.AvailConnTypes.TCPIP; // This is for legacy code
                        MeterCatalog.SetProperty<MeterUniqueId.AvailConnTypes>(tempMeter.ID, "AvailConnections", tempMeter.AvailConnections);
                        
                        try
                        {
                            // A LastConnected text that won't parse is ignored without logging,
                            // and the column stays empty.
                            if (!string.IsNullOrEmpty(tempMeter.LastConnected))
                            {
                                connectionProperties.LastConnected = Convert.ToDateTime(tempMeter.LastConnected);
                            }
                        }
                        catch
                        {
                        }
                        this.CommonConnPanel.ConnectionParamsList.Add(connectionProperties);

                        this.CommonConnPanel.RemoveMeterButton.IsEnabled = true;
                        this.ConnectButton.IsEnabled = true;
                    }
                }
            }

            var column = this.GetColumnFromName(App.LastTcpColumnSort);
            this.CommonConnPanel.SortByColumn(column, App.LastTcpColumnSortDir);

            this.ConnectionPanel.Children.Add(this.CommonConnPanel);
            this.CommonConnPanel.dlgConnectionTable.SelectedIndex = 0;

            this.TcpipCheckbox.IsChecked = true;
            // Search is shown only in the TCP/IP table.
            this.CommonConnPanel.SearchColumns.Visibility = Visibility.Visible;

            // The window takes the owner's height minus 40. SizeToContent then follows width only,
            // so the long table scrolls instead of growing the window.
            this.Height = Owner.Height - 40;
            SizeToContent = SizeToContent.Width;
            this.CenterWindow(this);
        }

        /// <summary>
        /// Used with sorting the TCP tables.
        /// </summary>
        /// <param name="colName">Name of column to translate to a sorting column header.</param>
        /// <returns>Proper sorting column</returns>
        public GridViewColumnHeader GetColumnFromName(string colName)
        {
            // Walks the grid's columns in order, and the first match wins. For example, a header
            // tagged "NameField" matches colName "Name". A header whose Tag is null or not a
            // string would throw here.
            GridViewColumnHeader columnFromName = null;
            foreach (GridViewColumn column in CommonConnPanel.TcpConnGridView.Columns)
            {
                // Header tags carry a "Field" suffix. It is removed before comparing with the
                // saved sort column name, and null is returned if no column matches. A column
                // without a header (Column_Id) is skipped.
                if (column.Header is GridViewColumnHeader header && ((string)header.Tag).Replace("Field", "") == colName)
                {
                    columnFromName = header;
                    break;
                }
            }
            return columnFromName;
        }

        /// <summary>
        /// Shows the Analog panel and hides all other panels
        /// </summary>
        /// <param name="connectionViewModel"></param>
        private void ShowAnalog(AnalogConnectionViewModel connectionViewModel)
        {
            // The analog panel is rebuilt around the view model passed in, which keeps the user's
            // modem choices. Connect is enabled at once, and Confirm_CanExecute then follows the
            // panel's error count.
            this.RemoveAllPanels();

            // Records analog as this model's last route and hides the IntEt button.
            SetLastConnectionType(this.meterType, ConnectionTypes.Analog);

            if (this.AnalogPanel == null)
            {
                this.AnalogPanel = new ConnectViaAnalogView(connectionViewModel);
                this.ConnectButton.IsEnabled = true;
            }

            this.ConnectionPanel.Children.Add(this.AnalogPanel);
            this.AnalogCheckbox.IsChecked = true;
            
            SizeToContent = SizeToContent.WidthAndHeight;
            this.CenterWindow(this);
        }

        /// <summary>
        /// Shows the Serial panel and hides all other panels
        /// </summary>
        private void ShowSerial()
        {
            // The serial panel is given this dialog and built fresh on each show. Connect is
            // enabled at once.
            this.RemoveAllPanels();

            SetLastConnectionType(this.meterType, ConnectionTypes.Serial);

            if (this.SerialPanel == null)
            {
                this.SerialPanel = new ConnectViaSerialView(this);
                this.ConnectButton.IsEnabled = true;
            }

            this.ConnectionPanel.Children.Add(this.SerialPanel);
            this.SerialCheckbox.IsChecked = true;
            
            SizeToContent = SizeToContent.WidthAndHeight;
            this.CenterWindow(this);
        }

        private void SetLastConnectionType(MeterType meter, ConnectionTypes connType)
        {
            // Reset on every view change. The IntEt upgrade button shows only for the 831 over
            // TCP/IP, when HLD upgrade is off and the dialog was opened in upgrade mode.
            this.viewModel.ShowUpgradeIntEt = false;

            if (meter == MeterType.M831)
            {
                // Only the 831 and HVM200 remember a route. Other models always start on their
                // fixed route from the radio handlers.
                this.viewModel.last831ConnType = connType;

                if ((ConnectionTypes.TCPIP == connType) && !App.UseHLDUpgrade)
                {
                    this.viewModel.ShowUpgradeIntEt = this._upgradeMeter;
                }
            }
            else if (meter == MeterType.HVM200)
            {
                this.viewModel.lastHvm200ConnType = connType;
            }
        }

        /// <summary>
        /// Removes all of the panels inside the ConnectionPanel
        /// </summary>
        private void RemoveAllPanels()
        {
            // Remove the common connections panel if it is there
            if (this.CommonConnPanel != null)
            {
                // Each field is set to null as well as removed, so the next Show method builds a
                // new panel. ConnectButtonHelper and Confirm_CanExecute rely on null to tell which
                // view is active.
                this.ConnectionPanel.Children.Remove(this.CommonConnPanel);
                this.CommonConnPanel = null;
            }
            // Remove the analog panel if it is there
            if (this.AnalogPanel != null)
            {
                this.ConnectionPanel.Children.Remove(this.AnalogPanel);
                this.AnalogPanel = null;
            }
            // Remove the serial panel if it is there
            if (this.SerialPanel != null)
            {
                this.ConnectionPanel.Children.Remove(this.SerialPanel);
                this.SerialPanel = null;
            }
        }

        /// <summary>
        /// CanExecute Method for Connect Menu Command
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void Confirm_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // If there is a CommonConnPanel then we are in TCP or USB state
            if (this.CommonConnPanel != null)
            {
                // The table and analog panels enable the command only at zero validation errors.
                // With only the serial panel shown, neither branch runs and CanExecute keeps its
                // default of false.
                e.CanExecute = this.CommonConnPanel.Errors == 0;
            }
            // Else we are in Analog or Serial State
            else if (this.AnalogPanel != null)
            {
                e.CanExecute = this.AnalogPanel.Errors == 0;
            }

            e.Handled = true;
        }

        /// <summary>
        /// Execute Method for Connect Menu Command
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void Confirm_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Only marks the command handled. The actual connect work happens in the button click
            // handlers.
            e.Handled = true;
        }

        /// <summary>
        /// Gets the list of USB-connected LD meters and creates datagrid with device name, serial
        /// number, and meter model for the UI table
        /// </summary>
        /// <returns></returns>
        private static void GetListOfUsbDevices(Action<IList<UsbDevice>> onListReady, Action afterListReady)
        {
            // The list is filled and handed on by whichever reply arrives first, the server's or
            // the fallback daemon's. The method returns before either callback runs.
            IList<UsbDevice> list = new List<UsbDevice>();
            Process process = null;
            BaseViewModel bvm = null;
            MeterModel meterModel = new MeterModel(0);
         
            bool success = false;

            // Asynchronous request to the local server for the list of attached meters. On success
            // both callbacks run with the parsed list. On error the fallback below runs, and if
            // that also fails only a warning is shown, so onListReady never runs.
            meterModel.GetJSONAsync(meterModel.Loopback, (App.SetupManagerPort), "/sdk?func=getmeterlist", "Meters",
                json =>
                {
                    ProcessUsbMeterList(list, json);
                    onListReady(list);
                    // afterListReady is the catalog backup on the first enumeration. It is null when
                    // the enumeration comes from a device-change message.
                    afterListReady?.Invoke();
                },
                (error, errorMsg) =>
                {
                    // If this fails, then try launching HLD selemetry read-only port
                    bvm = new BaseViewModel();
                    // The fallback daemon listens one port below the setup manager. For example,
                    // setup-manager port 8000 gives 7999, and the meter list is then read from it
                    // synchronously.
                    process = CommandLineApp.LaunchLDDaemon($"-p {(App.SetupManagerPort - 1)} -r Resources -c DIRECT;0;800");
                    // The process is stored on the BaseViewModel that is disposed at the end of
                    // the error callback.
                    bvm.mHLDProcess = process;

                    JObject json;
                    success = meterModel.GetJSON(meterModel.Loopback, (App.SetupManagerPort - 1), "/sdk?func=getmeterlist", "Meters", out json);

                    if (success)
                    {
                        ProcessUsbMeterList(list, json);
                        onListReady(list);
                        afterListReady?.Invoke();
                    }
                    else
                    {
                        // Warns only. Neither callback runs, so the catalog and the table stay as
                        // they were.
                        MsgBox.Show(Lang.Get("GIDS_ERROR_LIST_OF_METERS"), CommonResources.GIDS_WARNING, MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.None, WindowStyle.None, MsgBox.DontShowList.ShowAlways);
                    }

                    // Clean up the HLD process
                    bvm?.Dispose();
                });            
        }

        /// <summary>
        /// Turns each entry of the reply's "Meters" array into a catalog entry, creating one if
        /// needed. Each usable entry is also added to the list as a UsbDevice.
        /// </summary>
        private static void ProcessUsbMeterList(IList<UsbDevice> list, JObject json)
        {
            string serialNumber      = string.Empty;
            string meterModelFromHld = string.Empty;
            int    usbId             = 0;

            if (json?["Meters"] != null)
            {
                foreach (var m in json?["Meters"])
                {
                    if (m != null)
                    {
                        // Missing serialNumber or product fields become empty strings, which match
                        // no model prefix below.
                        serialNumber = (m != null ? (m["serialNumber"])?.ToString() : null) ?? string.Empty;
                        meterModelFromHld = (m != null ? (m["product"])?.ToString() : null) ?? string.Empty;
                        if (m["id"] != null)
                        {
                            // TryParse sets usbId to 0 when the id text is not a number.
                            int.TryParse((m["id"]).ToString(), out usbId);
                        }
                        // The model comes from the product text. A product starting "831C" (any
                        // case) becomes M831C, "831" becomes M831, "LxT" becomes LxT, and "HVM"
                        // becomes HVM200 when it contains "200", otherwise HVM100. Anything else
                        // is Unknown and skipped. For example, "HVM100" gives HVM100.
                        var meterType = meterModelFromHld.ToUpper().StartsWith("831C") ?  MeterType.M831C :
                            (meterModelFromHld.StartsWith("831") ? MeterType.M831 :
                            (meterModelFromHld.StartsWith("LxT") ? MeterType.LxT :
                            (meterModelFromHld.StartsWith("HVM") ? (meterModelFromHld.Contains("200") ? MeterType.HVM200 : MeterType.HVM100) : MeterType.Unknown)));

                        // 831C meters are stored and listed as 831.
                        if (MeterType.M831C == meterType)
                        {
                            meterType = MeterType.M831;
                        }

                        if (meterType != MeterType.Unknown)
                        {
                            var id = 0;
                            var meter = MeterCatalog.GetMeterByValue(meterType, serialNumber, "", 0, MeterUniqueId.ConnectionStates.Unknown, "");
                            if (meter == null)
                            {
                                // A new entry starts empty, and serial, model and a default name
                                // such as "831-1234" are then set by ID.
                                id = MeterCatalog.Insert(new MeterUniqueId());
                                MeterCatalog.SetProperty<string>(id, "SerialNumber", serialNumber);
                                MeterCatalog.SetProperty<MeterType>(id, "Model", meterType);
                                MeterCatalog.SetProperty<string>(id, "MeterName", meterType.ToString().Replace("M831", "831") + "-" + serialNumber);
                                meter = MeterCatalog.GetMeterCopyById(id);
                            }
                            else
                            {
                                id = meter.ID;
                            }

                            // The USB id is refreshed on every scan.
                            MeterCatalog.SetProperty<int>(id, "UsbId", usbId);

                            // USB is OR-ed into the existing flags, so a meter known over TCP/IP
                            // keeps that route too.
                            var availConn = MeterCatalog.GetProperty<MeterUniqueId.AvailConnTypes>(id, "AvailConnections");
                            availConn |= MeterUniqueId.AvailConnTypes.USB;
                            MeterCatalog.SetProperty<MeterUniqueId.AvailConnTypes>(id, "AvailConnections", availConn);
                            // Carries the catalog name and password so EnumerateUsbDevices can
                            // fill a device's blanks from them.
                            list.Add(new UsbDevice(serialNumber, meterType, meter.LastConnected, usbId, meter.ID, meter.MeterName, meter.Password));
                            LogFile.WriteConnectionsLog($"ProcessUsbMeterList(): Enumerated USB Meter -- {meter.MeterName}, {serialNumber}", false);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Handles the 'Cancel' button clicked event.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Closing runs OnClosed, which removes the device hook. The registry is written only
            // by ConnectButtonHelper, so nothing is saved here.
            this.Close();
        }

        /// <summary>
        /// Handles the USB Radio button being clicked.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void USB_RadioButton_Click(object sender, RoutedEventArgs e)
        {
            // Keeps the current model and redraws with the chosen route.
            this.ConfigureConnectionDialog(this.meterType, ConnectionTypes.USB);
        }

        /// <summary>
        /// Handles the TCP Radio button being clicked.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TCP_RadioButton_Click(object sender, RoutedEventArgs e)
        {
            this.ConfigureConnectionDialog(this.meterType, ConnectionTypes.TCPIP);
        }

        /// <summary>
        /// Handles the Analog Radio button being clicked.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Analog_RadioButton_Click(object sender, RoutedEventArgs e)
        {
            // The analog view model is created once and kept across view changes, so the modem
            // settings survive switching routes.
            if (this.analogConnViewModel == null)
            {
                this.analogConnViewModel = new AnalogConnectionViewModel(this);
            }
            this.ConfigureConnectionDialog(this.meterType, ConnectionTypes.Analog);
        }

        /// <summary>
        /// Handles the Serial Radio button being clicked.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Serial_RadioButton_Click(object sender, RoutedEventArgs e)
        {
            this.ConfigureConnectionDialog(this.meterType, ConnectionTypes.Serial);
        }

        // Centers dialog over parent figure
        private void CenterWindow(OpenNewMeterDialog dialog)
        {
            // Height becomes the owner's height minus 40. The dialog is centered on the owner
            // using its current ActualWidth and ActualHeight. For example, an owner at Left 100
            // and Width 1200 with an ActualWidth of 600 gives Left 400.
            Window owner = dialog.Owner;
            dialog.Height = owner.Height - 40;
            dialog.Left = (owner.Left + (owner.Width - dialog.ActualWidth) / 2);
            dialog.Top = (owner.Top + (owner.Height - dialog.ActualHeight) / 2);
        }

        /// <summary>
        /// Handles the 831 Radio button being clicked.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void M831_RadioButton_Click(object sender, RoutedEventArgs e)
        {
            // Restores the 831's last route.
            this.connectionType = this.viewModel.last831ConnType;
            this.ConfigureConnectionDialog(MeterType.M831, this.connectionType);
        }

        /// <summary>
        /// Handles the LxT Radio button being clicked.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void LxT_RadioButton_Click(object sender, RoutedEventArgs e)
        {
            // LxT always opens on USB.
            this.connectionType = ConnectionTypes.USB;
            this.ConfigureConnectionDialog(MeterType.LxT, this.connectionType);
        }

        /// <summary>
        /// Handles the HVM 200 Radio button being clicked.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Hvm200_RadioButton_Click(object sender, RoutedEventArgs e)
        {
            // Restores the HVM200's last route.
            this.connectionType = this.viewModel.lastHvm200ConnType;
            this.ConfigureConnectionDialog(MeterType.HVM200, this.connectionType);
        }

        /// <summary>
        /// Handles the HVM 100 Radio button being clicked.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Hvm100_RadioButton_Click(object sender, RoutedEventArgs e)
        {
            // HVM100 always opens on serial, which is also the only route allowed for it in
            // upgrade mode.
            this.connectionType = ConnectionTypes.Serial;
            this.ConfigureConnectionDialog(MeterType.HVM100, this.connectionType);
        }

        /// <summary>
        /// Public entry point that stores the model and route and lets the view model adjust to the
        /// model. It then shows one panel and records the route actually shown.
        /// </summary>
        public void ConfigureConnectionDialog(MeterType meter, ConnectionTypes connType)
        {
            this.meterType = meter;
            this.connectionType = connType;

            this.viewModel.ConfigureConnByMeterType(this, meter);

            // The busy indicator is cleared for all routes except USB, which may still be waiting
            // on a scan.
            if (this.connectionType != ConnectionTypes.USB)
            {
                LDBusyIndicator.SetIsBusy(this.ConnectionPanel, false);
            }

            // TCP/IP is always allowed. Analog is refused in upgrade mode, and serial is refused
            // unless the model is HVM100. A refused route falls through to USB. For example, an
            // 831 in upgrade mode asking for serial gets the USB table.
            if (this.connectionType == ConnectionTypes.TCPIP)
            {
                this.ShowTcp();
                this.lastConnectionType = ConnectionTypes.TCPIP;
            }
            else if (this.connectionType == ConnectionTypes.Analog && !this.viewModel.UpgradeMeter)
            {
                if (this.analogConnViewModel == null)
                {
                    this.analogConnViewModel = new AnalogConnectionViewModel(this);
                }
                this.ShowAnalog(this.analogConnViewModel);
                this.lastConnectionType = ConnectionTypes.Analog;
            }
            else if (this.connectionType == ConnectionTypes.Serial && (!this.viewModel.UpgradeMeter || this.meterType == MeterType.HVM100))
            {
                this.ShowSerial();
                this.lastConnectionType = ConnectionTypes.Serial;
            }
            else
            {
                // Shows the busy indicator while a USB scan started by Init or WndProc has not yet
                // finished.
                if (this.waiting)
                {
                    LDBusyIndicator.SetIsBusy(this.ConnectionPanel, true);
                }

                this.ShowUsb();
                // Set to USB even when another route was asked for, so the stored route below
                // matches the view shown.
                this.connectionType = ConnectionTypes.USB;
                this.lastConnectionType = ConnectionTypes.USB;
            }

            // Remembers the view actually shown, which may be USB when analog or serial was
            // refused in upgrade mode (an HVM100 is upgraded over serial).
            if (this.meterType == MeterType.M831)
            {
                this.viewModel.last831ConnType = this.connectionType;
            }
            else if (this.meterType == MeterType.HVM200)
            {
                this.viewModel.lastHvm200ConnType = this.connectionType;
            }

            // Runs after every view change so upgrade mode keeps analog and serial disabled.
            this.IfUpgradeDisableControls();
        }

        private void IfUpgradeDisableControls()
        {
            // 1) So user can't craete an extra meter just to upgrade something
            // 2) Leave only TCPIP available because of the cancel button situation.
            //     a) to cancel the upgrade the meter would be locked in Upgrade mode.
            //     b) Close App would be the only way out (best to leave TCP available since upgrade comes over TCP)
            //
            if (this.viewModel.UpgradeMeter)
            {
                AnalogCheckbox.IsEnabled = false;
                SerialCheckbox.IsEnabled = false;

                Title = CommonResources.GIDS_ConnectToUpgradeFirmware;
            }
        }

        /// <summary>
        /// Differs from the catalog-based ConnectMeter: there is no catalog ID (0 is passed) and no
        /// state change or catalog save. The name comes from the parameter, which defaults to
        /// empty, and the password from ConnectionProps. The device and serial-number parameters
        /// are not read in this method.
        /// </summary>
        private void ConnectMeter(ConnectCancelDlg cancelDlg, LDDeviceNode device, string connectionString, int connectionPort, string connectionSerNum, string connectionMeterName = "", int connectionUsbID = 0)
        {
            // This method is used by Serial and Analog connections
            try
            {
                // Closing first removes the device hook. The callback still reads the panels this
                // window held.
                this.Close();
                MeterViewModel newMeter = null;

                // Both callers always pass a non-empty command line, so the no-meter branch is
                // reached only if one is empty.
                if (connectionString != string.Empty)
                {
                    var creationTimeFlags = CreationTimeFlags.None;
                    if (this.viewModel.UpgradeMeter)
                    {
                        creationTimeFlags = CreationTimeFlags.Upgrading;
                    }

                    // We already have a licensed HVM100 connected and Device Manager can upgrade it.
                    if (MeterType.HVM100 == this.meterType && this.viewModel.UpgradeMeter)
                    {
                        CommandLineApp.LaunchHvmProgrammer(() => cancelDlg.Close());
                        return;
                    }

                    // The literal loopback host, the same text as Loopback. It is stored on the
                    // meter and shown in the tooltip branches that use it.
                    var ipAddress = "localhost";

                    newMeter = new MeterViewModel(connectionMeterName, this.connectionType, connectionString, connectionUsbID, this.meterType.ToString(),
                    proceed =>
                    {
                        if (proceed)
                        {
                            newMeter.MeterName = connectionMeterName;
                            // When an upgrade is required or upgrade mode is on, this callback
                            // does nothing more after setting the name.
                            if (!newMeter.UpgradeRequired && !this.viewModel.UpgradeMeter) // Existing HVM does not prompt for upgrade
                            {
                                try
                                {
                                    newMeter.IpAddress = ipAddress;
                                    newMeter.Password = this.ConnectionProps.Password;

                                    if (newMeter.meterModel.IsHVM() && MainWindowViewModel.HvmLicenseValid == LicenseType.None)
                                    {
                                        MainWindowViewModel.HvmLicenseValid = App.LicenseMgr.CheckHvmLicense();
                                        if (MainWindowViewModel.HvmLicenseValid == LicenseType.None)
                                        {
                                            newMeter.IsClosing = true;
                                        }
                                    }

                                    if (!newMeter.IsClosing)
                                    {
                                        // Catalog ID 0 and the daemon port are passed. For these
                                        // routes the tooltip is built from the analog or serial
                                        // panel instead.
                                        this.SetMeterToolTipText(newMeter, 0, connectionPort, ipAddress);
                                        MainWindow.AddToMeterCollection(newMeter, TabType.Meter);

                                        MainWindow.MeterListing.Add(newMeter.Header);
                                        MainWindow.SetupManager.MetersConnected = true;
                                    }
                                }
                                catch (TimeoutException)
                                {
                                    MsgBox.Show(CommonResources.GIDS_ERROR_3444, "", MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None, WindowStyle.None, MsgBox.DontShowList.ShowAlways);
                                }
                                catch (WebException we)
                                {
                                    if (we.Status == WebExceptionStatus.ConnectFailure || we.Message.Contains("connect to the remote"))
                                    {
                                        var errorType = we.GetType();
                                        MsgBox.Show(CommonResources.GIDS_UNABLE_TO_CONNECT + errorType.ToString(), "", MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None, WindowStyle.None, MsgBox.DontShowList.ShowAlways);
                                    }
                                    else
                                    {
                                        MsgBox.Show(string.Format(CommonResources.GIDS_ERROR_3445 + "_1", we.Message), "", MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None, WindowStyle.None, MsgBox.DontShowList.ShowAlways);
                                    }
                                }
                                catch (Infralution.Licensing.WPF.AuthenticatedLicenseException)
                                {
                                    MsgBox.Show(string.Format(CommonResources.GIDS_licenseException, newMeter.ModelNumber), string.Empty, MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None, WindowStyle.None, MsgBox.DontShowList.ShowAlways);
                                }
                                catch (Exception e)
                                {
                                    if (e.Message.Contains("imeout"))
                                    {
                                        MsgBox.Show(CommonResources.GIDS_ERROR_3444, "", MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None, WindowStyle.None, MsgBox.DontShowList.ShowAlways);
                                    }
                                    else if (e.Message.Contains("Not Licensed to Connect to HVM Device"))
                                    {
                                        MsgBox.Show(string.Format(CommonResources.GIDS_licenseException, newMeter.ModelNumber), string.Empty, MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None, WindowStyle.None, MsgBox.DontShowList.ShowAlways);
                                    }
                                    else
                                    {
                                        MsgBox.Show(string.Format(CommonResources.GIDS_ERROR_3445, e.Message), "", MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None, WindowStyle.None, MsgBox.DontShowList.ShowAlways);
                                    }
                                }
                                finally
                                {
                                    // A meter marked closing by the license check is disposed.
                                    // Otherwise the setup manager is asked to select the last
                                    // meter connected. The cancel dialog closes either way.
                                    if (newMeter != null)
                                    {
                                        if (newMeter.IsClosing)
                                        {
                                            newMeter.Dispose();
                                        }
                                        else
                                        {
                                            App.Messenger.NotifyColleagues("Setup Manager - Select the Last Meter Connected", "");
                                        }
                                    }

                                    if (cancelDlg != null)
                                    {
                                        cancelDlg.Close();
                                    }
                                }
                            }
                        }
                        else // cancelled Upgrade Required msg or PTB Approval msg*********************************************
                        {
                            // proceed false means the meter was refused before connecting, so the
                            // dialog closes and the meter is shut down.
                            cancelDlg.Close();
                            newMeter.CloseDown(false);
                        }
                    }, this.ConnectionProps.Password, 0, creationTimeFlags);
                }
                else
                {
                    MsgBox.Show(CommonResources.GIDS_NO_METER_DETECTED, "", MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None, WindowStyle.None, MsgBox.DontShowList.ShowAlways);
                    this.Cursor = Cursors.Arrow;
                }
            }
            catch (Exception e)
            {
                MsgBox.Show($"Something went wrong while trying to connect.\n\n{e.Message}", "", MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None, WindowStyle.None, MsgBox.DontShowList.ShowAlways);
            }
        }

        #endregion //Private Methods

        /// <summary>
        /// Also stops WndProc from starting a second scan while one is running. It is set by
        /// WndProc and by the field start-up value, and cleared only when EnumerateUsbDevices
        /// finishes.
        /// </summary>
        private bool waiting = true; // Used when connecting or upgrading - Gets Cleared in EnumerateUsbDevices
        /// <summary>
        /// After RemoveAllPanels and one Show method, at most one of these three panels is
        /// non-null. That tells which route's view is on screen.
        /// </summary>
        ConnectionTableView CommonConnPanel;
        ConnectViaAnalogView AnalogPanel;
        ConnectViaSerialView SerialPanel;
        /// <summary>
        /// Created lazily by the analog radio handler or ConfigureConnectionDialog, and kept for
        /// the life of the dialog.
        /// </summary>
        AnalogConnectionViewModel analogConnViewModel;
        OpenNewMeterDlgViewModel viewModel;
        /// <summary>
        /// Replaced in Init from the registry, and then by the radio handlers and ShowUsb.
        /// </summary>
        MeterType meterType = MeterType.M831;
        /// <summary>
        /// Used as the -c argument of the serial command line. This class only sets it to empty,
        /// and it is a public field.
        /// </summary>
        public string serialConnectionString = "";
        public ConnectionTypes connectionType = ConnectionTypes.USB;
        public ConnectionTypes lastConnectionType = ConnectionTypes.USB;
        /// <summary>
        /// Filled by SetUpUsbMeter and SetUpTcpIpMeter, and read by SetMeterToolTipText and the
        /// daemon-based ConnectMeter after this window has closed.
        /// </summary>
        ConnectionProperties ConnectionProps = new ConnectionProperties();
        /// <summary>
        /// Set only by the bool constructor. Init copies it into the view model, and
        /// SetLastConnectionType uses it to show the IntEt button.
        /// </summary>
        private bool _upgradeMeter;
    }
}
