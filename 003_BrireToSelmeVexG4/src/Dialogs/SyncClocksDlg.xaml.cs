/*
 * Lets the user set an instrument's time zone and clock through a MeterViewModel that is also the
 * data context. On load, the meter's current time is fetched into the picker through a callback.
 * Set Time applies the selected zone first and then sends either the picked time or null when the
 * sync-with-PC box is checked. It then closes the window.
 */
using System;
using System.Windows;
using System.Windows.Media;
using BrireTo.SelmeVex.G4.ViewModels;
using BrireTo.SelmeVex.LDCommon.Properties;

namespace BrireTo.SelmeVex.G4.Dialogs
{
    /// <summary>
    /// Interaction logic for SyncClocksDlg.xaml
    /// </summary>
    public partial class SyncClocksDlg : Window
    {
        MeterViewModel _vm;

        public SyncClocksDlg(MeterViewModel viewModel)
        {
            InitializeComponent();
            this.DataContext = viewModel;
            _vm = viewModel;
            // Starts the zone selection at the meter's current zone.
            _vm.SelectedWinZoneId = _vm.MeterWinZoneId;
            Title = BrireTo.SelmeVex.LDCommon.Properties.Resources.GIDS_instrumentDateAndTime;
        }
        
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            _vm.GetDateTimeFromMeter((dt) =>
            {
                this.MeterDateTime.DateTime = dt;
            });
        }

        private void SetTimeButton_Click(object sender, RoutedEventArgs e)
        {
            // Both .Value reads throw if the checkbox state or the picker value is null.
            var dateToSet = this.cbSyncDateTimeWithPC.IsChecked.Value ? null : (DateTime?)this.MeterDateTime.DateTime.Value;
            _vm.SetMeterTimeZone();
            _vm.SetMeterTime(dateToSet);
            Close();
        }

        private void SyncPcCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            this.MeterDateTime.IsEnabled = false;
            this.MeterDateTime.Foreground = new SolidColorBrush(Color.FromArgb(255, 176, 176, 176));
        }

        private void SyncPcCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            this.MeterDateTime.IsEnabled = true;
            this.MeterDateTime.Foreground = new SolidColorBrush(Colors.Black);
        }
    }
}
