/*
 * Drives a window that sends a firmware, options or IntEt file to the meter given to its
 * constructor, with the UI state held in an UpgradeDialogViewModel used as the DataContext. The
 * constructor starts in firmware mode, asks the view model how the chosen file's version compares,
 * and shows the matching warning. The three radio button handlers share one path field in the view
 * model, stashing it in a per-mode slot before restoring the next mode's path. Closing, whether by
 * button or by messenger request, ends the upgrade, marks the meter Known in the catalog and shuts
 * down the meter view model.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.ComponentModel;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using BrireTo.SelmeVex.G4.ViewModels;
using BrireTo.SelmeVex.G4.Views;
using BrireTo.SelmeVex.G4.Core;
using BrireTo.SelmeVex.G4.Utilities;
using BrireTo.SelmeVex.LDCommon.Utilities;

namespace BrireTo.SelmeVex.G4.Dialogs
{
    /// <summary>
    /// Interaction logic for UpgradeDialog.xaml
    /// </summary>
    public partial class UpgradeDialog : Window
    {
        public int directPort { get; set; } = 2508;

        UpgradeDialogViewModel viewModel;

        /// <summary>
        /// Tracks the selected mode button; SaveFileNameForCurrentMode compares against it by
        /// reference to pick which per-mode path slot to fill.
        /// </summary>
        private RadioButton lastRadioButton;
        public MeterViewModel meterViewModel { get; set; }
        Dispatcher dispatcher;
        bool ctrlKeyDown = false;
        bool shiftKeyDown = false;

        /// <summary>
        /// Leaves viewModel, meterViewModel and dispatcher null, which is why OnClosing null-checks
        /// the first two.
        /// </summary>
        public UpgradeDialog()
        {
            InitializeComponent();
        }

        public UpgradeDialog(MeterViewModel mvm)
        {
            InitializeComponent();
            dispatcher = Dispatcher.CurrentDispatcher;
            meterViewModel = mvm;
            // The view model is linked to the meter before it becomes the DataContext, and the
            // assignments that follow put it in firmware mode to match lastRadioButton below.
            this.viewModel = new UpgradeDialogViewModel();
            this.viewModel.SetMeterViewModel(mvm);
            this.DataContext = this.viewModel;
            this.viewModel.UploadButtonText = LDCommon.Properties.Resources.GIDS_uploadFirmware;
            this.viewModel.FwUpgChkBoxSelected = true;
            this.viewModel.Is831cChecked = true;

            // The header shows model and serial only when a serial number is present; otherwise it
            // is left unchanged.
            if (!String.IsNullOrWhiteSpace(mvm.SerialNumber))
            {
                UpgradeHeader.Content = LDCommon.Properties.Resources.GIDS_Upgrading + "  " + mvm.ModelNumber.Trim() + "-" + mvm.SerialNumber.Trim();
            }

            // Lets other code close this window by message; CloseDialog marshals to this window's
            // dispatcher, so the sender's thread does not matter.
            App.Messenger.Register("Close the Firmware Upgrade Dialog", delegate(string p)
            {
                this.CloseDialog();
            });

            App.Messenger.NotifyColleagues("Close the Cancel Connection Dialog", "");

            lastRadioButton = FwCheckbox;
            // FillInToFromVersions is given the current firmware file name and fills
            // ToFromVersions, which every warning below formats in; a direction not listed here
            // shows no message.
            var upDirection = viewModel.FillInToFromVersions(viewModel.FwFileName);
            switch (upDirection)
            {
                case UpgradeDialogViewModel.upgradeDirection.Downgrade:
                    MsgBox.Show(String.Format(LDCommon.Properties.Resources.GIDS_downgradingFirmware,
                        viewModel.ToFromVersions), LDCommon.Properties.Resources.GIDS_INFO, MessageBoxButton.OK, MessageBoxImage.Exclamation,
                        MessageBoxResult.None, WindowStyle.None, MsgBox.DontShowList.ShowAlways);
                    break;
                case UpgradeDialogViewModel.upgradeDirection.SameVersion:
                    MsgBox.Show(String.Format(LDCommon.Properties.Resources.GIDS_sameVersionFirmware,
                        viewModel.ToFromVersions), LDCommon.Properties.Resources.GIDS_INFO, MessageBoxButton.OK, MessageBoxImage.Exclamation,
                        MessageBoxResult.None, WindowStyle.None, MsgBox.DontShowList.ShowAlways);
                    break;
                // Only this case clears the file name and path, so no file stays selected after an
                // invalid downgrade.
                case UpgradeDialogViewModel.upgradeDirection.InvalidDowngrade:
                    MsgBox.Show(String.Format(LDCommon.Properties.Resources.GIDS_invalidFirmwareDowngrade,
                        viewModel.ToFromVersions), LDCommon.Properties.Resources.GIDS_INFO, MessageBoxButton.OK, MessageBoxImage.Exclamation,
                        MessageBoxResult.None, WindowStyle.None, MsgBox.DontShowList.ShowAlways);
                    viewModel.FwFileName = String.Empty;
                    viewModel.FilePathName = String.Empty;
                    break;
                case UpgradeDialogViewModel.upgradeDirection.UpgradeWithWarning:
                    MsgBox.Show(String.Format(LDCommon.Properties.Resources.GIDS_theresNoGoingBack,
                        viewModel.ToFromVersions), LDCommon.Properties.Resources.GIDS_INFO, MessageBoxButton.OK, MessageBoxImage.Exclamation,
                        MessageBoxResult.None, WindowStyle.None, MsgBox.DontShowList.ShowAlways);
                    break;
            }

            ToFromLabel.Visibility = Visibility.Visible;

            if(mvm.meterModel.MeterType == LDCommon.Legacy.MeterType.E9)
            {
                IntEtCheckbox.IsEnabled = false;
            }
        }

        /// <summary>
        /// Teardown runs in a fixed order: the upgrade is ended in the view model, then the catalog
        /// entry is set back to Known, then the meter view model is closed and disposed. Any
        /// exception is logged, and base.OnClosing still runs from the finally block, so a teardown
        /// failure does not stop the base handling.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            try
            {
                if(this.viewModel != null)
                {
                    this.viewModel.ClosingUpgrade();
                }

                if(meterViewModel != null)
                {
                    // When no catalog entry matches, the connection-state update is skipped but
                    // shutdown continues.
                    var meter = MeterCatalog.GetMeterByValue(meterViewModel.meterModel.MeterType, meterViewModel.SerialNumber,
                    "", 0, MeterUniqueId.ConnectionStates.Unknown);
                    if(meter != null)
                    {
                        MeterCatalog.SetProperty(meter.ID, "ConnectionState", MeterUniqueId.ConnectionStates.Known);
                        LogFile.WriteConnectionsLog(String.Format("OnClosing(): Setting meter to connection state 'Known' -- {0}, {1}", meter.MeterName, meter.SerialNumber));
                    }


                    // IsClosing is set before CloseDown, and Dispose runs on a thread-pool task
                    // that is not awaited, so the window finishes closing without waiting for it.
                    meterViewModel.IsClosing = true;
                    meterViewModel.CloseDown(false);
                    // Fire and forget
                    var task = System.Threading.Tasks.Task.Factory.StartNew(()=>
                    {
                        meterViewModel.Dispose();
                    });
                }

                ConsoleHelper.ReleaseConsole();
            }
            catch (Exception ex)
            {
                LogFile.WriteLog(String.Format("Error 68: {0}", ex.Message) + " Stack: " + ex.StackTrace);
            }
            finally
            {
                base.OnClosing(e);
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Uses the synchronous Invoke on the dispatcher captured in the constructor, so the
        /// messenger caller waits until Close has run; the empty catch drops any exception from
        /// that call.
        /// </summary>
        private void CloseDialog()
        {
            try
            {
                dispatcher.Invoke(new Action(() =>
                {
                    this.Close();
                }));
            }
            catch { }
        }

		/// <summary>
		/// Stores the current FilePathName in the slot of the mode being left. Each mode handler
		/// calls this before changing lastRadioButton; otherwise the path would be saved into the
		/// new mode's slot.
		/// </summary>
		private void SaveFileNameForCurrentMode()
		{
			if (lastRadioButton == FwCheckbox)
				viewModel.lastFirmwareFileName = viewModel.FilePathName;
            else if (lastRadioButton == OptionsCheckbox)
                viewModel.lastOptionsFileName = viewModel.FilePathName;
            else if (lastRadioButton == IntEtCheckbox)
                viewModel.lastIntEtFileName = viewModel.FilePathName;
        }

		/// <summary>
		/// Switching to firmware restores the last firmware path, shows the version label and
		/// clears optionsUpdate. The options handler below sets optionsUpdate, and only the IntEt
		/// handler hides the downloaded-files prompt.
		/// </summary>
		private void FwRadioButton_Click(object sender, RoutedEventArgs e)
		{
			SaveFileNameForCurrentMode();
			lastRadioButton = FwCheckbox;
			viewModel.FilePathName = viewModel.lastFirmwareFileName;
			viewModel.FwFileName = System.IO.Path.GetFileName(viewModel.FilePathName);
			ChooseFileButton.Content = LDCommon.Properties.Resources.GIDS_chooseFirmwareFile;
			viewModel.UploadButtonText = LDCommon.Properties.Resources.GIDS_uploadFirmware;
			ToFromLabel.Visibility = Visibility.Visible;
			viewModel.optionsUpdate = false;
			viewModel.ShowAllFilesDownloadedPrompt();
		}

		private void OptRadioButton_Click(object sender, RoutedEventArgs e)
		{
			SaveFileNameForCurrentMode();
			lastRadioButton = OptionsCheckbox;
			viewModel.FilePathName = viewModel.lastOptionsFileName;
			viewModel.FwFileName = System.IO.Path.GetFileName(viewModel.FilePathName);
			ChooseFileButton.Content = LDCommon.Properties.Resources.GIDS_chooseOptionsFile;
			viewModel.UploadButtonText = LDCommon.Properties.Resources.GIDS_uploadOptions;
			ToFromLabel.Visibility = Visibility.Collapsed;
			viewModel.optionsUpdate = true;
			viewModel.ShowAllFilesDownloadedPrompt();
		}

		private void IntEtRadioButton_Click(object sender, RoutedEventArgs e)
		{
			SaveFileNameForCurrentMode();
			lastRadioButton = IntEtCheckbox;
			viewModel.FilePathName = viewModel.lastIntEtFileName;
			viewModel.FwFileName = System.IO.Path.GetFileName(viewModel.FilePathName);
			ChooseFileButton.Content = LDCommon.Properties.Resources.GIDS_chooseIntEtFile;
			viewModel.UploadButtonText = LDCommon.Properties.Resources.GIDS_uploadFirmware;
			ToFromLabel.Visibility = Visibility.Collapsed;
            viewModel.optionsUpdate = false;
			viewModel.HideAllFilesDownloadedPrompt();
        }

        /// <summary>
        /// Ctrl and Shift presses are recorded in flags, and F12 with both flags set toggles the
        /// ConsoleHelper console on or off. base.OnPreviewKeyDown is called in every case, so keys
        /// still reach normal handling.
        /// </summary>
        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.LeftCtrl:
                case Key.RightCtrl:
                    ctrlKeyDown = true;
                    break;
                case Key.LeftShift:
                case Key.RightShift:
                    shiftKeyDown = true;
                    break;
            }

            if (e.Key == Key.F12 && ctrlKeyDown && shiftKeyDown)
            {
                if (ConsoleHelper.ConsoleIsActive == true)
                {
                    ConsoleHelper.ReleaseConsole();
                }
                else
                {
                    ConsoleHelper.GetConsole();
                }
            }

            base.OnPreviewKeyDown(e);
        }
    }

}
