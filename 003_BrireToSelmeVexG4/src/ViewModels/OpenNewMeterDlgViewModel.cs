using BrireTo.SelmeVex.G4.Core;
using BrireTo.SelmeVex.G4.Dialogs;
using BrireTo.SelmeVex.LDCommon.Legacy;
using BrireTo.SelmeVex.LDCommon.Mvvm;
using System.Windows.Interactivity;

namespace BrireTo.SelmeVex.G4.ViewModels
{
    /// <summary>
    /// View model associated with OpenNewMeterDialog. This class will handle interactions with the view.
    /// </summary>
    public class OpenNewMeterDlgViewModel : ObservableObject
    {
        private bool _showUpgradeIntEt;

        /// <summary>
        /// Represents the USB detection status of the LxT meter.
        /// </summary>
        public enum USBMeterStatus { Available, Connected, Unavailable}

        public DeviceType DeviceType { get; set; }
        // Indicates whether a user requests to upgrade a meter's firmware
        public bool UpgradeMeter { get; set; }
        // Last known connection type for the 831
        public ConnectionTypes last831ConnType { get; set; }
        // Last known connection type for the HVM200
        public ConnectionTypes lastHvm200ConnType { get; set; }
        public USBMeterStatus UsbMeterStatus { get; set; }

        public bool ShowUpgradeIntEt
        {
            get { return _showUpgradeIntEt; }
            set
            {
                if (value != _showUpgradeIntEt)
                {
                    _showUpgradeIntEt = value;
                    OnPropertyChanged("ShowUpgradeIntEt");
                }
            }
        }
        /// <summary>
        /// UpgradingIntEt is re-affirmed whenever ShowUpgradeIntEt is shown to the user.
        /// The user may answer "yes" to upgrading, but then again answer "no" to upgrading when a re-affirm prompt is shown.
        /// </summary>
        public bool UpgradingIntEt { get; set; }
               

        /// <summary>
        /// Before any meter has been chosen, both remembered connection types are USB.
        /// </summary>
        public OpenNewMeterDlgViewModel()
        {
            last831ConnType = ConnectionTypes.USB;
            lastHvm200ConnType = ConnectionTypes.USB;
            DeviceType = DeviceType.Serial;
        }

        /// <summary>
        /// Enables only the connection types each meter model supports and preselects the device
        /// and the connection to use.
        /// </summary>
        public void ConfigureConnByMeterType( OpenNewMeterDialog newMeterDlg, MeterType meterType )
        {
            switch (meterType)
            {
                case MeterType.LxT:
                case MeterType.SoundExplorer:
                case MeterType.SoundPro:
                    // These models can only connect over USB, so USB is forced on.
                    newMeterDlg.UsbCheckbox.IsEnabled = true;
                    newMeterDlg.TcpipCheckbox.IsEnabled = false;
                    newMeterDlg.SerialCheckbox.IsEnabled = false;
                    newMeterDlg.AnalogCheckbox.IsEnabled = false;
                    newMeterDlg.UsbCheckbox.IsChecked = true;
                    newMeterDlg.LxTDevice.IsChecked = true;
                    DeviceType = DeviceType.Serial;
                    break;
                case MeterType.HVM200:
                    newMeterDlg.UsbCheckbox.IsEnabled = true;
                    newMeterDlg.TcpipCheckbox.IsEnabled = true;
                    newMeterDlg.SerialCheckbox.IsEnabled = false;
                    newMeterDlg.AnalogCheckbox.IsEnabled = false;
                    newMeterDlg.HVM200Device.IsChecked = true;

                    // Any remembered connection other than USB falls back to TCP/IP, even though
                    // serial and analog are never selected here.
                    if (lastHvm200ConnType == ConnectionTypes.USB)
                    {
                        newMeterDlg.UsbCheckbox.IsChecked = true;
                    }
                    else
                    {
                        newMeterDlg.TcpipCheckbox.IsChecked = true;
                    }
                    DeviceType = DeviceType.USB;
                    break;
                case MeterType.HVM100:
                    // Only serial is enabled, so serial is checked, which clears the other
                    // connection buttons of its group.
                    newMeterDlg.UsbCheckbox.IsEnabled = false;
                    newMeterDlg.TcpipCheckbox.IsEnabled = false;
                    newMeterDlg.SerialCheckbox.IsEnabled = true;
                    newMeterDlg.AnalogCheckbox.IsEnabled = false;
                    newMeterDlg.HVM100Device.IsChecked = true;
                    newMeterDlg.SerialCheckbox.IsChecked = true;
                    DeviceType = DeviceType.USB;
                    break;
                // The SLM allows all four connections; a remembered type that is not USB
                // preselects TCP/IP.
                default: // Current meter setup is SLM
                    newMeterDlg.UsbCheckbox.IsEnabled = true;
                    newMeterDlg.TcpipCheckbox.IsEnabled = true;
                    newMeterDlg.SerialCheckbox.IsEnabled = true;
                    newMeterDlg.AnalogCheckbox.IsEnabled = true;
                    newMeterDlg.M831Device.IsChecked = true;
                    if (last831ConnType == ConnectionTypes.USB)
                    {
                        newMeterDlg.UsbCheckbox.IsChecked = true;
                    }
                    else
                    {
                        newMeterDlg.TcpipCheckbox.IsChecked = true;
                    }
                    DeviceType = DeviceType.Serial;
                    break;
            }
        }
    }
}
