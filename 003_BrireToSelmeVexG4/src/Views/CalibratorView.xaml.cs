/*
 * Handles the calibrator panel of a meter. Its handlers assume the DataContext is a
 * MeterViewModel. The two calibration buttons mark a calibration as pending and broadcast one
 * shared messenger message whose payload tells a calibration from a check. When the calibrator
 * selector closes, the chosen calibrator moves to the front of the list and its level is copied
 * into the settings.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using BrireTo.SelmeVex.G4.Dialogs;
using BrireTo.SelmeVex.G4.ViewModels;

namespace BrireTo.SelmeVex.G4.Views
{
    /// <summary>
    /// CalibratorView.xaml
    /// </summary>
    public partial class CalibratorView : UserControl
    {
        public EventArgs e;
        public delegate void ActivateScreengrabber(EventArgs e);

        public CalibratorView()
        {
            InitializeComponent();
        }

        private void CalibrateButton_Click(object sender, RoutedEventArgs e)
        {
            (DataContext as MeterViewModel).CalibrationPending = true;
            // Both buttons send the same message name, so listeners tell the two modes apart only
            // by the "CAL" or "CALCHK" payload.
            App.Messenger.NotifyColleagues("Begin calibration process for an 831A", "CAL");
        }

        private void CalCheckButton_Click(object sender, RoutedEventArgs e)
        {
            (DataContext as MeterViewModel).CalibrationPending = true;
            App.Messenger.NotifyColleagues("Begin calibration process for an 831A", "CALCHK");
        }

        private void EditSettingsButton_Click(object sender, RoutedEventArgs e)
        {
            CalEditSettingsDlg dlg = new CalEditSettingsDlg(DataContext as MeterViewModel) { Owner = MainWindow.staticMainWindow };
            dlg.ShowDialog();
        }

        private void CalSelector_Closed(object sender, EventArgs e)
        {
            MeterViewModel vm = DataContext as MeterViewModel;
            int selected = vm.CalSettings.SelectedCalibrator;
            // The range check skips the reorder when the index is -1 (nothing selected) or past
            // the end of the list.
            if (selected >= 0 && selected < vm.CalSettings.CalibratorList.Count)
            {
                vm.CalSettings.CalibratorLevel = vm.CalSettings.CalibratorList[selected].Level;

                if (selected != 0)
                {
                    var p = vm.CalSettings.CalibratorList[selected];
                    // Shifts the entries before the selection down one place, so for [A,B,C,D]
                    // with C selected (index 2) the list becomes [C,A,B,D].
                    for (int i = selected; i > 0; --i)
                    {
                        vm.CalSettings.CalibratorList[i] = vm.CalSettings.CalibratorList[i - 1];
                    }
                    vm.CalSettings.CalibratorList[0] = p;
                }
                // Index 0 now holds the item that was picked, so resetting the selection keeps it
                // pointing at the same calibrator.
                vm.CalSettings.SelectedCalibrator = 0;
                vm.CalSettings.CalibratorLevel = vm.CalSettings.CalibratorList[0].Level;
            }
        }
    }
}
