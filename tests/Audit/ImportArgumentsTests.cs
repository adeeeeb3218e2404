/*
 * Checks how ImportArguments.TryParse reads the argument array. A -db flag followed by a path
 * gives that path and no error. A flag with no path, or a path with no flag, gives false, a null
 * file and an error that contains the Usage text.
 */
using BrireTo.Modules.ImportAuditDB;
using Xunit;

namespace BrireTo.Tests.Audit
{
    /// <summary>
    /// The command line G4 gives ImportAuditDB.exe (CommandLineApp.LaunchImportAuditDB).
    /// </summary>
    public class ImportArgumentsTests
    {
        [Fact]
        public void DatabaseFromG4CommandLine()
        {
            // G4 sends: -db "C:\data\AUDit.mdb" (with a trailing space).
            Assert.True(ImportArguments.TryParse(new[] { "-db", @"C:\data\AUDit.mdb" }, out string file, out string error));
            Assert.Equal(@"C:\data\AUDit.mdb", file);
            Assert.Null(error);
        }

        [Theory]
        [InlineData("-db")]
        [InlineData("AUDit.mdb")]
        public void MissingDatabaseIsRefused(string commandLine)
        {
            // Splitting on '|' turns each inline case into one argument array. Both cases here
            // give a single element, so either the path or the flag is missing.
            string[] args = commandLine.Split('|');
            Assert.False(ImportArguments.TryParse(args, out string file, out string error));
            Assert.Null(file);
            Assert.Contains(ImportArguments.Usage, error);
        }
    }
}
