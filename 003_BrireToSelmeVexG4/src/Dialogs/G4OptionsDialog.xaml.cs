/*
 * Shows and edits the G4 application options, which are kept in the registry and mirrored in
 * static fields on App and MainWindow. The constructor copies stored values into the controls and
 * falls back to defaults for missing keys. It also shows or hides the spectrogram section
 * depending on the license type. btnSave_Click checks the AudCal path, writes every setting back,
 * creates the default folders, applies a changed color theme, shows a restart notice and closes.
 * The Browse and Restore handlers only change the text boxes and the App fields; the registry is
 * written only by Save, apart from the clear-size, clear-dialogs and backup-sync actions.
 */
using System;
using System.Windows;
using BrireTo.SelmeVex.LDCommon.Core;
using BrireTo.SelmeVex.LDCommon.Utilities;
using System.IO;
using Microsoft.Win32;
using Application = System.Windows.Application;
using System.Windows.Controls;
using BrireTo.SelmeVex.G4.ViewModels;
using Syncfusion.Windows.Tools.Controls;
using System.Text.RegularExpressions;
using System.Windows.Input;
using BrireTo.SelmeVex.G4.Core;
using BrireTo.SelmeVex.G4.Utilities;

namespace BrireTo.SelmeVex.G4.Dialogs
{
    /// <summary>
    /// Interaction logic for G4OptionsDialog.xaml
    /// </summary>
    public partial class G4OptionsDialog : Window
    {
        /// <summary>
        /// Theme that was in effect when the dialog opened; Save writes the registry and calls
        /// SetColorTheme only when the chosen radio button differs from it.
        /// </summary>
        private ColorTheme orgColorTheme;

