/*
 * CreateViewModel builds an XlsxFileViewModel for a spreadsheet path, adds it to the main window's
 * MeterCollection and selects it. The main window view model is supplied once through the
 * constructor.
 */
using System;
using System.Windows;
using BrireTo.SelmeVex.G4.ViewModels;
using BrireTo.SelmeVex.G4.Dialogs;
using BrireTo.SelmeVex.LDCommon.Properties;

namespace BrireTo.SelmeVex.G4.Models
{
    public class XlsxFileModel : BaseFileModel
    {
        private MainWindowViewModel mainWindowViewModel;
        private string _fileName = "";

        public void CreateViewModel(string filename)
        {
            _fileName = filename;
            try
            {
                // Any failure while building or adding the view model is caught below and shown in
                // a message box.
                XlsxFileViewModel viewModel = new XlsxFileViewModel(filename, filename, 0, this);

                string tip = filename;
                // If the file name cannot be extracted, the tooltip keeps the full path.
                try
                {
                    tip = System.IO.Path.GetFileName(filename);
                }
                catch { }

                viewModel.ToolTipText = tip;
                mainWindowViewModel.MeterCollection.Add(viewModel );
                // The index is read after Add, so it selects the new entry.
                mainWindowViewModel.SelectedIndex = mainWindowViewModel.MeterCollection.IndexOf(viewModel);
            }
            catch (Exception ex)
            {
                MsgBox.Show(String.Format(LDCommon.Properties.Resources.GIDS_ERROR_SOFTWARE_COMPONENT, 8711) + ex.Message, "", MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None, System.Windows.WindowStyle.None, MsgBox.DontShowList.ShowAlways);
            }
        }

        public XlsxFileModel(MainWindowViewModel mainWindVM)
        {
            mainWindowViewModel = mainWindVM;
        }
    }
}
