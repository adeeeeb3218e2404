using System;
using System.Threading.Tasks;
using BrireTo.SelmeVex.G4.Utilities;
using BrireTo.SelmeVex.G4.ViewModels;
using Xunit;

namespace BrireTo.Tests.G4.AudCal
{
    /// <summary>
    /// The import dialog's OK command and the way G4 runs the importer and reads its result.
    /// </summary>
    public class ImportAuditDbDlgTests
    {
        [Fact]
        public void ImportIsOfferedOnceTheAuditDatabaseIsNamed()
        {
            // The dialog always imports into the default AudCal database (UseDefault: it has no
            // control for another folder).
            var viewModel = new ImportAuditDbDlgViewModel();
            Assert.False(viewModel.ImportCommand.CanExecute(null));

            viewModel.AuditFilePath = @"C:\AUDit\AUDit.mdb";
            Assert.True(viewModel.ImportCommand.CanExecute(null));

            viewModel.AuditFilePath = " ";
            Assert.False(viewModel.ImportCommand.CanExecute(null));
        }

        [Fact]
        public async Task TheImportersExitCodeAndOutputComeBack()
        {
            CommandLineApp.ProcessResult result = await CommandLineApp.RunProccessAsync("/bin/sh", "-c \"echo imported; echo failed 1>&2; exit 3\"");

            Assert.True(result.Completed);
            Assert.Equal(3, result.ExitCode);
            Assert.Equal("imported", result.Output.Trim());
            Assert.Equal("failed", result.Error.Trim());

            // A program that cannot start is an error, which LaunchImportAuditDB reports as -1.
            await Assert.ThrowsAsync<InvalidOperationException>(() => CommandLineApp.RunProccessAsync("/nonexistent/ImportAuditDB.exe", "-db \"x.mdb\" "));
        }
    }
}
