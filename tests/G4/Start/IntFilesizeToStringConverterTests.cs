using BrireTo.SelmeVex.G4.Converters;
using BrireTo.Tests.Audit;
using Xunit;

namespace BrireTo.Tests.G4.Start
{
    /// <summary>
    /// File sizes shown in KB below 10 MiB, in MB up to 4 GB, and "> 4 GB" beyond.
    /// </summary>
    public class IntFilesizeToStringConverterTests
    {
        public IntFilesizeToStringConverterTests()
        {
            // IValueConverter lives in PresentationFramework, which Mono lacks.
            WpfTypeLoad.Enable();
        }

        private static object Convert(object value)
        {
            return new IntFilesizeToStringConverter().Convert(value, typeof(string), null, null);
        }

        [Fact]
        public void Sizes_are_shown_in_KB_then_MB()
        {
            Assert.Equal("500 KB", Convert(512000u));
            Assert.Equal("10 MB", Convert(10 * 1048576));
            Assert.Equal("> 4 GB", Convert(uint.MaxValue));
        }
    }
}
