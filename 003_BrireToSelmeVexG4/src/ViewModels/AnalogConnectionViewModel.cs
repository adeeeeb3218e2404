using BrireTo.SelmeVex.G4.Core;
using BrireTo.SelmeVex.G4.Dialogs;
using BrireTo.SelmeVex.G4.Views;
using BrireTo.SelmeVex.LDCommon.Utilities;
using BrireTo.SelmeVex.LDTranslateManager;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO.Ports;
using System.Windows;
using BrireTo.SelmeVex.G4.Utilities;
using System.Text.RegularExpressions;
using BrireTo.SelmeVex.LDCommon.Legacy;

namespace BrireTo.SelmeVex.G4.ViewModels
{
    public class AnalogConnectionViewModel : INotifyPropertyChanged, IDataErrorInfo
    {
        #region Interface Implementations

        /// <summary>
        /// INotifyPropertyChanged
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// IDataError
        /// </summary>
        public string Error => "Error String";
        public string this[string stringProperty] => Validate(stringProperty);
        // Errors go here
        public string Validate(string propertyName)
        {
            string err = string.Empty;
            // Validation rules
            if (propertyName == "NumPassword")
            {
                // Null or more than 8 characters also fails this check, not just non-digits.
                if (!NumPasswordTextAllowed(NumPassword)) //Only numbers
                {
                    err = "Only numbers are allowed.";
                }
                // Checked after the digit rule so a blank password reports the blank message
                // rather than the digits one.
                if (NumPassword.Length == 0) //Blank
                {
                    err = "Password cannot be blank";
                }
            }
            return err;
        }

        #endregion Interface Implementations


        #region Class Members

        // Private Members ////////////////////////

        string numPassword;
        PortInfo selectedModemPort;
        string selectedBaudRate;
        string selectedSitePhone;
        ObservableCollection<PortInfo> modemPorts = new ObservableCollection<PortInfo>();
        ObservableCollection<string> modemBaudRates = new ObservableCollection<string>();
        ObservableCollection<string> sitePhones = new ObservableCollection<string>();
        bool _useTapi;
        OpenNewMeterDialog newMeterDialog;

        // Public Properties //////////////////////

        // Connection password
        public string NumPassword
        {
            get { return numPassword; }
            set
            {
                numPassword = value;
                OnPropertyChanged("NumPassword");
            }
        }


        // The list the UI will use to populate the combo box
        public ObservableCollection<PortInfo> ModemPorts
        {
            get { return modemPorts; }
            set
            {
                modemPorts = value;
                OnPropertyChanged("ModemPorts");
            }
        }

        // The modem port selected in the list
        public PortInfo SelectedModemPort
        {
            get { return selectedModemPort; }
            set
            {
                selectedModemPort = value;
                OnPropertyChanged("SelectedModemPort");
            }
        }


        // The list the UI will use to populate the combo box
        public ObservableCollection<string> ModemBaudRates
        {
            get { return modemBaudRates; }
            set
            {
                modemBaudRates = value;
                OnPropertyChanged("ModemBaudRates");
            }
        }

        // The Baud Rate selected in the list
        public string SelectedBaudRate
        {
            get { return selectedBaudRate; }
            set
            {
                selectedBaudRate = value;
                OnPropertyChanged("SelectedBaudRate");
            }
        }


        // The list the UI will use to populate the combo box
        public ObservableCollection<string> SitePhones
        {
            get { return sitePhones; }
            set
            {
                sitePhones = value;
                OnPropertyChanged("SitePhones");
            }
        }

        // The site phone selected in the list
        public string SelectedSitePhone
        {
            get { return selectedSitePhone; }
            set
            {
                selectedSitePhone = value;
                OnPropertyChanged("SelectedSitePhone");
            }
        }

        // UseTAPI
        public bool UseTAPI
        {
            get { return _useTapi; }
            set
            {
                // Only a real change repopulates, which matters because PopulatePortsList writes
                // UseTAPI back and would otherwise recurse.
                if (_useTapi != value)
                {
                    _useTapi = value;
                    OnPropertyChanged("UseTAPI");
                    // Switching TAPI changes which ports are listed, so the port list and
                    // selection are rebuilt.
                    PopulatePortsList();
                }
            }
        }

        /// <summary>
        /// Assembles a connection string in the proper format for the rest of the app to use.
        /// Format is: "MODEM;port;baud;password;site phone"
        /// </summary>
        public string AnalogConnectionString => BuildConnectionString();

        #endregion Class Members


        #region Constructors
        public AnalogConnectionViewModel(OpenNewMeterDialog _newMeterDialog)
        {
            newMeterDialog = _newMeterDialog;
            InitializeAnalogProperties();
        }

        #endregion Constructors

        #region Private Methods

        /// <summary>
        /// Calls all the individual "helper" functions which get the various
        /// lists and values in order to bind them to the UI (TabOpenConnection)
        /// </summary>
        private void InitializeAnalogProperties()
        {
            // Phones, ports, baud rates, then password; each step reads its own registry value, so
            // the order only affects when change notifications fire.
            PopulatePhoneNumbers();
            PopulatePortsList();
            PopulateBaudRatesList();
            PopulatePassword();
        }

        /// <summary>
        /// Gets the last-used password from the registry and puts it
        /// on the UI as the default in the visible text box, keeping only digits
        /// </summary>
        private void PopulatePassword()
        {
            // Reads the last-used password with an empty default, so a missing value still yields
            // an empty string.
            string data = RegistryAccess.Get(string.Empty, "LastNumPassword", string.Empty).ToString();
            // Assigned unfiltered first; the digit-only replacement below runs only when something
            // was read, so a missing value leaves the field blank and Validate reports it as
            // blank.
            NumPassword = data;
            if (!String.IsNullOrEmpty(data))
            {
                // Strips every non-digit, so a stored value with letters or spaces becomes the
                // digits alone, and an all-letter value becomes empty.
                NumPassword = Regex.Replace(data, @"[^\d]", "");
            }
        }

