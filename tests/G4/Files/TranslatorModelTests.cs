/*
 * Calls TranslatorModel's private CheckForDuplicateFileNames by reflection and checks the name it
 * returns for a spreadsheet export path.
 */
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using BrireTo.SelmeVex.G4.Models;
using Xunit;

namespace BrireTo.Tests.G4.Files
{
    /// <summary>
    /// The spreadsheets of a file with several records are exported side by side; a name
    /// already on disk gets the next free numbered suffix.
    /// </summary>
    public class TranslatorModelTests
    {
        private static string CheckForDuplicateFileNames(string pathAndFilename)
        {
            // GetUninitializedObject skips the constructor, so no field of the model is set before
            // the call.
            var model = (TranslatorModel)FormatterServices.GetUninitializedObject(typeof(TranslatorModel));
            MethodInfo method = typeof(TranslatorModel).GetMethod("CheckForDuplicateFileNames", BindingFlags.NonPublic | BindingFlags.Instance);
            return (string)method.Invoke(model, new object[] { pathAndFilename });
        }

        [Fact]
        public void Export_name_takes_the_first_free_numbered_suffix()
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            try
            {
                string name = Path.Combine(folder, "SLM_0001234_831C_1234.001.xlsx");
                // A name not yet on disk comes back unchanged.
                Assert.Equal(name, CheckForDuplicateFileNames(name));

                File.WriteAllText(name, "");
                File.WriteAllText(Path.Combine(folder, "SLM_0001234_831C_1234.001_1.xlsx"), "");
                // With the name and its "_1" form both taken, "_2" is returned, inserted before
                // ".xlsx" and after ".001".
                Assert.Equal(Path.Combine(folder, "SLM_0001234_831C_1234.001_2.xlsx"), CheckForDuplicateFileNames(name));
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
