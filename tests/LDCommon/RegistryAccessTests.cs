/*
 * Writes typed values under a new subkey of the program's registry key, reads them back through
 * RegistryAccess, and checks that missing or unreadable values give back the supplied default.
 */
using System;
using System.Linq;
using BrireTo.SelmeVex.LDCommon.Utilities;
using Xunit;

namespace BrireTo.Tests.LDCommon
{
    public class RegistryAccessTests : IDisposable
    {
        // A subkey of the program's own key, used by no part, removed after each test.
        private readonly string testKey = "Tests" + Guid.NewGuid().ToString("N");

        public void Dispose()
        {
            // Removes the test subkey and everything under it, so no test leaves entries behind.
            RegistryAccess.DeleteAllSubkeys(testKey, null);
        }

        [Fact]
        public void ValuesComeBackInTheirTypeUnderTheirKey()
        {
            RegistryAccess.Set(testKey + @"\Options", "StartingPort", 2600);
            RegistryAccess.Set(testKey + @"\Options", "TrimOlderThan", 1.5);
            RegistryAccess.Set(testKey + @"\Options", "AutoOpenAudCalTab", true);
            // Width is stored as text, yet it is read back below as an int.
            RegistryAccess.Set(testKey + @"\Position", "Width", "1200");

            Assert.Equal(2600, RegistryAccess.Get(testKey + @"\Options", "StartingPort", 2508));
            Assert.Equal(1.5, RegistryAccess.Get(testKey + @"\Options", "TrimOlderThan", 0.0));
            Assert.True(RegistryAccess.Get(testKey + @"\Options", "AutoOpenAudCalTab", false));
            Assert.Equal(1200, RegistryAccess.Get(testKey + @"\Position", "Width", 0));
            // TryGet returns any value as text.
            Assert.True(RegistryAccess.TryGet(testKey + @"\Options", "StartingPort", out string text));
            Assert.Equal("2600", text);
            // Mono's registry keeps key names in lower case; Windows keeps them as written.
            Assert.Equal(new[] { "options", "position" }, RegistryAccess.GetListOfKeys(testKey).Select(k => k.ToLowerInvariant()).OrderBy(k => k));
        }

        [Fact]
        public void MissingOrUnreadableValuesGiveTheDefault()
        {
            RegistryAccess.Set(testKey, "StartingPort", "not a number");
            // Text that does not parse as an int gives back the default of 2508.
            Assert.Equal(2508, RegistryAccess.Get(testKey, "StartingPort", 2508));
            Assert.Equal("none", RegistryAccess.Get(testKey + @"\NoSuchKey", "Value", "none"));
            Assert.False(RegistryAccess.TryGet(testKey, "NoSuchValue", out string text));
            // When TryGet fails, it still sets text, to an empty string.
            Assert.Equal(string.Empty, text);

            RegistryAccess.DeleteSubkeyValue(testKey, "StartingPort");
            Assert.False(RegistryAccess.TryGet(testKey, "StartingPort", out _));
            // Listing the subkeys of a missing key gives an empty list instead of throwing.
            Assert.Empty(RegistryAccess.GetListOfKeys(testKey + @"\NoSuchKey"));
        }
    }
}