        public G4OptionsDialog()
        {
            InitializeComponent();
            tbLdbinFileName.Text = RegistryAccess.Get<string>("Options", "DefaultSaveFileName",App.FileNamePattern).ToString();
            tbStartingPort.Text = RegistryAccess.Get<string>("Options", "StartingPort","2508").ToString();
            tbFileSaveLocation.Text = RegistryAccess.Get<string>("Options", "DownloadFileSaveFolder",App.DefFilesPath).ToString(); 
            tbXlsFileSaveLocation.Text = RegistryAccess.Get<string>("Options", "XlsxFileSaveFolder",App.DefXlsFilePath).ToString();

            // Stored as the strings "true"/"false" (Save writes the same form); the comparison
            // ignores case, and any other stored text leaves the box unchecked.
            var promptToDeleteChecked = RegistryAccess.Get("Options", "PromptToDeleteFiles", "false");
            cbxPromptToDeleteMeterFiles.IsChecked = promptToDeleteChecked.ToLower() == "true";

            // Read from the AudioPlayerDialog key rather than Options, defaulting to true; Save
            // writes it back to the same key.
            var AmplifySoundRecord = RegistryAccess.Get<bool>("AudioPlayerDialog", "AmplifySoundRecord",true);
            cbAmplifySoundRecord.IsChecked = AmplifySoundRecord;

            var theme = RegistryAccess.Get<string>("Options", "ColorTheme", ColorTheme.Light.ToString());

            EnableAudCal.IsChecked = RegistryAccess.Get<bool>("Options", "EnableAudCal", false);
            AutoOpenAudCalTab.IsChecked = RegistryAccess.Get<bool>("Options", "AutoOpenAudCalTab", false);
            AutoSyncAudCalData.IsChecked = RegistryAccess.Get<bool>("Options", "AutoSyncAudCalData", true);

            TrimRecords.IsChecked = RegistryAccess.Get<bool>("Options", "TrimMeterDB", false);
            // An empty default leaves the box blank; Save deletes the value again when the box is
            // blank or not an integer.
            TrimThreshold.Text = RegistryAccess.Get<string>("Options", "TrimOlderThan", "");

            NotifyAudCalDue.IsChecked = RegistryAccess.Get<bool>("Options", "NotifyOfCalDue", false);
            NotifyWindow.Text = RegistryAccess.Get<string>("Options", "NotificationWindow", "");

            // The fallback is whatever text the control already holds, so with no stored value the
            // box keeps its initial content.
            AudCalDBPath.Text = RegistryAccess.Get<string>("Options", "AudCalDataPath", AudCalDBPath.Text);

            // Only the exact string "Dark" selects the dark theme; a missing or unknown value
            // selects Light.
            if (theme == ColorTheme.Dark.ToString())
            {
                rbDarkColorTheme.IsChecked = true;
                rbLightColorTheme.IsChecked = false;
                orgColorTheme = ColorTheme.Dark;
            }
            else
            {
                rbDarkColorTheme.IsChecked = false;
                rbLightColorTheme.IsChecked = true;
                orgColorTheme = ColorTheme.Light;
            }

            // Setting IsChecked in code does not raise the Click handlers below, so the min/max
            // boxes are enabled or disabled here directly; the sequence leaves Automatic selected
            // and Manual cleared.
            if (RegistryAccess.Get<bool>("Options", "AutoSpectrogramScaling",true))
            {
                this.rbScaleManually.IsChecked = true;
                this.rbScaleAutomatically.IsChecked = true;
                this.rbScaleManually.IsChecked = false;
                this.tbOptionMaxVal.IsEnabled = false;
                this.tbOptionMinVal.IsEnabled = false;
            }
            else
            {
                string maxScaleText = RegistryAccess.Get<string>("Options", "SpectrogramMaxScale", "100");
                // A stored but empty value falls back to 100 (max) and 0 (min); the text is not
                // checked to be numeric here or on Save.
                if (string.IsNullOrEmpty(maxScaleText))
                {
                    maxScaleText = "100";
                }

                string minScaleText = RegistryAccess.Get<string>("Options", "SpectrogramMinScale", "0");
                if (string.IsNullOrEmpty(minScaleText))
                {
                    minScaleText = "0";
                }

                this.tbOptionMaxVal.Text = maxScaleText.ToString();
                this.tbOptionMinVal.Text = minScaleText.ToString();
                // Mirror of the branch above: the sequence ends with Manual selected and Automatic
                // cleared.
                this.rbScaleAutomatically.IsChecked = true;
                this.rbScaleManually.IsChecked = true;
                this.rbScaleAutomatically.IsChecked = false;

                this.tbOptionMaxVal.IsEnabled = true;
                this.tbOptionMinVal.IsEnabled = true;
            }

            // The spectrogram options are shown only for the HVM and Eval license types; every
            // other value collapses these four elements.
            if (MainWindowViewModel.HvmLicenseValid == LicenseType.HVM || MainWindowViewModel.HvmLicenseValid == LicenseType.Eval)
            {
                SpectraSEP.Visibility = Visibility.Visible;
                SpectraTB.Visibility = Visibility.Visible;
                rbScaleAutomatically.Visibility = Visibility.Visible;
                SpectraSP.Visibility = Visibility.Visible;
            }
            else
            {
                SpectraSEP.Visibility = Visibility.Collapsed;
                SpectraTB.Visibility = Visibility.Collapsed;
                rbScaleAutomatically.Visibility = Visibility.Collapsed;
                SpectraSP.Visibility = Visibility.Collapsed;
            }
            // These three come from the in-memory App values rather than being read from the
            // registry here.
            tbAudioFileNameTemplate.Text = App.AudioFileNamePattern;
            tbAudioInFolder.Text = App.AudioInputFileFolder;
            tbAudioOutFolder.Text = App.AudioOutputFileFolder;

            Title = LDCommon.Properties.Resources.GIDS_SLM_UTILITY_G4_OPTIONS;
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            // Trimmed first so both the directory check and the saved registry value use the
            // trimmed path.
            AudCalDBPath.Text = AudCalDBPath.Text.Trim();
            if (!string.IsNullOrEmpty(AudCalDBPath.Text))
            {
                // For "C:\Data\cal.ldaud" this checks "C:\Data". A root path such as "C:\" yields
                // null, and Directory.Exists(null) is false, so the warning is shown.
                string sDir = Path.GetDirectoryName(AudCalDBPath.Text);
                if (!Directory.Exists(sDir))
                {
                    MsgBox.Show(LDCommon.Properties.Resources.GIDS_AudCalDBLocationWarning,
                        LDCommon.Properties.Resources.GIDS_INVALID_PATH,
                        MessageBoxButton.OK,
                        MessageBoxImage.None,
                        MessageBoxResult.None,
                        WindowStyle.None,
                        MsgBox.DontShowList.ShowAlways);
                    // Nothing has been saved yet at this point; the dialog stays open so the path
                    // can be corrected.
                    return;
                }
            }

            //Add "\" to FilesSaveLocation to ensure that the we open the right folder(and not the containing folder). 
            tbFileSaveLocation.Text =
                tbFileSaveLocation.Text.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;

            //Add "\" to FilesLocation to ensure that the we open the right folder(and not the containing folder). 
            tbXlsFileSaveLocation.Text =
                tbXlsFileSaveLocation.Text.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;

            // An exception ends the block early: values written before it stay in the registry and
            // later ones are skipped. The restart notice and Close below still run.
            try
            {
                RegistryAccess.Set("Options", "DefaultSaveFileName", tbLdbinFileName.Text);
                RegistryAccess.Set("Options", "DownloadFileSaveFolder", tbFileSaveLocation.Text);
                RegistryAccess.Set("Options", "XlsxFileSaveFolder", tbXlsFileSaveLocation.Text);
                RegistryAccess.Set("Options", "StartingPort", tbStartingPort.Text);

                App.FileNamePattern = tbLdbinFileName.Text;
                App.DefFilesPath = tbFileSaveLocation.Text;
                App.DefXlsFilePath = tbXlsFileSaveLocation.Text;
                // Plain concatenation relies on the trailing separator added above, for example
                // "D:\Files\" becomes "D:\Files\ldbin\".
                App.DefLdbinFilePath = App.DefFilesPath + "ldbin\\";
                App.DefHvmFilePath = App.DefFilesPath + "hvm\\";
                App.DefSlmdlFilePath = App.DefFilesPath + "slmdl\\";

                // Only the base, ldbin, xlsx and hvm folders are created here; the slmdl path is
                // assigned but not created.
                if (!Directory.Exists(App.DefFilesPath))
                {
                    Directory.CreateDirectory(App.DefFilesPath);
                }
                if (!Directory.Exists(App.DefLdbinFilePath))
                {
                    Directory.CreateDirectory(App.DefLdbinFilePath);
                }
                if (!Directory.Exists(App.DefXlsFilePath))
                {
                    Directory.CreateDirectory(App.DefXlsFilePath);
                }
                if (!Directory.Exists(App.DefHvmFilePath))
                {
                    Directory.CreateDirectory(App.DefHvmFilePath);
                }
                // Overwrites MainWindow's remembered last-used folders with the new defaults.
                MainWindow.lastLdbinFilePath = App.DefLdbinFilePath;
                MainWindow.lastHvmFilePath = App.DefHvmFilePath;
                MainWindow.lastXlsxFilePath = App.DefXlsFilePath;
                MainWindow.lastSlmdlFilePath = App.DefSlmdlFilePath;

                // IsChecked.Value requires a non-null IsChecked; later settings use "?? false"
                // instead.
                RegistryAccess.Set<string>("Options", "PromptToDeleteFiles",
                    this.cbxPromptToDeleteMeterFiles.IsChecked.Value ? "true" : "false");
                RegistryAccess.Set<bool>("AudioPlayerDialog", "AmplifySoundRecord",
                    this.cbAmplifySoundRecord.IsChecked.Value);

                // Min and max are saved only when Manual is selected; choosing Automatic writes
                // only the flag and leaves the earlier min/max values in the registry.
                if (this.rbScaleManually.IsChecked.Value)
                {
                    RegistryAccess.Set<bool>("Options", "AutoSpectrogramScaling", false);
                    RegistryAccess.Set<string>("Options", "SpectrogramMaxScale", this.tbOptionMaxVal.Text);
                    RegistryAccess.Set<string>("Options", "SpectrogramMinScale", this.tbOptionMinVal.Text);
                }
                else
                {
                    RegistryAccess.Set<bool>("Options", "AutoSpectrogramScaling", true);
                }

                // Only used inside the branches below, which take effect solely when the theme
                // selection changed since the dialog opened.
                var _App = Application.Current as App;
                if (rbDarkColorTheme.IsChecked == true)
                {
                    if (orgColorTheme != ColorTheme.Dark)
                    {
                        RegistryAccess.Set<string>("Options", "ColorTheme", ColorTheme.Dark.ToString());
                        orgColorTheme = ColorTheme.Dark;
                        _App.SetColorTheme(orgColorTheme);
                    }
                }
                else
                {
                    if (orgColorTheme != ColorTheme.Light)
                    {
                        RegistryAccess.Set<string>("Options", "ColorTheme", ColorTheme.Light.ToString());
                        orgColorTheme = ColorTheme.Light;
                        _App.SetColorTheme(orgColorTheme);
                    }
                }

                // Each audio setting is written to the registry and also copied to its App field,
                // so the running app sees it at once.
                RegistryAccess.Set<string>("Options", "DefaultAudioSaveFileName", tbAudioFileNameTemplate.Text);
                App.AudioFileNamePattern = tbAudioFileNameTemplate.Text;

                RegistryAccess.Set<string>("Options", "DefaultAudioInputFolder",tbAudioInFolder.Text);
                App.AudioInputFileFolder = tbAudioInFolder.Text;

                RegistryAccess.Set<string>("Options", "DefaultAudioSaveFolder", tbAudioOutFolder.Text);
                App.AudioOutputFileFolder = tbAudioOutFolder.Text;

                RegistryAccess.Set<bool>("Options", "EnableAudCal", EnableAudCal.IsChecked ?? false);
                // EnableAudCal is also pushed to the main view model immediately, unlike the other
                // AudCal settings, which are only stored.
                MainWindow.mainWindowViewModel.EnableAudCal = EnableAudCal.IsChecked ?? false;

                RegistryAccess.Set<bool>("Options", "AutoOpenAudCalTab", AutoOpenAudCalTab.IsChecked ?? false);
                // The constructor's default for this is true, but a null check state is saved as
                // false.
                RegistryAccess.Set<bool>("Options", "AutoSyncAudCalData", AutoSyncAudCalData.IsChecked ?? false);

                RegistryAccess.Set<bool>("Options", "TrimMeterDB", TrimRecords.IsChecked ?? false);
                int iTrimVal;
                // Int32.TryParse accepts surrounding whitespace and signs: " 30 " stores "30",
                // "-5" stores "-5", and "abc" or "" deletes the value. iTrimVal is reused below
                // for the notification window.
                if (!string.IsNullOrEmpty(TrimThreshold.Text) && Int32.TryParse(TrimThreshold.Text, out iTrimVal))
                {
                    RegistryAccess.Set<string>("Options", "TrimOlderThan", iTrimVal.ToString());
                }
                else
                    RegistryAccess.DeleteSubkeyValue("Options", "TrimOlderThan");

                RegistryAccess.Set<bool>("Options", "NotifyOfCalDue", NotifyAudCalDue.IsChecked ?? false);
                if (!string.IsNullOrEmpty(NotifyWindow.Text) && Int32.TryParse(NotifyWindow.Text, out iTrimVal))
                {
                    RegistryAccess.Set<string>("Options", "NotificationWindow", iTrimVal.ToString());
                }
                else
                    RegistryAccess.DeleteSubkeyValue("Options", "NotificationWindow");

                // Saved even when empty; the directory check at the top of the method is skipped
                // for an empty path.
                RegistryAccess.Set<string>("Options", "AudCalDataPath", AudCalDBPath.Text);
            }
            catch (Exception ex)
            {
                MsgBox.Show($"Exception occurred while writing G4 Options to Registry: [{ex.ToString()}]", "",
                    MessageBoxButton.OK,
                    MessageBoxImage.None,
                    MessageBoxResult.None,
                    WindowStyle.None,
                    MsgBox.DontShowList.ShowAlways);
            }

            // Shown after both a successful save and a caught exception, just before the dialog
            // closes.
            MsgBox.Show(LDCommon.Properties.Resources.GIDS_OPTIONS_SETTINGS_NEED_RESTART, LDCommon.Properties.Resources.GIDS_INFO,
                MessageBoxButton.OK,
                MessageBoxImage.Information, MessageBoxResult.None, WindowStyle.None, MsgBox.DontShowList.ShowAlways);

            this.Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
        private void btnBrowseLdbin_Click(object sender, RoutedEventArgs e)
        {
            // BrowseFolders returns the same TextBox it was given, so this assignment leaves the
            // field unchanged; the dialog starts in the ldbin folder.
            tbFileSaveLocation = BrowseFolders(App.DefLdbinFilePath, tbFileSaveLocation);     
        }
        private void btnBrowseXls_Click(object sender, RoutedEventArgs e)
        {
            tbXlsFileSaveLocation = BrowseFolders(App.DefXlsFilePath, tbXlsFileSaveLocation);
        }
        private void btnCmdLineBrowseLdbin_Click(object sender, RoutedEventArgs e)
        {
            // Also starts browsing from the ldbin folder, which matches the default audio input
            // folder set by the Restore buttons.
            tbAudioInFolder = BrowseFolders(App.DefLdbinFilePath, tbAudioInFolder);
        }

        private void btnBrowseAudioFolder_Click(object sender, RoutedEventArgs e)
        {
            tbAudioOutFolder = BrowseFolders(App.DefLdbinFilePath, tbAudioOutFolder);
        }

        /// <summary>
        /// Shows a folder picker starting at selectedPath. On OK the chosen folder, passed through
        /// MappedDriveResolver.ResolveToUNC, replaces the box's text; on cancel the text is kept.
        /// </summary>
        private System.Windows.Controls.TextBox BrowseFolders(string selectedPath, System.Windows.Controls.TextBox txtBoxContents)
        {
            System.Windows.Forms.FolderBrowserDialog folderDialog = new System.Windows.Forms.FolderBrowserDialog();
            folderDialog.SelectedPath = selectedPath;
            // Compares the DialogResult enum's name, so only the OK button counts as acceptance.
            if (folderDialog.ShowDialog().ToString() == "OK")
            {
                txtBoxContents.Text = MappedDriveResolver.ResolveToUNC(folderDialog.SelectedPath);
            }
            return txtBoxContents;
        }

        /// <summary>
        /// Resets the App path fields in memory only; nothing reaches the registry unless Save is
        /// pressed later. Cancel does not undo these assignments.
        /// </summary>
        private void btnRestore_Click(object sender, RoutedEventArgs e)
        {
            App.DefAppPath = App.ConstDefAppPath;
            App.DefFilesPath = App.ConstDefFilesPath;
            App.DefFileNamePattern = App.ConstDefFileNamePattern;
            App.DefLdbinFilePath = App.DefFilesPath + "ldbin\\";
            App.DefHvmFilePath = App.DefFilesPath + "hvm\\";
            App.DefSlmdlFilePath = App.DefFilesPath + "slmdl\\";
            // The xlsx and audio folders are rebuilt under the constant files path, e.g.
            // "<files>\xlsx\".
            App.DefXlsFilePath = App.DefFilesPath + "xlsx\\";
            App.DefAudioInputFolder = App.DefFilesPath + "ldbin\\";
            App.DefAudioOutputFolder = App.DefFilesPath + "SoundRecords\\";

            App.FileNamePattern = App.DefFileNamePattern;

            // Only the file name and the two save-location boxes are refreshed; the audio boxes
            // keep their text.
            tbLdbinFileName.Text = App.DefFileNamePattern;
            tbFileSaveLocation.Text = App.DefFilesPath;
            tbXlsFileSaveLocation.Text = App.DefXlsFilePath;
        }
        /// <summary>
        /// Resets the audio name pattern and folders, applying them to App at once and to the text
        /// boxes; the registry changes only if Save is pressed.
        /// </summary>
        private void btnRestoreCmdLine_Click(object sender, RoutedEventArgs e)
        {
            App.DefFileNamePattern = App.ConstDefFileNamePattern;
            App.DefAudioFileNamePattern = App.ConstDefAudioFileNamePattern;
            App.DefAudioInputFolder = App.ConstDefFilesPath + "ldbin\\";
            App.DefAudioOutputFolder = App.ConstDefFilesPath + "SoundRecords\\";

            App.AudioInputFileFolder = App.DefAudioInputFolder;
            App.AudioOutputFileFolder = App.DefAudioOutputFolder;
            App.AudioFileNamePattern = App.DefAudioFileNamePattern;
            tbAudioFileNameTemplate.Text = App.DefAudioFileNamePattern;
            tbAudioInFolder.Text = App.DefAudioInputFolder;
            tbAudioOutFolder.Text = App.DefAudioOutputFolder;
        }

        private void btnRestoreCom_Click(object sender, RoutedEventArgs e)
        {
            // Only the box changes; the port is stored when Save is pressed.
            tbStartingPort.Text = "2508";
        }

        private void tbLdbinFileName_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            // Marking the event handled cancels the typed text, so characters rejected by
            // FileNameTextAllowed never reach the box.
            e.Handled = !FileNameTextAllowed(e.Text);
        }

