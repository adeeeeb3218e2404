/*
 * Bindable holder for a serial link's COM port number and baud rate. Each setter raises change
 * notification through the ObservableObject base only when the value actually differs, so
 * assigning the same value again is silent.
 */
using BrireTo.SelmeVex.LDCommon.Mvvm;

namespace BrireTo.SelmeVex.G4.Core
{
    public class SerialConnectionProperties : ObservableObject
    {
        private int _comPort;
        private int _baudRate;

        public SerialConnectionProperties()
        {
        }

        public int ComPort
        {
            get { return _comPort; }
            set
            {
                if (_comPort != value)
                {
                    _comPort = value;
                    // The string passed must match the property name exactly for bound views to
                    // refresh.
                    OnPropertyChanged("ComPort");
                }
            }
        }

        public int BaudRate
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
    }
}
