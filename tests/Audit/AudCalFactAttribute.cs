using System.Runtime.InteropServices;
using Xunit;

namespace BrireTo.Tests.Audit
{
    /// <summary>
    /// A test that opens an AudCal (SQLite) database: skipped where the SQLite package brings no
    /// native library (only linux-x64 is copied beside the tests).
    /// </summary>
    public sealed class AudCalFactAttribute : FactAttribute
    {
        public AudCalFactAttribute()
        {
            if (RuntimeInformation.OSArchitecture != Architecture.X64)
            {
                Skip = "Stub.System.Data.SQLite.Core.NetStandard 1.0.115.5 has no native SQLite for " + RuntimeInformation.OSArchitecture + ".";
            }
        }
    }
}