        /// <summary>
        /// Returns true when the text has only letters, digits, underscore, dot, '#', '$' or space.
        /// "Log_01.#" passes and "a/b" fails; null returns false, while an empty string passes
        /// because the pattern finds nothing to match.
        /// </summary>
        public static bool FileNameTextAllowed(string text)
        {
            bool res = false;
            if (text != null)
            {
                System.Text.RegularExpressions.Regex disallowedChars = new System.Text.RegularExpressions.Regex("[^A-Za-z0-9_.#$ ]+");
                res = !disallowedChars.IsMatch(text);
            }
            return res;
        }

        private void rbScaleManually_Click(object sender, RoutedEventArgs e)
        {
            // Click fires only for user clicks, so this handler and the next keep the min/max
            // boxes in step with the selection after the constructor has set them.
            if (this.rbScaleManually.IsChecked.Value)
            {
                this.tbOptionMaxVal.IsEnabled = true;
                this.tbOptionMinVal.IsEnabled = true;

                this.tbOptionMaxVal.Focusable = true;
                this.tbOptionMinVal.Focusable = true;
            }
        }

        private void rbScaleAutomatically_Click(object sender, RoutedEventArgs e)
        {
            // Disabling and making the boxes non-focusable keeps them out of keyboard navigation
            // while automatic scaling is chosen.
            if (this.rbScaleAutomatically.IsChecked.Value)
            {
                this.tbOptionMaxVal.IsEnabled = false;
                this.tbOptionMinVal.IsEnabled = false;

                this.tbOptionMaxVal.Focusable = false;
                this.tbOptionMinVal.Focusable = false;
            }
        }

