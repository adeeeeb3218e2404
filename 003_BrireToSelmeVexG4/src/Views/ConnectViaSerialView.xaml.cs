/*
 * Lets the user pick a serial port and baud rate for a new meter connection and keeps the owning
 * dialog's serialConnectionString current. The constructor builds the baud list from one of two
 * enums, chosen by the dialog's HVM100Device check box. It asks a local service for the port list,
 * starting a daemon and retrying once if the first query fails. It then restores the last saved
 * choices from the registry. Each combo box rewrites the string as "RS232;port;baud" when it loses
 * focus, using the other field's latest value.
 */
using BrireTo.SelmeVex.G4.Dialogs;
using BrireTo.SelmeVex.G4.Models;
using BrireTo.SelmeVex.G4.Utilities;
using BrireTo.SelmeVex.G4.ViewModels;
using BrireTo.SelmeVex.LDCommon.Utilities;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using static BrireTo.SelmeVex.LDCommon.LDConstants;
using System.Text.RegularExpressions;
using BrireTo.SelmeVex.LDCommon.Legacy;

namespace BrireTo.SelmeVex.G4.Views
{
    /// <summary>
    /// Interaction logic for ConnectViaSerialView.xaml
    /// </summary>
    public partial class ConnectViaSerialView : UserControl
    {
        /// <summary>
        /// Owning dialog: its HVM100Device check chooses the baud list, and its
        /// serialConnectionString receives every rebuilt connection string.
        /// </summary>
        OpenNewMeterDialog _newMeterDialog;

        /// <summary>
        /// Port number parsed from the selected port text; it is read by both focus handlers when
        /// they rebuild the string.
        /// </summary>
        int _comPort = 1;

        /// <summary>
        /// Baud rate as an integer; the constructor sets it from the registry value.
        /// </summary>
        int _baudRate = 9600;

        List<string> ComPort;

        public ConnectViaSerialView(OpenNewMeterDialog newMeterDialog)
        {
            InitializeComponent();

            _newMeterDialog = newMeterDialog;

            dlgComPort.Items.Clear();
            ComPort = new List<string>();

            // Check to see how many physical COM ports we have
            JObject ComPortList;

            if (_newMeterDialog.HVM100Device.IsChecked == true)
            {
                foreach (AnalogModemBaud baud in Enum.GetValues(typeof(AnalogModemBaud)))
                {
                    if (AnalogModemBaud.RESERVED1 != baud && AnalogModemBaud.RESERVED2 != baud)
                    {
                        // Drops the four-character "Baud" text from the enum name, so a name like
                        // Baud9600 is shown as 9600.
                        var displayString = baud.ToString().Remove(baud.ToString().IndexOf("Baud"),4);
                        dlgBaudRate.Items.Add(displayString);
                    }
                }
            }
            else
            {
                foreach (RS232Baud baud in Enum.GetValues(typeof(RS232Baud)))
                {
                    var displayString = baud.ToString().Remove(baud.ToString().IndexOf("Baud"), 4);
                    dlgBaudRate.Items.Add(displayString);
                }
            }
            var tmpMeterModel = new MeterModel(0);
            // Returns whether the query to the loopback address on App.SetupManagerPort succeeded;
            // on success the JSON comes back through ComPortList.
            var good = tmpMeterModel.GetJSON(tmpMeterModel.Loopback, App.SetupManagerPort, "/sdk?func=getportlist", "Ports", out ComPortList);
            if (!good)
            {
                // No setup manager is running yet
                var daemonViewModel = new BaseViewModel();
                daemonViewModel.mHLDProcess = CommandLineApp.LaunchLDDaemon(
                    string.Format("-d 0 -p {0} -r Resources -c DIRECT;0;800", App.SetupManagerPort));
                // Queries once more, now that the daemon has been launched; if this also fails,
                // the port list stays empty.
                good = tmpMeterModel.GetJSON(tmpMeterModel.Loopback, App.SetupManagerPort, "/sdk?func=getportlist", "Ports", out ComPortList);

                // close down our special instance because the regular instance will not be StM
                TaskUtility.Catch(tmpMeterModel.CallSdk("closeDown", new LDArgs() { { "speed", 1 } }, true));
                daemonViewModel.Dispose();
            }
            if (good)
            {
                foreach (var port in ComPortList["Ports"])
                {
                    // Each entry reads like "COM3 <name>", combining the port number and name from
                    // the JSON.
                    dlgComPort.Items.Add(string.Format("COM{0} <{1}>",(int)port["port"], (string)port["name"]));
                }
            }

            // Falls back to "115200" when nothing is saved; the text must be numeric for
            // Convert.ToInt32.
            var savedBaudRate = RegistryAccess.Get<string>("", "LastSerialBaudRate", "115200").ToString();
            dlgBaudRate.SelectedValue = savedBaudRate;
            _baudRate = Convert.ToInt32(savedBaudRate);

            var savedComPort = (RegistryAccess.Get<string>("", "LastSerialComPort", "COM1")).ToString();
            dlgComPort.SelectedValue = savedComPort;
            // Keeps only the digits of the saved text, so "COM1" becomes 1.
            _comPort = Convert.ToInt32(Regex.Replace(savedComPort, "[^\\d]", ""));

            newMeterDialog.serialConnectionString = String.Format("RS232;{0};{1}", _comPort, _baudRate);
        }

        private void dlgComPort_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            string strComPort = (string)dlgComPort.SelectedValue;
            if (!string.IsNullOrEmpty(strComPort))
            {
                _comPort = Convert.ToInt32(Regex.Replace(strComPort, "[^\\d]", ""));
            }
            else
            {
                // When no port is selected, the placeholder value 999 is used instead.
                _comPort = 999;
            }

            _newMeterDialog.serialConnectionString = String.Format("RS232;{0};{1}", _comPort, _baudRate);
        }


        private void dlgBaudRate_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // The selected item is the displayed baud text, for example "9600", and it is parsed
            // to an integer.
            _baudRate = Convert.ToInt32(dlgBaudRate.SelectedItem);
            _newMeterDialog.serialConnectionString = String.Format("RS232;{0};{1}", _comPort, _baudRate);
        }
    }
}
