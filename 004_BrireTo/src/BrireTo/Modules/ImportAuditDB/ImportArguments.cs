using System;
using Mono.Options;

namespace BrireTo.Modules.ImportAuditDB
{
    /// <summary>
    /// The command line of ImportAuditDB.exe and its exit codes.
    /// </summary>
    public static class ImportArguments
    {
        public const int Success = 0;
        public const int ImportFailed = 1;
        public const int BadArguments = 2;

        public const string Usage = "Usage: ImportAuditDB -db \"<AUDit database>\"";

        /// <summary>
        /// Reads -db (also /db or --db, with the file as the next argument or after '=' or ':').
        /// Arguments that are not options are ignored.
        /// </summary>
        public static bool TryParse(string[] args, out string auditDbFile, out string error)
        {
            string file = null;
            var options = new OptionSet
            {
                { "db=", "The AUDit database to import.", v => file = v }
            };

            auditDbFile = null;
            error = null;
            try
            {
                options.Parse(args ?? new string[0]);
            }
            catch (OptionException e)
            {
                error = e.Message + Environment.NewLine + Usage;
                return false;
            }

            if (string.IsNullOrWhiteSpace(file))
            {
                error = Usage;
                return false;
            }

            auditDbFile = file.Trim();
            return true;
        }
    }
}