        private void btnClearNoShowDialogs_Click(object sender, RoutedEventArgs e)
        {
            // Takes effect at once, independent of Save. The button is then disabled, so it can be
            // used once per opening of the dialog.
            RegistryAccess.DeleteAllSubkeys(@"HideDialogs", "");
            btnClearNoShowDialogs.IsEnabled=false;
        }

        private void btnClearSize_Click(object sender, RoutedEventArgs e)
        {
            // Written immediately, independent of Save or Cancel: the flag is set and the stored
            // window size becomes 1022 x 650.
            App.bResetSize = true;
            RegistryAccess.Set<int>("Position", "Width", 1022);
            RegistryAccess.Set<int>("Position", "Height", 650);            
        }

        private void MenuImportAuditDatabase_Click(object sender, RoutedEventArgs e)
        {
            // Hands the import to MainWindow's static method; the dialog itself does nothing
            // further.
            MainWindow.ImportAuditDatabase();
        }

        private void BrowseAudCalDBPath_Click(object sender, RoutedEventArgs e)
        {
            // A save dialog is used so a file that does not yet exist can be named.
            // OverwritePrompt is off, so picking an existing file is accepted without a warning.
            Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog();
            // The proposed file name comes from the stored registry value, while the starting
            // folder below comes from the text box.
            dlg.FileName = Path.GetFileName(RegistryAccess.Get<string>("Options", "AudCalDataPath", ""));
            dlg.Title = LDCommon.Properties.Resources.GIDS_AudCalSetDBLocation;
            dlg.Filter = "AudCal Data File (*.ldaud)|*.ldaud";
            dlg.DefaultExt = "*.ldaud";
            dlg.AddExtension = true;
            dlg.OverwritePrompt = false;

            if (!string.IsNullOrEmpty(AudCalDBPath.Text))
            {
                dlg.InitialDirectory = Path.GetDirectoryName(AudCalDBPath.Text);
            }

            var res = dlg.ShowDialog(this);

            // ShowDialog returns bool?; only an explicit true updates the box, and the new path is
            // persisted only by Save.
            if (res == true)
            {
                AudCalDBPath.Text = dlg.FileName;
            }
        }

        private void SyncWithBackup(object sender, RoutedEventArgs e)
        {
            PickBackFileAndSync();
        }

        /// <summary>
        /// Lets the user pick a backup .ldaud file, existing or new, since the overwrite prompt is
        /// off. The sync then runs immediately through the main view model, independent of Save and
        /// Cancel.
        /// </summary>
        public void PickBackFileAndSync()
        {
            Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog();
            dlg.Title = LDCommon.Properties.Resources.GIDS_AudCalSelectBackupToSync;
            dlg.Filter = "AudCal Data File (*.ldaud)|*.ldaud";
            dlg.DefaultExt = "*.ldaud";
            dlg.AddExtension = true;
            dlg.OverwritePrompt = false;
            var res = dlg.ShowDialog(this);

            if (res == true)
            {
                MainWindow.mainWindowViewModel.SyncWithBackup(dlg.FileName);
            }
        }
    }
}
