/*
 * Bindable model for entering a meter connection: connection string, IP address, port, USB id,
 * meter name, password, baud rate and a Tapi value. Setters notify only on real changes. The
 * IDataErrorInfo indexer returns a message per column name, or null when the field is acceptable.
 * The port starts from RegistryAccess.Get for "LastIpPort", with 80 supplied as the default
 * argument.
 */
using System.ComponentModel;

using BrireTo.SelmeVex.LDCommon.Utilities;
using BrireTo.SelmeVex.LDCommon.Mvvm;

namespace BrireTo.SelmeVex.G4.Core
{
    public class TcpIpConnectionProperties : ObservableObject, IDataErrorInfo
    {
        private string _connectionString;
        private string _ipAddress;
        private int _port;
        private int _usbID;

        private string _meterName;
        private string _password;
        private string _baudRate;
        private string _tapi;
        
        public TcpIpConnectionProperties()
        {
            // Set through the setter while no subscriber can be attached yet, so the notification
            // it raises reaches nobody.
            Port = RegistryAccess.Get("", "LastIpPort", 80);
        }

        public string ConnectionString
        {
            get { return _connectionString; }
            set
            {
                if (_connectionString != value)
                {
                    _connectionString = value;
                    // Notifies under the name "Connection", not "ConnectionString"; the validation
                    // indexer checks the same name, "Connection".
                    OnPropertyChanged("Connection");
                }
            }
        }

        public string IpAddress
        {
            get { return _ipAddress; }
            set
            {
                if (_ipAddress != value)
                {
                    _ipAddress = value;
                    OnPropertyChanged("IpAddress");
                }
            }
        }

        public int Port
        {
            get { return _port; }
            set
            {
                if (_port != value)
                {
                    _port = value;
                    OnPropertyChanged("Port");
                }
            }
        }
        public int UsbID
        {
            get { return _usbID; }
            set
            {
                if (_usbID != value)
                {
                    _usbID = value;
                    OnPropertyChanged("UsbID");
                }
            }
        }

        public string MeterName
        {
            get { return _meterName; }
            set
            {
                if (_meterName != value)
                {
                    _meterName = value;
                    OnPropertyChanged("MeterName");
                }
            }
        }

        public string Password
        {
            get { return _password; }
            set
            {
                if (_password != value)
                {
                    _password = value;
                    OnPropertyChanged("Password");
                }
            }
        }
        public string BaudRate
        {
            get { return _baudRate; }
            set
            {
                if (_baudRate != value)
                {
                    _baudRate = value;
                    OnPropertyChanged("BaudRate");
                }
            }
        }
        public string Tapi
        {
            get { return _tapi; }
            set
            {
                if (_tapi != value)
                {
                    _tapi = value;
                    OnPropertyChanged("Tapi");
                }
            }
        }
        /// <summary>
        /// The object-level error is always empty, so all validation runs per property through the
        /// indexer.
        /// </summary>
        public string Error
        {
            get
            {
                return string.Empty;
            }
        }

        public string this[string columnName]
        {
            get
            {
                // Each check below is independent. A column name that none of them lists returns
                // null, which counts as valid.
                string message = null;

                if (columnName == "Connection")
                {
                    // Rejects empty input or input shorter than 3 characters; the content is not
                    // parsed.
                    if (string.IsNullOrEmpty(ConnectionString) || ConnectionString.Length < 3)
                        message = "Please enter a valid IP Address and Port";
                }

                if (columnName == "IpAddress")
                {
                    if (string.IsNullOrEmpty(IpAddress) || IpAddress.Length < 8)
                        message = "Please enter an IpAddress";
                }

                if (columnName == "IpPort")
                {
                    // Reads Port under the column name "IpPort". Valid values run from 75 to 65535
                    // inclusive, so 74 is rejected and 80 passes.
                    if (Port < 75 || Port > 65535)
                        message = "Please enter a valid Port";
                }


                if (columnName == "MeterName")
                {
                    // Any non-empty name passes, including one made only of spaces.
                    if (string.IsNullOrEmpty(MeterName) || MeterName.Length < 1)
                        message = "Please enter a meter Name";
                }

                if (columnName == "Password")
                {
                    // As with the meter name, any non-empty password passes.
                    if (string.IsNullOrEmpty(Password) || Password.Length < 1)
                        message = "Please enter a Password";
                }

                return message;
            }
        }
    }
}
