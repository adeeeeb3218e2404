/*
 * Lets the user save a base64-encoded PDF body to a file picked in a save dialog, with all the
 * work run on the main window's dispatcher. The folder last saved to is kept in the Options
 * registry area under the key given to the constructor, so each instance remembers its own folder.
 * Any failure is shown to the user in a message box instead of being thrown.
 */
using System;
using System.Windows;
using Microsoft.Win32;
using System.IO;
using System.Diagnostics;

using BrireTo.SelmeVex.G4.Dialogs;
using BrireTo.SelmeVex.G4.Utilities;
using BrireTo.SelmeVex.LDCommon.Utilities;

namespace BrireTo.SelmeVex.G4.Core
{
    public class SavePDFBridge
    {
        private string _directoryKey;

        public SavePDFBridge(string directoryKey)
        {
            _directoryKey = directoryKey;
        }

        public void SavePDF(String body, String name)
        {
            // Invoke is synchronous, so SavePDF returns only after the dialog and the save finish,
            // whichever thread calls it.
            MainWindow.staticMainWindow.Dispatcher.Invoke(new Action(() =>
            {
                try
                {
                    // A stored folder that no longer exists falls back to App.DefAudCalFilePath,
                    // while an empty value is passed through unchanged.
                    string initDirVal = RegistryAccess.Get<String>("Options", _directoryKey, "");
		            if (initDirVal != "" && !Directory.Exists(initDirVal))
		                initDirVal = App.DefAudCalFilePath;

					// Configure save file dialog box
					Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog();
					dlg.Filter = "PDF (*.pdf)|*.pdf";
					dlg.FileName = name;
					dlg.DefaultExt = "*.pdf"; // Default file extension
                    dlg.AddExtension = true;
                    dlg.OverwritePrompt = true;
                    dlg.InitialDirectory = initDirVal;

					// Show save file dialog box
					Nullable<bool> result = dlg.ShowDialog(MainWindow.staticMainWindow);

					// Process save file dialog box results
					if (result == true)
					{
                        // The folder is remembered before the body is decoded and written, so it
                        // stays stored even if either of those steps then fails.
                        RegistryAccess.Set<string>("Options", _directoryKey, System.IO.Path.GetDirectoryName(dlg.FileName));
						// A body that is not valid base64 throws FormatException here, and the
						// catch below reports it as a failed save.
						byte[] bytes = System.Convert.FromBase64String(body);

						using (Stream myStream = dlg.OpenFile())
						{
							myStream.Write(bytes, 0, bytes.Length);
							myStream.Close();
						}

						if (MsgBox.Show(String.Format(LDCommon.Properties.Resources.GIDS_OpenFileNow, name), "", MessageBoxButton.YesNo,
                                MessageBoxImage.None, MessageBoxResult.None, WindowStyle.None, MsgBox.DontShowList.ShowAlways) == MessageBoxResult.Yes)
						{
							Process.Start(dlg.FileName);
						}
					}
				}
				catch (Exception ex)
				{
					MsgBox.Show(LDCommon.Properties.Resources.GIDS_FAILED_TO_SAVE + ":" + ex.Message, "", MessageBoxButton.OK, MessageBoxImage.None,
                            MessageBoxResult.None, WindowStyle.None, MsgBox.DontShowList.ShowAlways);
				}
			}));
        }
    }
}
