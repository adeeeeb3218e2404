/*
 * Keeps the last file path used for each of three upload kinds (firmware, options, INT-ET) in the
 * registry. The constructor reads them back and preselects the firmware path, and ClosingUpgrade
 * stores the current path in the slot of the selected kind. ChooseFile replaces the path and, for
 * firmware, checks it with FillInToFromVersions, dropping any file whose major version is below
 * the meter's. Upload needs SetMeterViewModel to have been called first. It picks the upload kind
 * from optionsUpdate and FwUpgChkBoxSelected, runs MeterViewModel.UploadNoWizard on a worker
 * thread and shows the outcome in ResultsMessage. UploadCommand is enabled only when no upload is
 * running and the chosen file exists.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using BrireTo.SelmeVex.G4.Core;
using BrireTo.SelmeVex.G4.Utilities;
using BrireTo.SelmeVex.LDCommon.Mvvm;
using BrireTo.SelmeVex.LDCommon.Utilities;
using Microsoft.Win32;

namespace BrireTo.SelmeVex.G4.ViewModels
{
    /// <summary>
    /// State of the firmware / options / INT-ET upgrade dialog of one meter: the file chosen for
    /// each kind, the versions it goes from and to, and the upload.
    /// </summary>
    public class UpgradeDialogViewModel : ObservableObject
    {
        /// <summary>
        /// What the chosen firmware does to the meter's version.
        /// </summary>
        public enum upgradeDirection { Unknown, Upgrade, UpgradeWithWarning, SameVersion, Downgrade, InvalidDowngrade }

        private const string RegKey = "Upgrade";

        private MeterViewModel meterViewModel;
        private string _fwFileName = string.Empty;
        private string _toFromVersions = string.Empty;
        private string _uploadButtonText = string.Empty;
        private string _resultsMessage = string.Empty;
        private bool _fwUpgChkBoxSelected;
        private bool _is831cChecked;
        private bool _allFilesDownloadedPromptVisible = true;
        /// <summary>
        /// Set for the length of Upload; while true, UploadCommand cannot execute, so a second
        /// upload cannot start on top of the first.
        /// </summary>
        private bool _uploading;

        public UpgradeDialogViewModel()
        {
            lastFirmwareFileName = RegistryAccess.Get<string>(RegKey, "LastFirmwareFile", string.Empty);
            lastOptionsFileName = RegistryAccess.Get<string>(RegKey, "LastOptionsFile", string.Empty);
            lastIntEtFileName = RegistryAccess.Get<string>(RegKey, "LastIntEtFile", string.Empty);
            // Only the firmware path is preselected; FwFileName keeps just the name part, e.g.
            // "831C_FW_2.403.sbc" from the full path.
            FilePathName = lastFirmwareFileName;
            FwFileName = Path.GetFileName(FilePathName);

            ChooseFileCommand = new DelegateCommand(ChooseFile);
            // FilePathName raises no change notice, so the code calls
            // CommandManager.InvalidateRequerySuggested after each change for this condition to be
            // asked again.
            UploadCommand = new DelegateCommand(Upload, () => !_uploading && File.Exists(FilePathName ?? string.Empty));
        }

        public void SetMeterViewModel(MeterViewModel mvm)
        {
            // Without this, FillInToFromVersions returns Unknown and Upload returns at once.
            meterViewModel = mvm;
        }

        #region Files
        public string lastFirmwareFileName { get; set; }
        public string lastOptionsFileName { get; set; }
        public string lastIntEtFileName { get; set; }

        /// <summary>
        /// Full path of the file of the selected kind.
        /// </summary>
        public string FilePathName { get; set; }

        public string FwFileName
        {
            get { return _fwFileName; }
            set { Set(ref _fwFileName, value, "FwFileName"); }
        }

        /// <summary>
        /// True when the options file is the one to upload.
        /// </summary>
        public bool optionsUpdate { get; set; }

        public bool FwUpgChkBoxSelected
        {
            get { return _fwUpgChkBoxSelected; }
            set { Set(ref _fwUpgChkBoxSelected, value, "FwUpgChkBoxSelected"); }
        }

        public bool Is831cChecked
        {
            get { return _is831cChecked; }
            set { Set(ref _is831cChecked, value, "Is831cChecked"); }
        }

        public string UploadButtonText
        {
            get { return _uploadButtonText; }
            set { Set(ref _uploadButtonText, value, "UploadButtonText"); }
        }

        public string ToFromVersions
        {
            get { return _toFromVersions; }
            set { Set(ref _toFromVersions, value, "ToFromVersions"); }
        }

        public string ResultsMessage
        {
            get { return _resultsMessage; }
            set { Set(ref _resultsMessage, value, "ResultsMessage"); }
        }

        /// <summary>
        /// The reminder that the meter's files should be downloaded before an upgrade.
        /// </summary>
        public bool AllFilesDownloadedPromptVisible
        {
            get { return _allFilesDownloadedPromptVisible; }
            set { Set(ref _allFilesDownloadedPromptVisible, value, "AllFilesDownloadedPromptVisible"); }
        }

        public void ShowAllFilesDownloadedPrompt()
        {
            AllFilesDownloadedPromptVisible = true;
        }

        public void HideAllFilesDownloadedPrompt()
        {
            AllFilesDownloadedPromptVisible = false;
        }

        public ICommand ChooseFileCommand { get; private set; }
        public ICommand UploadCommand { get; private set; }

        private void ChooseFile()
        {
            OpenFileDialog ofd = new OpenFileDialog()
            {
                Filter = "All Files (*.*)|*.*",
                FileName = Path.GetFileName(FilePathName ?? string.Empty)
            };
            // The dialog opens in the last file's folder only when that folder still exists.
            if (!string.IsNullOrEmpty(FilePathName) && Directory.Exists(Path.GetDirectoryName(FilePathName)))
                ofd.InitialDirectory = Path.GetDirectoryName(FilePathName);
            if (ofd.ShowDialog(Application.Current.MainWindow) != true)
                return;

            FilePathName = ofd.FileName;
            FwFileName = Path.GetFileName(FilePathName);
            // Versions are compared only for a firmware upload, not for an options or INT-ET file.
            if (FwUpgChkBoxSelected && !optionsUpdate)
            {
                if (FillInToFromVersions(FwFileName) == upgradeDirection.InvalidDowngrade)
                {
                    // Clearing the path keeps the upload button disabled, since File.Exists of an
                    // empty path is false.
                    FilePathName = string.Empty;
                    FwFileName = string.Empty;
                }
            }
            // Re-queries UploadCommand, which depends on FilePathName.
            CommandManager.InvalidateRequerySuggested();
        }
        #endregion

        #region Versions
        /// <summary>
        /// The version in a firmware file name, e.g. "2.403" in "831C_FW_2.403.sbc".
        /// </summary>
        private static bool TryGetVersion(string text, out double version)
        {
            version = 0;
            // Takes the first two digit runs joined by '.', ',' or '_': "FW_2_403" gives 2.403.
            // The minor part is read as a decimal fraction, so "2.5" counts as higher than
            // "2.403".
            Match m = Regex.Match(text ?? string.Empty, @"(\d+)[.,_](\d+)");
            // Invariant culture, so "2.403" parses the same whatever the user's number format.
            return m.Success && double.TryParse(m.Groups[1].Value + "." + m.Groups[2].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out version);
        }

        /// <summary>
        /// Compares the version in the firmware file name with the meter's. A lower major version
        /// cannot be loaded; a higher one cannot be undone.
        /// </summary>
        public upgradeDirection FillInToFromVersions(string fwFileName)
        {
            string meterVersion = meterViewModel?.MeterFirmwareVersion ?? string.Empty;
            // If either version cannot be read, the text is cleared and the direction is Unknown.
            if (!TryGetVersion(fwFileName, out double to) || !TryGetVersion(meterVersion, out double from))
            {
                ToFromVersions = string.Empty;
                return upgradeDirection.Unknown;
            }

            // Shown in the user's culture, e.g. "2.4 -> 2.403".
            ToFromVersions = string.Format(CultureInfo.CurrentCulture, "{0} -> {1}", from, to);
            if (to == from)
                return upgradeDirection.SameVersion;
            // Major parts are compared by Math.Floor. From 3.1 to 2.9 is InvalidDowngrade, from
            // 3.1 to 3.05 is Downgrade, from 2.9 to 3.0 is UpgradeWithWarning, and from 2.9 to
            // 2.95 is Upgrade.
            if (Math.Floor(to) < Math.Floor(from))
                return upgradeDirection.InvalidDowngrade;
            if (to < from)
                return upgradeDirection.Downgrade;
            if (Math.Floor(to) > Math.Floor(from))
                return upgradeDirection.UpgradeWithWarning;
            return upgradeDirection.Upgrade;
        }
        #endregion

        #region Upload
        /// <summary>
        /// Loads the file into the meter through SlmUpload over the meter's own link.
        /// </summary>
        private async void Upload()
        {
            if (meterViewModel == null)
                return;

            // Options takes precedence over the firmware box; with neither selected, the INT-ET
            // firmware is uploaded.
            SBCUploadType type = optionsUpdate ? SBCUploadType.Options : (FwUpgChkBoxSelected ? SBCUploadType.Firmware : SBCUploadType.IntEtFW);
            // The connection string SlmUpload takes, the one MeterViewModel.UpgradeMeter uses.
            string connect = meterViewModel.UpgradeConnectString();
            // Copied into a local before the await, so a later ChooseFile does not change the file
            // being uploaded or the one logged.
            string file = FilePathName;

            _uploading = true;
            CommandManager.InvalidateRequerySuggested();
            // The same message is sent with "finished" in the finally block, so listeners see the
            // end however the upload turns out.
            App.Messenger.NotifyColleagues<string>("831A firmware upgrade in progress", "start");
            try
            {
                // Polling is paused before the HLD lets go of the meter, so the status exchange
                // does not use the link while the upload owns it.
                meterViewModel.SuspendStatus = true;
                // As MeterViewModel.UpgradeMeter does, the tab's HLD lets go of the meter first.
                meterViewModel.ReleaseMeterToUpgrader();
                // Runs off the UI thread so the dialog stays responsive; a result of 0 counts as
                // success and any other value as failure.
                int result = await Task.Run(() => MeterViewModel.UploadNoWizard(type, connect, file, true));
                LogFile.WriteUpgradeLog($"UploadNoWizard({type}, {connect}, {file}) returned {result}", false, meterViewModel.SerialNumber);
                ResultsMessage = result == 0 ? LDCommon.Properties.Resources.GIDS_FIRMUPG_G4_SUCCESS : LDCommon.Properties.Resources.GIDS_FIRMUPG_G4_FAIL;
            }
            catch (Exception ex)
            {
                LogFile.WriteUpgradeLog($"Upload of {file} failed: {ex.Message}", false, meterViewModel.SerialNumber);
                // An exception, whether from releasing the meter or from the upload call, shows
                // the unable-to-launch text rather than the failure text.
                ResultsMessage = LDCommon.Properties.Resources.GIDS_UPGRADE_PROCESS_UNABLE_TO_LAUNCH;
            }
            finally
            {
                // Clearing the flag and re-querying in finally enables the button again after
                // success, failure or exception.
                _uploading = false;
                App.Messenger.NotifyColleagues<string>("831A firmware upgrade in progress", "finished");
                CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>
        /// Keeps the files chosen for the next upgrade.
        /// </summary>
        public void ClosingUpgrade()
        {
            // Only the selected kind's slot takes the current path, chosen in the same order as in
            // Upload; the other two keep what they held.
            if (optionsUpdate)
                lastOptionsFileName = FilePathName;
            else if (FwUpgChkBoxSelected)
                lastFirmwareFileName = FilePathName;
            else
                lastIntEtFileName = FilePathName;
            // All three paths are written every time, with null stored as empty.
            RegistryAccess.Set<string>(RegKey, "LastFirmwareFile", lastFirmwareFileName ?? string.Empty);
            RegistryAccess.Set<string>(RegKey, "LastOptionsFile", lastOptionsFileName ?? string.Empty);
            RegistryAccess.Set<string>(RegKey, "LastIntEtFile", lastIntEtFileName ?? string.Empty);
        }
        #endregion
    }
}
