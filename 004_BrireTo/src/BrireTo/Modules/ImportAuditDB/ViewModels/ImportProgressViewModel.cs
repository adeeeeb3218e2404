/*
 * Runs the audit database import on a background thread once the view has loaded, shows its
 * progress text through ProgressStatus, and closes the view when the import ends, recording in
 * App.ImportSucceeded whether it completed. OnLoaded starts the work and creates _cts, which
 * OnCancel later signals. Cancel asks the running import to stop and closes the view at once,
 * without waiting for the import. Closing goes through CloseAction, which the owning view
 * supplies.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using BrireTo.SelmeVex.LDCommon.Mvvm;
using BrireTo.Modules.VelbeLix;

namespace BrireTo.Modules.ImportAuditDB.ViewModels
{
    public class ImportProgressViewModel : ObservableObject
    {
        #region Private Member Variables
        private string _progressStatus = "Importing AUDit database...";
        private CancellationTokenSource _cts;
        private bool _canCancel;
        private DelegateCommand _cancelCommand;
        private DelegateCommand _loadedCommand;
        #endregion Private Member Variables

        #region Action Methods

        public Action CloseAction { get; set; }

        #endregion Action Methods

        #region Binding Properties

        public string ProgressStatus
        {
            get { return _progressStatus; }
            set { Set(ref _progressStatus, value, nameof(ProgressStatus)); }
        }
        #endregion Binding Properties

        #region Constructors
        public ImportProgressViewModel() : base()
        {
            // Read once at construction, so later changes to App.CanCancel do not reach this
            // instance; CancelCommand's can-execute check reads this value.
            CanCancel = App.CanCancel;
        }

        #endregion Constructors

        #region Helper Methods
        // send progress updates to the UI 
        private void ReportProgress(string status)
        {
            ProgressStatus = status;
        }

        /// <summary>
        /// The cancellation source exists only after this runs; cancelling before that only closes
        /// the view.
        /// </summary>
        private async Task OnLoadedAsync()
        {
            _cts = new CancellationTokenSource();

            // set up a progress method to get updates
            IProgress<string> progress = new Progress<string>(s => ProgressStatus = s);

            await new AuditImport().ImportAuditDatabaseAsync(App.AuditDbFile, progress, _cts.Token).ConfigureAwait(false);
        }
        #endregion Helper Methods

        #region Properties
        public bool CanCancel
        {
            get { return _canCancel; }
            set { Set(ref _canCancel, value, nameof(CanCancel)); }
        }

        /// <summary>
        /// Created on first access and then reused, so bindings and callers share one command
        /// instance.
        /// </summary>
        public DelegateCommand CancelCommand => _cancelCommand ?? (_cancelCommand = new DelegateCommand(
            () => OnCancel(),
            () => CanCancel));

        private void OnCancel()
        {
            // signal a cancellation request
            _cts?.Cancel();

            // close the progress view
            CloseAction?.Invoke();
        }

        public DelegateCommand LoadedCommand =>
            _loadedCommand ?? (_loadedCommand = new DelegateCommand(() => OnLoaded(), () => true));

        // issue commands when the view has loaded
        private void OnLoaded()
        {
            // start work in the background
            Task.Run(() => OnLoadedAsync()).ContinueWith(t =>
            {
                // Only a normal finish counts as success; a faulted or cancelled import leaves the
                // flag false.
                App.ImportSucceeded = t.Status == TaskStatus.RanToCompletion;
                if (t.IsFaulted)
                    Console.Error.WriteLine(t.Exception.GetBaseException().Message);

                // close the view
                Application.Current.Dispatcher.Invoke(() => CloseAction?.Invoke());
            });
        }
        #endregion Properties
    }
}