        /// <summary>
        /// Gets phone number lists from the registry and puts them into the string collection
        /// Then it takes the "LastSitePhone" and sets
        /// the site phone selection to that.
        ///</summary>
        private void PopulatePhoneNumbers()
        {
            foreach (var item in RegistryAccess.GetListOfKeys("ModemPhoneNums"))
            {
                SitePhones.Add(item);
            }

            var numToFind = RegistryAccess.Get(string.Empty, "LastSitePhone", string.Empty).ToString();
            if (!string.IsNullOrEmpty(numToFind))
            {
                // The stored number is selected even if it is not in the loaded list.
                SelectedSitePhone = numToFind;
            }
            else if (SitePhones.Count > 0)
            {
                //Grab first existing Site Phone Number
                SelectedSitePhone = SitePhones[0];
            }
            else
            {
                //Just set blank data
                SelectedSitePhone = "";
            }
        }

        /// <summary>
        /// Gets the available COM and modem ports and
        /// puts the ports into the combobox.
        /// </summary>
        public void PopulatePortsList()
        {
            //Insert both the NON-  and TAPIEX tagged ports into our string list.
            bool useTapi = UseTAPI;
            // Cleared first so repeated calls, such as after a TAPI toggle, do not duplicate
            // ports.
            ModemPorts.Clear();
            // The helper may change the TAPI flag through the ref argument, and the result is
            // pushed back into UseTAPI.
            Utility.GetComPorts(ModemPorts, ref useTapi);
            // Setting the same value is a no-op; a different value triggers a second repopulate
            // with the new flag.
            UseTAPI = useTapi;

            if (ModemPorts.Count == 0)
            {
                // Shown on every repopulate with no ports, including each TAPI toggle.
                MsgBox.Show(Lang.Get("GIDS_ERROR_NO_COMPORTS_OR_MODEMS"), "Not Found", MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.None, WindowStyle.None, MsgBox.DontShowList.ShowAlways);
            }

            // Defaults to COM1 when nothing is stored; compared against each port's ToString text.
            var lastModemPort = RegistryAccess.Get(string.Empty, "LastModemPort", "COM1").ToString();
            int index = 0;
            bool found = false;
            foreach (var port in ModemPorts)
            {
                if (port.ToString() == lastModemPort)
                {
                    found = true;
                    break;
                }
                index++;
            }

            //Set the default to whatever the user last used:
            if (found)
            {
                // index is valid here because found is only set inside the loop before index
                // passes the matching port.
                SelectedModemPort = ModemPorts[index];
            }
            else
            {
                //Set the default port to whatever the first thing in our list is:
                if (ModemPorts.Count > 0) SelectedModemPort = ModemPorts[0];
                else
                {
                    // With no ports the selection is null, so building the connection string would
                    // fail on the port Id.
                    SelectedModemPort = null;
                }
            }
        }
        /// <summary>
        /// This function pulls the possible baud rates from the rates
        /// enumerated type with the word "Baud" stripped off,
        /// and puts the values into our ComboBox and selects the
        /// last used value.
        /// </summary>
        private void PopulateBaudRatesList()
        {
            //First get the available options
            foreach (AnalogModemBaud item in System.Enum.GetValues(typeof(AnalogModemBaud)))
            {
                // The reserved values are no rates (as in the serial view); the others lose
                // "Baud", so Baud9600 becomes 9600.
                if (AnalogModemBaud.RESERVED1 == item || AnalogModemBaud.RESERVED2 == item)
                    continue;
                var Current_Item = item.ToString().Remove(item.ToString().IndexOf("Baud"), 4);
                ModemBaudRates.Add(Current_Item);
            }
            //Get the user's last used baud rate or default to 2400
            string baudToFind = RegistryAccess.Get(string.Empty, "LastModemBaudRate", "2400").ToString();
            // The stored rate is selected even if it is not one of the listed rates.
            SelectedBaudRate = baudToFind;
        }

        /// <summary>
        /// Sets the TAPI checkbox on the Analog page.
        /// </summary>
        private void PopulateTapiCheckbox()
        {
            var lastTapiStateValue = RegistryAccess.Get(string.Empty, "LastTapiModem", string.Empty).ToString();
            // The value read above is not applied; the checkbox always starts unchecked.
            UseTAPI = false;
        }

        /// <summary>
        /// Builds a connection string in the proper format for the rest of the app to use.
        /// Format is: "MODEM;port;baud;password;site phone"
        /// </summary>
        private string BuildConnectionString()
        {
            // The prefix is TAPIEX when TAPI is on, otherwise MODEM; the rest is port Id, baud,
            // password and phone joined by semicolons.
            if (UseTAPI)
                return string.Format("TAPIEX;{0};{1};{2};{3}", selectedModemPort.Id, SelectedBaudRate, NumPassword, SelectedSitePhone);
            return string.Format("MODEM;{0};{1};{2};{3}", selectedModemPort.Id, SelectedBaudRate, NumPassword, SelectedSitePhone);
        }

        /// <summary>
        /// Checks that the password is at most 8 characters and all numbers
        /// </summary>
        public static bool NumPasswordTextAllowed(string text)
        {
            bool success = false;
            if (text != null && text.Length <= 8)
            {
                // Any run of non-digit characters fails, so an empty string passes here and only
                // the blank check rejects it.
                Regex regex = new Regex(@"[^0-9]+");
                success = !regex.IsMatch(text);
            }

            return success;
        }
        #endregion Private Methods

    }

}
