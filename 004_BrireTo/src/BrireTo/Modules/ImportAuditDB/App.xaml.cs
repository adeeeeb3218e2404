using System;
using System.Windows;
using BrireTo.Modules.ImportAuditDB.Views;

namespace BrireTo.Modules.ImportAuditDB
{
    /// <summary>
    /// ImportAuditDB.exe -db "&lt;AUDit database&gt;": shows the import progress and exits with 0 when
    /// the import succeeded, ImportArguments.ImportFailed when it failed or was cancelled, and
    /// ImportArguments.BadArguments when no database was given.
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// The AUDit database named by -db.
        /// </summary>
        public static string AuditDbFile { get; private set; }

        /// <summary>
        /// Whether the progress window offers Cancel.
        /// </summary>
        public static bool CanCancel { get; } = true;

        /// <summary>
        /// Set by the progress window's view model when the import has run to its end.
        /// </summary>
        public static bool ImportSucceeded { get; set; }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            if (!ImportArguments.TryParse(e.Args, out string auditDbFile, out string error))
            {
                Console.Error.WriteLine(error);
                Shutdown(ImportArguments.BadArguments);
                return;
            }
            AuditDbFile = auditDbFile;

            new ImportProgressView().ShowDialog();

            Shutdown(ImportSucceeded ? ImportArguments.Success : ImportArguments.ImportFailed);
        }
    }
}
