/*
 * Creates its own view model as DataContext and gives it a CloseAction, so the view model can
 * close this window.
 */
using BrireTo.SelmeVex.G4.ViewModels;
using System.Windows;

namespace BrireTo.SelmeVex.G4.Dialogs
{
    public partial class ImportAuditDbDlg : Window
    {
        public ImportAuditDbDlg()
        {
            InitializeComponent();

            ImportAuditDbDlgViewModel viewModel = new ImportAuditDbDlgViewModel();
            DataContext = viewModel;
            viewModel.CloseAction = () => { this.Close(); };
        }
    }
}
