/*
 * Holds one meter connection entry for WPF binding and raises PropertyChanged with the property's
 * name when a setter stores a value. Most setters store and notify only when the value differs.
 * Several setters also set the public connTableModified flag so a caller can tell that the entry
 * was edited; nothing here clears that flag. Password reads back masked unless HidePassword is
 * false.
 */
using System;
using System.ComponentModel;

namespace BrireTo.SelmeVex.G4.Helpers
{
    public class ConnectionParameters : INotifyPropertyChanged 
    {
        /// <summary>
        /// The backing strings start empty, so getters return null only after a caller assigns
        /// null.
        /// </summary>
        private string _keyId = string.Empty;
        private string _meterName = string.Empty;
        private string _serialNumber = string.Empty;
        private string _ipAddress = string.Empty;
        private string _port = string.Empty;
        private string _password = string.Empty;
        private bool _hidePassword = true;
        private string _meterType = string.Empty;

        /// <summary>
        /// The MeterName, IpAddress, IpAddressVerified, Port, Password, MeterType and LastConnected
        /// setters set this flag. CatalogId, KeyId, SerialNumber and HidePassword leave it
        /// unchanged.
        /// </summary>
        public bool connTableModified = false;

        private int _catalogId = 0;
        /// <summary>
        /// CatalogId and KeyId notify on every assignment, even of an equal value, and do not mark
        /// the table modified.
        /// </summary>
        public int CatalogId
        {
            get { return _catalogId; }
            set
            {
                _catalogId = value;
                NotifyPropertyChanged("CatalogId");
            }
        }

        public string KeyId
        {
            get { return _keyId; }
            set
            {
                _keyId = value;
                NotifyPropertyChanged("KeyId");
            }
        }

        public string MeterName
        {
            get { return _meterName; }
            set
            {
                if (this._meterName != value)
                {
                    _meterName = value;
                    this.NotifyPropertyChanged("MeterName");
                    connTableModified = true;
                }
            }
        }

        public string SerialNumber
        {
            get { return _serialNumber; }
            set
            {
                if (this._serialNumber != value)
                {
                    _serialNumber = value;
                    this.NotifyPropertyChanged("SerialNumber");
                }
            }
        }

        public string IpAddress
        {
            get { return _ipAddress; }
            set
            {
                if (this._ipAddress != value)
                {
                    _ipAddress = value;
                    this.NotifyPropertyChanged("IpAddress");
                    connTableModified = true;
                }
            }
        }

        private bool _ipAddressVerified = false;
        public bool IpAddressVerified
        {
            get { return _ipAddressVerified; }
            set
            {
                if (this._ipAddressVerified != value)
                {
                    _ipAddressVerified = value;
                    this.NotifyPropertyChanged("IpAddressVerified");
                    connTableModified = true;
                }
            }
        }

        public string Port
        {
            get { return _port; }
            set
            {
                if (this._port != value)
                {
                    _port = value;
                    this.NotifyPropertyChanged("Port");
                    connTableModified = true;
                }
            }
        }

        public string Password
        {
            get
            {
                // While hidden, a nonempty password reads as eight asterisks, and an empty one
                // still reads as empty.
                if (_hidePassword && !string.IsNullOrEmpty(_password))
                {
                    return "********";
                }

                return _password;
            }

            set
            {
                // A write of the mask is ignored, so a bound box that echoes the masked text does
                // not overwrite the stored password with asterisks.
                if ("********" != value && this._meterName != value)
                {
                    _password = value;
                    this.NotifyPropertyChanged("Password");
                    connTableModified = true;
                }
            }
        }

        public bool HidePassword
        {
            get { return _hidePassword; }
            set
            {
                _hidePassword = value;
                this.NotifyPropertyChanged("HidePassword");
            }
        }

        public string MeterType
        {
            get { return _meterType; }
            set
            {
                if (this._meterType != value)
                {
                    _meterType = value;
                    this.NotifyPropertyChanged("MeterType");
                    connTableModified = true;
                }
            }
        }

        private DateTime? _lastConnected = null;
        public DateTime? LastConnected
        {
            get { return _lastConnected; }
            set
            {
                // Nullable comparison treats null and a date as different, so both a first
                // assignment and clearing the value notify.
                if (this._lastConnected != value)
                {
                    _lastConnected = value;
                    this.NotifyPropertyChanged("LastConnected");
                    connTableModified = true;
                }
            }
        }

        /// <summary>
        /// The name passed must match the property exactly, or bindings will not refresh.
        /// </summary>
        private void NotifyPropertyChanged(String property)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(property));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
