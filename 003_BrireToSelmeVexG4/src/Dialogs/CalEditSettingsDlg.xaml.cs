/*
 * Edits the meter's microphone calibration settings. The constructor blocks on the view model's
 * fetch of the settings from the meter. It then queues selection of the combo entry whose name
 * matches SelectedMicName. Upload stores the chosen microphone's name and sends the settings. Each
 * selection change is also forwarded to the view model.
 */
using BrireTo.SelmeVex.G4.Utilities;
using BrireTo.SelmeVex.G4.Models;
using BrireTo.SelmeVex.G4.ViewModels;

using System;
using System.Windows;
using System.Windows.Controls;

namespace BrireTo.SelmeVex.G4.Dialogs
{
    /// <summary>
    /// Interaction logic for CalEditSettingsDlg.xaml
    /// </summary>
    public partial class CalEditSettingsDlg : Window
    {
        MeterViewModel _vm;
        public CalEditSettingsDlg(MeterViewModel viewModel)
        {
            InitializeComponent();

            this.Title = LDCommon.Properties.Resources.GIDS_editCalibrationSettings;
            this.DataContext = viewModel;
            _vm = viewModel;

            TaskUtility.Always(this._vm.GetCalSettingsFromMeter(), () =>
            {
                // Stops at the first matching name. If nothing matches, the selection is left as
                // it is.
                for (int i = 0; i < _vm.CalSettings.MicrophonesList.Count; i++)
                {
                    if (_vm.CalSettings.MicrophonesList[i].Name == _vm.CalSettings.SelectedMicName)
                    {
                        // The queued action runs on the UI thread after the constructor returns.
                        // Returning right away keeps the captured i at the matched index.
                        Application.Current.Dispatcher.BeginInvoke(new Action(() => this.cbMicSelect.SelectedIndex = i));
                        return;
                    }
                }
            }).Wait();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void UploadButton_Click(object sender, RoutedEventArgs e)
        {
            // A microphone must be selected, because the cast item is dereferenced.
            _vm.CalSettings.SelectedMicName = ((MicrophoneModel)this.cbMicSelect.SelectedItem).Name;
            _vm.SendCalSettingsToMeter();
            this.Close();
        }

        private void MicComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var selIndex = (sender as ComboBox).SelectedIndex;
            // Also fires for the selection queued by the constructor. The index is -1 when the
            // selection is cleared.
            _vm.MicSelectionChanged(selIndex);
        }
    }
}
