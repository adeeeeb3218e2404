/*
 * Holds the settings of one meter connection, which are IP address and port, USB id, serial
 * number, name, password, baud rate, phone number and last-connected text, and validates selected
 * fields by name through a string indexer. Port starts from a value stored in the registry. Each
 * setter stores a value only when it differs and raises no change notification, so validation
 * results come only from the indexer and the empty Error property.
 */
using System;
using BrireTo.SelmeVex.LDCommon.Utilities;

namespace BrireTo.SelmeVex.G4.Core
{
    /// <summary>
    /// Contains properties connection series information as well as validation code
    /// </summary>
    public class ConnectionProperties
    {
        private int _catalogID;
        private string _connectionString;
        private string _serialNumber;
        private string _status;
        private string _ipAddress;
        private int _port;
        private int _usbID;
        private string _meterName;
        private string _password;
        private string _baudRate;
        private string _phoneNumber;
        private bool _tapi;
        private string _lastConnected;

        /// <summary>
        /// Constructor
        /// </summary>
        public ConnectionProperties()
        {
            // Reads LastIpPort from the registry, passing 80 as the default when the value is
            // absent.
            Port = RegistryAccess.Get<int>(String.Empty, "LastIpPort", 80);
        }

        /// <summary>
        /// Catalog ID property
        /// </summary>
        public int CatalogID
        {
            // Like every setter in this class, it assigns only a differing value and notifies no
            // one.
            set
            {
                if (_catalogID != value)
                {
                    _catalogID = value;
                }
            }

            get
            {
                return _catalogID;
            }
        }

        /// <summary>
        /// Connection string property
        /// </summary>
        public string ConnectionString
        {
            set
            {
                if (_connectionString != value)
                {
                    _connectionString = value;
                }
            }

            get
            {
                return _connectionString;
            }
        }

        /// <summary>
        /// Serial Number property
        /// </summary>
        public string SerialNumber
        {
            set
            {
                if (_serialNumber != value)
                {
                    _serialNumber = value;
                }
            }

            get
            {
                return _serialNumber;
            }
        }

        /// <summary>
        /// Status property
        /// </summary>
        public string Status
        {
            set
            {
                if (_status != value)
                {
                    _status = value;
                }
            }

            get
            {
                return _status;
            }
        }

        /// <summary>
        /// IP Address property
        /// </summary>
        public string IpAddress
        {
            set
            {
                if (_ipAddress != value)
                {
                    _ipAddress = value;
                }
            }

            get
            {
                return _ipAddress;
            }
        }

        /// <summary>
        /// Port property
        /// </summary>
        public int Port
        {
            set
            {
                if (_port != value)
                {
                    _port = value;
                }
            }

            get
            {
                return _port;
            }
        }

        /// <summary>
        /// USB ID
        /// </summary>
        public int UsbID
        {
            set
            {
                if (_usbID != value)
                {
                    _usbID = value;
                }
            }

            get
            {
                return _usbID;
            }
        }

        /// <summary>
        /// Meter name property
        /// </summary>
        public string MeterName
        {
            set
            {
                if (_meterName != value)
                {
                    _meterName = value;
                }
            }

            get
            {
                return _meterName;
            }
        }

        /// <summary>
        /// A password for a meter
        /// </summary>
        public string Password
        {
            set
            {
                if (_password != value)
                {
                    _password = value;
                }
            }

            get
            {
                return _password;
            }
        }

        /// <summary>
        /// Baud rate
        /// </summary>
        public string BaudRate
        {
            set
            {
                if (_baudRate != value)
                {
                    _baudRate = value;
                }
            }

            get
            {
                return _baudRate;
            }
        }

        /// <summary>
        /// Phone number
        /// </summary>
        public string PhoneNumber
        {
            set
            {
                if (_phoneNumber != value)
                {
                    _phoneNumber = value;
                }
            }

            get
            {
                return _phoneNumber;
            }
        }

        /// <summary>
        /// TAPI
        /// </summary>
        public bool Tapi
        {
            set
            {
                if (_tapi != value)
                {
                    _tapi = value;
                }
            }

            get
            {
                return _tapi;
            }
        }

        /// <summary>
        /// Last Connected
        /// </summary>
        public string LastConnected
        {
            set
            {
                if (_lastConnected != value)
                {
                    _lastConnected = value;
                }
            }

            get
            {
                return _lastConnected;
            }
        }

        /// <summary>
        /// Error property
        /// </summary>
        public string Error
        {
            // Always empty, so no object-level error is ever reported; all messages come from the
            // indexer.
            get
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Indexer that validates the data
        /// </summary>
        /// <param name="columnName">Name of the property to validate</param>
        /// <returns>The error or null</returns>
        public string this[string columnName]
        {
            // Returns null when the field is valid or the name is not one of "Connection",
            // "IpAddress", "IpPort", "MeterName" or "Password". "Connection" checks
            // ConnectionString and "IpPort" checks Port.
            get
            {
                string _message = null;

                // Needs at least 3 characters: "1.2" passes and "ab" fails.
                if (columnName == "Connection")
                {
                    // primary property required
                    if (string.IsNullOrEmpty(ConnectionString) || ConnectionString.Length < 3)
                    {
                        _message = "Please enter a valid IP Address and Port";
                    }
                }

                if (columnName == "IpAddress")
                {
                    // primary property required
                    if (string.IsNullOrEmpty(IpAddress) || IpAddress.Length < 8)
                    {
                        _message = "Please enter an IpAddress";
                    }
                }

                // Accepts 75 to 65535 inclusive: the registry default of 80 passes and 74 fails.
                if (columnName == "IpPort")
                {
                    // primary property required
                    if (Port < 75 || Port > 65535)
                    {
                        _message = "Please enter a valid Port";
                    }
                }

                // Any non-empty name passes.
                if (columnName == "MeterName")
                {
                    // primary property required
                    if (string.IsNullOrEmpty(MeterName) || MeterName.Length < 1)
                    {
                        _message = "Please enter a meter Name";
                    }
                }

                // Any non-empty password passes.
                if (columnName == "Password")
                {
                    // primary property required
                    if (string.IsNullOrEmpty(Password) || Password.Length < 1)
                    {
                        _message = "Please enter a Password";
                    }
                }

                // Only one branch can match a given name, so at most one message is returned.
                return _message;
            }
        }
    }
}
