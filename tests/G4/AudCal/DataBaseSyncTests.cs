/*
 * Tests DataBaseSync between two AudCalDbMeter objects, each backed by its own temp SQLite file,
 * plus the trim of a meter's old tests and the cal-due report. Rows are inserted with raw SQL,
 * with times in seconds relative to _now. The sync, trim and report read their settings from the
 * "Options" registry key, which the tests change, so the constructor saves those values and
 * Dispose restores or deletes them. Pc and Meter are created lazily, so a test only builds the
 * sides it touches. The Asked lists show which queries each side received.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using BrireTo.Modules.VelbeLix;
using BrireTo.SelmeVex.G4.Models;
using BrireTo.SelmeVex.G4.Utilities;
using BrireTo.SelmeVex.LDCommon.Core;
using BrireTo.SelmeVex.LDCommon.Legacy;
using BrireTo.SelmeVex.LDCommon.Utilities;
using BrireTo.Tests.Audit;
using Xunit;
using AudCalContext = BrireTo.Modules.VelbeLix.DataAccess.AudCalContext;

namespace BrireTo.Tests.G4.AudCal
{
    /// <summary>
    /// DataBaseSync between the computer's AudCal database and a meter's, the trim of the
    /// meter's old tests and the cal-due report, each side an AudCal SQLite file answering the
    /// dbquery protocol through IMeter.
    /// </summary>
    public class DataBaseSyncTests : IDisposable
    {
        /// <summary>
        /// The number of seconds in a day, used to place due dates and test ages relative to _now.
        /// </summary>
        private const int Day = 86400;
        /// <summary>
        /// The registry values any test here may change, and so the ones saved and restored around
        /// each test.
        /// </summary>
        private static readonly string[] Options = { "TrimMeterDB", "TrimOlderThan", "NotifyOfCalDue", "NotificationWindow" };

        /// <summary>
        /// Holds null where the value was absent, so Dispose can delete it again rather than leave
        /// a test's value behind.
        /// </summary>
        private readonly string[] _saved = new string[Options.Length];
        /// <summary>
        /// Fixed when the test object is built, so every timestamp in a test shares one base. Sync
        /// times written during the test must be at or after it.
        /// </summary>
        private readonly int _now = (int)(DateTime.UtcNow - SlmConstants.Epoch).TotalSeconds;
        private AudCalDbMeter _pc;
        private AudCalDbMeter _meter;

        public DataBaseSyncTests()
        {
            for (int i = 0; i < Options.Length; i++)
            {
                _saved[i] = RegistryAccess.TryGet("Options", Options[i], out string value) ? value : null;
            }
        }

        public void Dispose()
        {
            for (int i = 0; i < Options.Length; i++)
            {
                // Restores the machine's state even when a test set a value that did not exist
                // before.
                if (_saved[i] == null)
                    RegistryAccess.DeleteSubkeyValue("Options", Options[i]);
                else
                    RegistryAccess.Set("Options", Options[i], _saved[i]);
            }
            _pc?.Dispose();
            _meter?.Dispose();
        }

        private static string NewFile() => Path.Combine(Path.GetTempPath(), "audcal-" + Guid.NewGuid().ToString("N") + ".ldaud");

        /// <summary>The computer's database as G4 addresses it (no meter type, no serial yet: Sync gives them).</summary>
        private AudCalDbMeter Pc => _pc ?? (_pc = new AudCalDbMeter(NewFile(), MeterType.None, "PC-1"));

        /// <summary>
        /// Its serial "10234" is the ForeignId the computer records in SyncHistory. The computer's
        /// "PC-1" is the ForeignId on the meter's side.
        /// </summary>
        private AudCalDbMeter Meter => _meter ?? (_meter = new AudCalDbMeter(NewFile(), MeterType.H831C, "10234"));

        /// <summary>
        /// Writes manufacturer 1, a model (id 2 unless given), customer 3 and location 4 under
        /// customer 3. All share one time for CreatedOn and LastModified. AddAudiometer refers to
        /// manufacturer 1 and location 4, so call this first.
        /// </summary>
        private static void AddAudiometerSite(AudCalDbMeter db, int created, long modelId = 2)
        {
            db.Sql("INSERT INTO Manufacturers (Id, Name, CreatedOn, LastModified) VALUES (1, 'Acme', @p0, @p0)", created);
            db.Sql("INSERT INTO Models (Id, Name, EquipmentType, CreatedOn, LastModified) VALUES (@p1, 'AD-1', 6, @p0, @p0)", created, modelId);
            db.Sql("INSERT INTO Customers (Id, Name, CreatedOn, LastModified) VALUES (3, 'Clinic', @p0, @p0)", created);
            db.Sql("INSERT INTO Locations (Id, CustomerId, Name, Address1, City, State, PostalCode, ContactName, ContactPhone, ContactEmail, CreatedOn, LastModified) " +
                   "VALUES (4, 3, 'Main St', '1 Main St', 'Provo', 'UT', '84601', 'Dr. Lee', '555-0101', 'lee@clinic.example', @p0, @p0)", created);
        }

        private static void AddAudiometer(AudCalDbMeter db, long id, string serial, int calDue, int created, long modelId = 2, int recordStatus = 0)
        {
            db.Sql("INSERT INTO Audiometers (Id, ManufacturerId, ModelId, SerialNumber, CalDueDate, LocationId, RecordStatus, CreatedOn, LastModified) " +
                   "VALUES (@p0, 1, @p1, @p2, @p3, 4, @p4, @p5, @p5)", id, modelId, serial, calDue, recordStatus, created);
        }

        [AudCalFact]
        public void SyncCopiesNewRecordsBothWaysThenTrimsTheMetersOldTests()
        {
            // Trimming removes tests older than 30 days from the meter after syncing.
            RegistryAccess.Set("Options", "TrimMeterDB", true);
            RegistryAccess.Set("Options", "TrimOlderThan", "30");
            AddAudiometerSite(Pc, _now - 100);
            AddAudiometer(Pc, 5, "A100", _now + 10 * Day, _now - 100);
            Meter.Sql("INSERT INTO TestSuiteResults (Id, AudiometerId, CreatedOn, LastModified) VALUES (10, 5, @p0, @p0)", _now - 100);
            Meter.Sql("INSERT INTO TestSuiteResults (Id, AudiometerId, CreatedOn, LastModified) VALUES (11, 5, @p0, @p0)", _now - 60 * Day);
            Meter.Sql("INSERT INTO FrequencyResults (Id, CreatedOn, LastModified) VALUES (12, @p0, @p0)", _now - 100);

            SyncMetrics metrics = DataBaseSync.Sync(Pc, Meter);

            Assert.True(metrics.Status);
            Assert.Equal(MeterType.PCVersion, Pc.MeterType);
            // The computer sends the five rows it holds: manufacturer, model, customer, location
            // and audiometer.
            Assert.Equal(5, metrics.AddedOnMeter);
            // The meter sends its three rows: two test suites and one frequency result.
            Assert.Equal(3, metrics.AddedOnPC);
            // Suite 11 is 60 days old, past the 30-day limit, so it is deleted on the meter.
            Assert.Equal(1, metrics.DeletedFromMeter);
            Assert.Equal(1, Meter.Sql("SELECT COUNT(*) FROM Audiometers WHERE Id=5 AND SerialNumber='A100' AND ModelId=2 AND LocationId=4"));
            // The computer keeps both suites. Trimming touches only the meter.
            Assert.Equal(2, Pc.Sql("SELECT COUNT(*) FROM TestSuiteResults"));
            Assert.Equal(1, Pc.Sql("SELECT COUNT(*) FROM FrequencyResults"));
            // The test older than 30 days is gone from the meter only.
            Assert.Equal(10, Meter.Sql("SELECT group_concat(Id) FROM TestSuiteResults"));
            // Each side remembers when it last synced with the other.
            Assert.InRange(Pc.Sql("SELECT SyncTime FROM SyncHistory WHERE ForeignId='10234'"), _now, _now + 60);
            Assert.InRange(Meter.Sql("SELECT SyncTime FROM SyncHistory WHERE ForeignId='PC-1'"), _now, _now + 60);
        }

        [AudCalFact]
        public void ChangesSinceTheLastSyncGoAcrossAndTheNewerEditWins()
        {
            // Both sides already synced 1000 seconds ago, and their shared rows predate that sync,
            // so only rows modified since then count as changes.
            int lastSync = _now - 1000;
            foreach (AudCalDbMeter db in new[] { Pc, Meter })
            {
                AddAudiometerSite(db, lastSync - 500);
            }
            Pc.Sql("INSERT INTO SyncHistory (ForeignId, SyncTime) VALUES ('10234', @p0)", lastSync);
            Meter.Sql("INSERT INTO SyncHistory (ForeignId, SyncTime) VALUES ('PC-1', @p0)", lastSync);
            Pc.Sql("UPDATE Customers SET Name='Clinic PC', LastModified=@p0 WHERE Id=3", lastSync + 100);
            // Both sides edited customer 3. The meter's edit at +200 is newer than the computer's
            // at +100, so the meter's name wins everywhere.
            Meter.Sql("UPDATE Customers SET Name='Clinic Meter', LastModified=@p0 WHERE Id=3", lastSync + 200);
            // The location is edited only on the computer, so it goes to the meter. This is the
            // single UpdatedOnMeter, while the customer edit is the single UpdatedOnPC.
            Pc.Sql("UPDATE Locations SET Name='North St', LastModified=@p0 WHERE Id=4", lastSync + 100);

            SyncMetrics metrics = DataBaseSync.Sync(Pc, Meter, false);

            Assert.True(metrics.Status);
            Assert.Equal(new[] { 1, 1, 0, 0 }, new[] { metrics.UpdatedOnPC, metrics.UpdatedOnMeter, metrics.AddedOnPC, metrics.AddedOnMeter });
            foreach (AudCalDbMeter db in new[] { Pc, Meter })
            {
                Assert.Equal(1, db.Sql("SELECT COUNT(*) FROM Customers WHERE Name='Clinic Meter'"));
                Assert.Equal(1, db.Sql("SELECT COUNT(*) FROM Locations WHERE Name='North St'"));
                // Only the new sync row is at or after _now; the earlier one sits at lastSync.
                Assert.Equal(1, db.Sql("SELECT COUNT(*) FROM SyncHistory WHERE SyncTime>=@p0", _now));
            }
        }

        [AudCalFact]
        public void TheSameModelAddedOnBothSidesKeepsTheEarlierRecordAndMovesItsUsers()
        {
            // The two sides hold the same model name and type under different ids, and the
            // computer's row was created 400 seconds earlier.
            Pc.Sql("INSERT INTO Models (Id, Name, EquipmentType, CreatedOn, LastModified) VALUES (2, 'AD-1', 6, @p0, @p0)", _now - 500);
            Meter.Sql("INSERT INTO Models (Id, Name, EquipmentType, CreatedOn, LastModified) VALUES (20, 'AD-1', 6, @p0, @p0)", _now - 100);
            // The meter's audiometer uses model 20, which must be rewritten to 2 when the
            // duplicate is merged.
            AddAudiometer(Meter, 5, "A100", _now + Day, _now - 100, modelId: 20);

            Assert.True(DataBaseSync.Sync(Pc, Meter, false).Status);

            foreach (AudCalDbMeter db in new[] { Pc, Meter })
            {
                // Only model 2 remains on each side, and the later row 20 is gone.
                Assert.Equal(2, db.Sql("SELECT group_concat(Id) FROM Models"));
                Assert.Equal(2, db.Sql("SELECT ModelId FROM Audiometers WHERE Id=5"));
            }
        }

        [AudCalFact]
        public void AccentedNamesCrossUnchanged()
        {
            // The names are compared through parameters, so every accented character must survive
            // the trip to the meter exactly.
            const string customer = "Clínica Sør", model = "AD-1 Série";
            AddAudiometerSite(Pc, _now - 500);
            Pc.Sql("UPDATE Customers SET Name=@p0", customer);
            Pc.Sql("UPDATE Models SET Name=@p0", model);
            // The meter's own copy of the model is newer, so the computer's replaces it.
            Meter.Sql("INSERT INTO Models (Id, Name, EquipmentType, CreatedOn, LastModified) VALUES (20, @p1, 6, @p0, @p0)", _now - 100, model);

            Assert.True(DataBaseSync.Sync(Pc, Meter, false).Status);

            Assert.Equal(1, Meter.Sql("SELECT COUNT(*) FROM Customers WHERE Id=3 AND Name=@p0", customer));
            Assert.Equal(1, Meter.Sql("SELECT COUNT(*) FROM Models WHERE Id=2 AND Name=@p0", model));
        }

        [AudCalFact]
        public void CalDueReportListsTheAudiometersDueWithinTheWindowByCustomerAndLocation()
        {
            // Only audiometers due within the next 30 days are reported.
            RegistryAccess.Set("Options", "NotifyOfCalDue", true);
            RegistryAccess.Set("Options", "NotificationWindow", "30");
            AddAudiometerSite(Pc, _now - 100);
            // This audiometer is due in 10 days, inside the window, and is the only one reported.
            AddAudiometer(Pc, 5, "A100", _now + 10 * Day, _now - 100);
            // This one is due in 90 days, outside the window.
            AddAudiometer(Pc, 6, "A200", _now + 90 * Day, _now - 100);
            // This one is due in 5 days, but its RecordStatus of 4 keeps it out of the report.
            AddAudiometer(Pc, 7, "A300", _now + 5 * Day, _now - 100, recordStatus: 4);

            CalDueReport report = DataBaseSync.GenerateCalDueReport(Pc);

            Customer customer = Assert.Single(report.Customers);
            Assert.Equal("Clinic", customer.CustomerName);
            Location location = Assert.Single(customer.Locations);
            Assert.Equal("Main St", location.LocationName);
            // The address is built as Address1, City, then State and PostalCode.
            Assert.Equal("1 Main St Provo, UT 84601", location.Address);
            Assert.Equal("555-0101", location.Contact.Phone);
            Audiometer audiometer = Assert.Single(location.Audiometers);
            Assert.Equal("AD-1", audiometer.Model);
            Assert.Equal("A100", audiometer.SerialNumber);
            // The stored seconds are turned back into a DateTime by adding them to
            // SlmConstants.Epoch.
            Assert.Equal(SlmConstants.Epoch.AddSeconds(_now + 10 * Day), audiometer.CalDueDate);
            // The end of the window is the current time plus 30 days, allowing one minute for the
            // time the report took to run.
            Assert.InRange(report.End, DateTime.Now.AddDays(30).AddMinutes(-1), DateTime.Now.AddDays(30));

            // With the notification off nothing is asked.
            RegistryAccess.Set("Options", "NotifyOfCalDue", false);
            // Cleared so the check below sees only the queries from the second call.
            Pc.Asked.Clear();
            Assert.Empty(DataBaseSync.GenerateCalDueReport(Pc).Customers);
            Assert.Empty(Pc.Asked);
        }

        [AudCalFact]
        public void CalDueReportReadsAnImportedAuditDatabase()
        {
            RegistryAccess.Set("Options", "NotifyOfCalDue", true);
            RegistryAccess.Set("Options", "NotificationWindow", "30");
            string file = NewFile();
            using (AudCalContext db = AudCalContext.OpenOrCreate(file))
            using (var import = new AuditImport())
            {
                import.ImportRecords(db, "Clinic", new[] { AuditImportTests.AudiometerTest("1234") }, new AmbientLevelData[0], null, CancellationToken.None);
            }
            // Assigning the field means Pc returns this database and Dispose closes it.
            _pc = new AudCalDbMeter(file, MeterType.None, "PC-1");

            // Without a due date in the record the audiometer is due from the import on.
            Customer customer = Assert.Single(DataBaseSync.GenerateCalDueReport(Pc).Customers);
            Assert.Equal("Clinic", customer.CustomerName);
            Location location = Assert.Single(customer.Locations);
            // An imported location takes the name given to ImportRecords, the same as the
            // customer.
            Assert.Equal("Clinic", location.LocationName);
            Assert.Equal("A100", Assert.Single(location.Audiometers).SerialNumber);
        }

        [AudCalFact]
        public void AMeterThatDoesNotAnswerOrHasAnotherSchemaIsNotSynced()
        {
            AddAudiometerSite(Pc, _now - 100);

            // Unreachable: no schema version comes back, so nothing goes either way.
            Meter.Reachable = false;
            // An unreachable meter returns no schema version, so Sync stops before any data moves.
            Assert.False(DataBaseSync.Sync(Pc, Meter).Status);

            // Another schema version: the same. (The message box it queues cannot load here.)
            Meter.Reachable = true;
            // The meter answers, but with a schema version other than the expected one.
            Meter.Sql("UPDATE SchemaInfo SET SchemaVersion=2");
            Assert.False(DataBaseSync.Sync(Pc, Meter).Status);

            // The computer is asked once per Sync call. The meter is asked only while reachable.
            Assert.Equal(new[] { "rSchemaInfo", "rSchemaInfo" }, Pc.Asked);
            Assert.Equal(new[] { "rSchemaInfo" }, Meter.Asked);
            // The total is zero: the computer recorded no sync, and the meter received no
            // manufacturer.
            Assert.Equal(0, Pc.Sql("SELECT COUNT(*) FROM SyncHistory") + Meter.Sql("SELECT COUNT(*) FROM Manufacturers"));
        }

        [AudCalFact]
        public void EmptyDatabasesSyncWithNothingToCountAndReportNothingDue()
        {
            RegistryAccess.Set("Options", "NotifyOfCalDue", true);
            RegistryAccess.Set("Options", "NotificationWindow", "30");
            // Trimming is off, so the meter must get no query starting with "d".
            RegistryAccess.Set("Options", "TrimMeterDB", false);

            SyncMetrics metrics = DataBaseSync.Sync(Pc, Meter);

            Assert.True(metrics.Status);
            Assert.Equal(0, metrics.AddedOnPC + metrics.UpdatedOnPC + metrics.AddedOnMeter + metrics.UpdatedOnMeter + metrics.DeletedFromMeter);
            Assert.DoesNotContain(Meter.Asked, q => q.StartsWith("d"));
            // A sync with nothing to copy still writes the meter's history row.
            Assert.Equal(1, Meter.Sql("SELECT COUNT(*) FROM SyncHistory WHERE ForeignId='PC-1'"));
            Assert.Empty(DataBaseSync.GenerateCalDueReport(Pc).Customers);
        }
    }
}
