/*
 * Window code-behind that creates its own progress view model, lets that view model close this
 * window, and starts the import when the window loads.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using BrireTo.Modules.ImportAuditDB.ViewModels;

namespace BrireTo.Modules.ImportAuditDB.Views
{
    public partial class ImportProgressView : Window
    {
        public ImportProgressView()
        {
            InitializeComponent();

            ImportProgressViewModel vm = new ImportProgressViewModel();
            DataContext = vm;
            // The view model runs and finishes the import itself, so it is given a way to close
            // this window.
            vm.CloseAction = () =>
            {
                Close();
            };
            // The import starts once the window is shown.
            Loaded += (s, e) => vm.LoadedCommand.Execute(null);
        }
    }
}
