using System.Runtime.CompilerServices;

// The tests feed legacy records straight into AuditImport.ImportRecords.
[assembly: InternalsVisibleTo("BrireTo.Tests")]
