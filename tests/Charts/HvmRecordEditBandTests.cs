/*
 * Checks HvmRecord.CommitEditBandsToRecord. Committing a different band list replaces the record's
 * bands and sets IsModified. Committing an equal list leaves IsModified false, and committing an
 * empty list clears the bands and counts as a change.
 */
using System.Collections.Generic;
using BrireTo.SelmeVex.LDCommon.Legacy;
using Xunit;

namespace BrireTo.Tests.Charts
{
    /// <summary>
    /// The commit of the chart's edit bands to the record, as LDChartViewModel.ApplyEditBandsToHVMRecord
    /// hands them over (the view model itself needs WPF and is not loaded here).
    /// </summary>
    public class HvmRecordEditBandTests
    {
        private static List<EditBandData> Bands()
        {
            return new List<EditBandData>
            {
                new EditBandData { EditBadType = 0, Start = 45000.25, Width = 0.01, Offset = 0, Tooltip = "Excluded" },
                new EditBandData { EditBadType = 1, Start = 45000.5, Width = 0.02, Offset = -1.5, Tooltip = "-1.5 g" }
            };
        }

        [Fact]
        public void CommitReplacesTheBandsAndMarksTheRecordModified()
        {
            var record = new HvmRecord { EditBands = new List<EditBandData> { new EditBandData { Start = 1, Width = 1 } } };
            List<EditBandData> bands = Bands();

            record.CommitEditBandsToRecord(bands);
            // Changing the caller's list after the commit must not reach the record: the equality
            // check below still matches a fresh Bands() list, so the record cannot share these
            // band objects.
            bands[1].Offset = 3.0;

            Assert.True(record.IsModified);
            Assert.Equal(2, record.EditBands.Count);
            Assert.Equal(Bands(), record.EditBands);
        }

        [Fact]
        public void CommittingUnchangedOrNoBandsOnlyMarksRealChanges()
        {
            var record = new HvmRecord { EditBands = Bands() };

            // The freshly built list equals the stored one band for band, so this commit is not a
            // change.
            record.CommitEditBandsToRecord(Bands());
            Assert.False(record.IsModified);

            record.CommitEditBandsToRecord(new List<EditBandData>());
            Assert.True(record.IsModified);
            Assert.Empty(record.EditBands);
        }
    }
}
