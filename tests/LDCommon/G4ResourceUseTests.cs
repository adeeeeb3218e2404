using BrireTo.SelmeVex.G4.Core;
using BrireTo.SelmeVex.G4.Models;
using BrireTo.SelmeVex.LDCommon.Legacy;
using BrireTo.SelmeVex.LDCommon.Properties;
using Xunit;

namespace BrireTo.Tests.LDCommon
{
    public class G4ResourceUseTests
    {
        [Fact]
        public void LangGetFindsEveryKeyG4AsksForByName()
        {
            // Lang.Get reads a key through the ResourceManager; a key missing from the resources
            // throws there. These are the keys G4 names only as text.
            string[] keys =
            {
                "GIDS_LARGE_NUM_OF_RECORDS", "GIDS_EXPORTING_MULTIPLE_RECORDS", "GIDS_BUILDING_MULTIPLE_RECORDS",
                "GIDS_UNABLE_TO_GET_TONALITY_DATA", "GIDS_ERROR_NO_COMPORTS_OR_MODEMS", "GIDS_SYNC_INST_TIME",
                "GIDS_DL_PROGRESS_ALL_FILES", "GIDS_DOWNLOADING_FILE_X_OF_Y", "GIDS_DELETE_SUCCESSFULLY_DOWNLOADED_FILES",
                "GIDS_SAVE_FILE", "GIDS_SAVE", "GIDS_FAILED_TO_SAVE", "GIDS_LEAVE_TAB_AND_STOP_AUDIO_STREAMING",
                "GIDS_STOP_AUDIO_STREAMING", "GIDS_INVALID_IPADDRESS", "GIDS_ERROR_LIST_OF_METERS"
            };
            foreach (string key in keys)
                Assert.False(string.IsNullOrEmpty(Lang.Get(key)), key);

            Assert.Contains("10.0.0.300", Lang.Get("GIDS_INVALID_IPADDRESS", "10.0.0.300"));
        }

        [Fact]
        public void CertificationIntervalGivesTheNextDateFromItsYears()
        {
            // CalCertModel takes the number of years from the digits of the interval's name.
            var twoYears = new CalCertModel((int)CertInterval.Years2, (int)CertReminder.Weeks2, "2024-03-04");
            Assert.Equal("2026-Mar-04", twoYears.NextCert);

            var never = new CalCertModel((int)CertInterval.Never, 0, "2024-03-04");
            Assert.Equal(Resources.GIDS_NEVER, never.NextCert);

            var unreadable = new CalCertModel((int)CertInterval.Year1, 0, "not a date");
            Assert.Equal(Resources.GIDS_UNKNOWN, unreadable.NextCert);
        }
    }
}
