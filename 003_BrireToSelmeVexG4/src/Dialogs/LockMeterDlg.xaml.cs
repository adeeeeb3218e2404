/*
 * Edits a meter's lock settings. On load it asks the view model for the current settings and shows
 * them. Upload sends the chosen mode, unlock code and calibration flag back. After a send it
 * records the mode in the view model and broadcasts a message to refresh the operation buttons.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using BrireTo.SelmeVex.G4.Models;
using BrireTo.SelmeVex.G4.ViewModels;
using BrireTo.SelmeVex.LDCommon.Legacy;
using BrireTo.SelmeVex.LDCommon.Properties;

namespace BrireTo.SelmeVex.G4.Dialogs
{
    public partial class LockMeterDlg : Window
    {
        MeterViewModel MVM;

        public LockMeterDlg(MeterViewModel viewModel)
        {
            InitializeComponent();
            Title = BrireTo.SelmeVex.LDCommon.Properties.Resources.GIDS_LOCK_UNLOCK_METER;
            this.MVM = viewModel;

            // The order of these items matters: 0 is unlocked, 1 auto, 2 manual and 3 fully.
            // Upload_Button_Click maps SelectedIndex by this same order, so the two must stay in
            // step.
            cBxLockMode.Items.Add(BrireTo.SelmeVex.LDCommon.Properties.Resources.GIDS_LOCKED_UNLOCKED);
            cBxLockMode.Items.Add(BrireTo.SelmeVex.LDCommon.Properties.Resources.GIDS_LOCKED_AUTO);
            cBxLockMode.Items.Add(BrireTo.SelmeVex.LDCommon.Properties.Resources.GIDS_LOCKED_MANUAL);
            cBxLockMode.Items.Add(BrireTo.SelmeVex.LDCommon.Properties.Resources.GIDS_LOCKED_FULLY);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            MVM.GetLockSettingsFromMeter(settings =>
            {
                // Unlocked, and any value not listed, falls to the default case and selects the
                // unlocked item.
                switch (settings.LockingMode)
                {
                    case LockMode.LOCKED_AUTO:
                        cBxLockMode.SelectedValue = BrireTo.SelmeVex.LDCommon.Properties.Resources.GIDS_LOCKED_AUTO;
                        break;
                    case LockMode.LOCKED_MANUAL:
                        cBxLockMode.SelectedValue = BrireTo.SelmeVex.LDCommon.Properties.Resources.GIDS_LOCKED_MANUAL;
                        break;
                    case LockMode.LOCKED_FULLY:
                        cBxLockMode.SelectedValue = BrireTo.SelmeVex.LDCommon.Properties.Resources.GIDS_LOCKED_FULLY;
                        break;
                    default:
                        cBxLockMode.SelectedValue = BrireTo.SelmeVex.LDCommon.Properties.Resources.GIDS_LOCKED_UNLOCKED;
                        break;
                }

                tbUnlockCode.Text = settings.UnlockCode.ToString();
                cbAllowCalWhenLocked.IsChecked = settings.CalWhenLocked;
            });
        }

        private void Upload_Button_Click(object sender, RoutedEventArgs e)
        {
            LockMode mode = LockMode.Unlocked;
            // Index 0 and index -1 (nothing selected) both leave the mode as Unlocked.
            switch (cBxLockMode.SelectedIndex)
            {
                case 1:
                    mode = LockMode.LOCKED_AUTO;
                    break;
                case 2:
                    mode = LockMode.LOCKED_MANUAL;
                    break;
                case 3:
                    mode = LockMode.LOCKED_FULLY;
                    break;
            }

            int unlockCode;
            if (string.IsNullOrEmpty(tbUnlockCode.Text) || !int.TryParse(tbUnlockCode.Text, out unlockCode))
            {
                MsgBox.Show(BrireTo.SelmeVex.LDCommon.Properties.Resources.GIDS_mustEnterUnlockCode, BrireTo.SelmeVex.LDCommon.Properties.Resources.GIDS_WARNING, MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
            else
            {
                // PreviewTextInput blocks non-digits when typing; pasted text or a digit string
                // beyond int range, e.g. 99999999999, fails to parse and gets the warning above.
                MVM.SendLockSettingsToMeter(mode, unlockCode, cbAllowCalWhenLocked.IsChecked.Value);
                // The mode is set before the notify, so it is already updated when the message
                // goes out.
                MVM.lockMode = mode;
                App.Messenger.NotifyColleagues("Update state of Ops buttons", "");
                Close();
            }
        }

        private void Cancel_Button_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void tbUnlockCode_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Handled set to true drops the typed text, so only digit input reaches the box.
            e.Handled = !LockCodeTextAllowed(e.Text);
        }

        /// <summary>
        /// Returns true when the text has no character outside 0-9. "42" and "" give true, "4a"
        /// gives false, and null gives false.
        /// </summary>
        public static bool LockCodeTextAllowed(string text)
        {
            bool retVal = false;

            if (text != null)
            {
                Regex regex = new Regex("[^0-9]+");
                retVal = !regex.IsMatch(text);
            }

            return retVal;
        }
    }
}
