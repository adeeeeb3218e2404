/*
 * Builds legacy AUDit calibration records from zero-filled structs and imports them with
 * AuditImport.ImportRecords into a fresh database file. It then reopens that file to check which
 * rows were written. AudiometerTest gives every record the same audiometer and SLM, a selected and
 * passed hearing-level cell, and one measured level, and each test changes only what it probes.
 * Import always disposes the importing context and returns a new one over the same file, so
 * assertions see only what reached disk. Each test owns one temp file, which Dispose deletes after
 * running finalizers.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using BrireTo.Modules.VelbeLix;
using BrireTo.Modules.VelbeLix.DataAccess;
using BrireTo.SelmeVex.LDCommon.Core;
using Xunit;

namespace BrireTo.Tests.Audit
{
    /// <summary>
    /// Legacy AUDit records through AuditImport.ImportRecords into a fresh AudCal database.
    /// </summary>
    public class AuditImportTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for every test, so each test gets its own database file and
        /// no rows carry over between tests.
        /// </summary>
        private readonly string _dbFile = Path.Combine(Path.GetTempPath(), "audcal-" + Guid.NewGuid().ToString("N") + ".ldaud");

        public AuditImportTests()
        {
            // Runs in the constructor, so it happens before every test in this class.
            WpfTypeLoad.Enable();
        }

        public void Dispose()
        {
            // Collecting and waiting for finalizers first lets any object that still holds the
            // database file let go of it, so the delete below does not fail on an open handle.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            if (File.Exists(_dbFile))
            {
                File.Delete(_dbFile);
            }
        }

        /// <summary>
        /// An all-zero record as the AUDit database would hold it, unmarshalled like the reader does.
        /// </summary>
        private static T Empty<T>() => LDConvert.ByteArrayToStruct<T>(new byte[Marshal.SizeOf(typeof(T))]);

        internal static CalData AudiometerTest(string meterSerial)
        {
            // Every string, array and flag starts at zero, so the record holds only what is set
            // below.
            CalData cal = Empty<CalData>();
            cal.Setup.Audiometer.Manufacturer = "Acme";
            cal.Setup.Audiometer.Model = "AD-1";
            cal.Setup.Audiometer.SerialNumber = "A100";
            cal.Setup.Audiometer.LastCalDate = "2019/05/04";
            cal.Setup.Slm.Manufacturer = "PCB";
            cal.Setup.Slm.Model = "831C";
            cal.Setup.Slm.SerialNumber = meterSerial;
            cal.Setup.Slm.CalDueDate = "2020-06-15";

            // Hearing level on the supra-aural earphones: left measured and passed, right all zero.
            cal.TestResults[(int)LegacyTestType.HearingLevel * 5 + (int)LegacyTransducerType.SupraAural] = (int)LegacyTestResult.Pass;
            // With 70 dB measured at 1000 Hz and a reference of 7.5 dB for Phone[0] at that
            // frequency, the imported hearing level comes out as 70 - 7.5 = 62.5, which the first
            // test checks.
            HearingLevelData left = cal.HLfreq[(int)LegacyTransducerType.SupraAural];
            left.MeasuredSpl[(int)FreqIndex.F1000] = 70f;
            cal.Setup.Phone[0].Reference[(int)FreqIndex.F1000] = 7.5f;
            return cal;
        }

        /// <summary>
        /// Customer and location are both named "Clinic", there is no ambient-level data, and the
        /// token is never cancelled. The caller must dispose the returned context.
        /// </summary>
        private AudCalContext Import(params CalData[] tests)
        {
            // The importing context is disposed before the file is reopened, so nothing still
            // pending in it can make the checks below pass by accident.
            using (AudCalContext db = AudCalContext.OpenOrCreate(_dbFile))
            using (var import = new AuditImport())
            {
                import.ImportRecords(db, "Clinic", tests, new AmbientLevelData[0], null, CancellationToken.None);
            }
            return new AudCalContext(_dbFile);
        }

        /// <summary>
        /// Reinterprets a stored byte blob as 4-byte floats. The length must be a multiple of four;
        /// otherwise BlockCopy would write past the end of values and throw.
        /// </summary>
        private static float[] Floats(byte[] data)
        {
            float[] values = new float[data.Length / sizeof(float)];
            Buffer.BlockCopy(data, 0, values, 0, data.Length);
            return values;
        }

        /// <summary>
        /// The first import saves the equipment, and the second run of two records must find and
        /// reuse it instead of adding copies.
        /// </summary>
        [AudCalFact]
        public void ImportWritesEquipmentOnceAndConvertsResults()
        {
            // The second run finds in the database what the first one saved.
            Import(AudiometerTest("1234")).Dispose();
            using (AudCalContext db = Import(AudiometerTest("1234"), AudiometerTest("1234")))
            {
                // One suite from the first run plus two from the second makes 3.
                Assert.Equal(3, db.TestSuiteResults.Count());
                // The location is filed under a customer of its name, also added once.
                Customer customer = Assert.Single(db.Customers);
                Assert.Equal("Clinic", customer.Name);
                // The location must point at the customer that was created for it.
                Assert.Equal(customer.Id, Assert.Single(db.Locations).CustomerId);
                Assert.Single(db.Audiometers);
                Meter meter = Assert.Single(db.Meters);
                Assert.Equal("1234", meter.SerialNumber);
                // "PCB" is folded into the BrireTo manufacturer, which the import adds once.
                Assert.Equal("BrireTo", db.Manufacturers.Single(m => m.Id == meter.ManufacturerId).Name);
                Assert.Single(db.Manufacturers, m => m.Name == "BrireTo");
                // Each of the three suites links to the same meter row.
                Assert.Equal(3, db.EquipmentUsedInTests.Count(e => e.EquipmentId == meter.Id));

                // Only the left side passes validation; the hearing level is SPL - RETSPL, with
                // the first two legacy frequencies dropped.
                HearingLevelResult hl = db.HearingLevelResults.First();
                // One hearing-level result is kept per imported record, so three in all.
                Assert.Equal(3, db.HearingLevelResults.Count());
                Assert.Equal((int)TestSide.Left, hl.SideTested);
                float[] levels = Floats(hl.HearingLevel);
                // 37 values remain after the first two legacy frequencies are dropped, so every
                // new index is the legacy index minus 2, and F1000 moves to F1000 - 2.
                Assert.Equal(37, levels.Length);
                Assert.Equal(62.5f, levels[(int)FreqIndex.F1000 - 2]);

                // The pass is recorded for both sides of the test suite: left and right bytes.
                TestSuiteResult tsr = db.TestSuiteResults.First();
                int[] results = new int[tsr.TestResults.Length / sizeof(int)];
                Buffer.BlockCopy(tsr.TestResults, 0, results, 0, tsr.TestResults.Length);
                // The cell is found with the new TestType and TransducerType values, not the
                // legacy ones, so this also checks that the import remaps between the two layouts.
                int cell = (int)TestType.HearingLevel * 5 + (int)TransducerType.SupraAural;
                Assert.Equal((int)TestStatus.Pass | (int)TestStatus.Pass << 8, results[cell]);
            }
        }

        /// <summary>
        /// A pass set on both the speaker and the insert columns must raise the binaural flag only
        /// on the speaker column.
        /// </summary>
        [AudCalFact]
        public void BinauralFlagsGoToTheSpeakerColumn()
        {
            // Each row is run on the speaker, whose binaural pass follows the transducer loop,
            // and on the inserts, a later column of that loop.
            LegacyTestType[] rows = { LegacyTestType.HearingLevel, LegacyTestType.Frequency, LegacyTestType.NarrowBandLevel, LegacyTestType.Speech };
            CalData cal = AudiometerTest("1");
            foreach (LegacyTestType row in rows)
            {
                cal.TestResults[(int)row * 5 + (int)LegacyTransducerType.Speaker] = (int)LegacyTestResult.Pass;
                cal.TestResults[(int)row * 5 + (int)LegacyTransducerType.Insert] = (int)LegacyTestResult.Pass;
            }

            using (AudCalContext db = Import(cal))
            {
                TestSuiteResult tsr = db.TestSuiteResults.Single();
                int[] results = new int[tsr.TestResults.Length / sizeof(int)];
                Buffer.BlockCopy(tsr.TestResults, 0, results, 0, tsr.TestResults.Length);
                foreach (TestType row in new[] { TestType.HearingLevel, TestType.Frequency, TestType.NarrowBandLevel, TestType.Speech })
                {
                    // The 0xFF0000 mask picks the third byte of the cell. A speaker cell must hold
                    // Pass << 16 there, and an insert cell must hold zero there.
                    Assert.Equal((int)TestStatus.Pass << 16, results[(int)row * 5 + (int)TransducerType.Speaker] & 0xFF0000);
                    Assert.Equal(0, results[(int)row * 5 + (int)TransducerType.Insert] & 0xFF0000);
                }
            }
        }

        [AudCalFact]
        public void MastoidsOfOneMakerShareTheirCoupler()
        {
            // Only the mastoid serial differs between calls. The response at 1000 Hz is nonzero,
            // so each mastoid carries response data that can be linked to a coupler.
            CalData WithMastoid(string serial)
            {
                CalData cal = AudiometerTest("1");
                cal.Setup.Mastoid.Manufacturer = "Acme";
                cal.Setup.Mastoid.Model = "M-1";
                cal.Setup.Mastoid.SerialNumber = serial;
                cal.Setup.Mastoid.Response[(int)FreqIndex.F1000] = 1.5f;
                return cal;
            }

            using (AudCalContext db = Import(WithMastoid("M1"), WithMastoid("M2")))
            {
                // Distinct serials give two mastoid rows, but both share one coupler through two
                // cross-reference rows.
                Assert.Equal(2, db.Mastoids.Count());
                Coupler coupler = Assert.Single(db.Couplers);
                Assert.Equal(2, db.MastoidCouplerResponseXrefs.Count(x => x.CouplerId == coupler.Id));
            }
        }

        [AudCalFact]
        public void LaterYearsStayAndInvalidDatesFallBack()
        {
            // A yearly calibration falls due next year.
            int nextYear = DateTime.Now.Year + 1;
            CalData due = AudiometerTest("3");
            due.Setup.Slm.CalDueDate = nextYear + "-06-15";
            CalData odd = AudiometerTest("1");
            // Month 13 and day 40 are out of range.
            odd.Setup.Slm.CalDueDate = "1969-13-40";
            CalData impossible = AudiometerTest("2");
            // February has no day 30.
            impossible.Setup.Slm.CalDueDate = "2015/02/30";
            // Captured before the import so the fallback time can be bounded: it must lie between
            // one second before this value and 600 seconds after it.
            long before = (long)(DateTime.UtcNow - SlmConstants.Epoch).TotalSeconds;

            // Each record has its own SLM serial, so the three meters can be told apart below.
            using (AudCalContext db = Import(odd, impossible, due))
            {
                // The expected value is local midnight converted to UTC, counted in whole seconds
                // since SlmConstants.Epoch. Integer division of ticks drops any fraction.
                long dueLocal = (new DateTime(nextYear, 6, 15).ToUniversalTime() - SlmConstants.Epoch).Ticks / TimeSpan.TicksPerSecond;
                Assert.Equal(dueLocal, db.Meters.Single(m => m.SerialNumber == "3").CalDueDate);
                // Out-of-range parts become 1970, month 1, day 1 (local time).
                long epochLocal = (new DateTime(1970, 1, 1).ToUniversalTime() - SlmConstants.Epoch).Ticks / TimeSpan.TicksPerSecond;
                Assert.Equal(epochLocal, db.Meters.Single(m => m.SerialNumber == "1").CalDueDate);
                // A day the month lacks gives the time of the import.
                Assert.InRange(db.Meters.Single(m => m.SerialNumber == "2").CalDueDate, before - 1, before + 600);
            }
        }

        [AudCalFact]
        public void EmptyEquipmentAndFailedResultsAddNoRows()
        {
            CalData cal = AudiometerTest("1");
            // An all-zero SLM block must create no meter row and no meter link.
            cal.Setup.Slm = Empty<SlmInfo>();
            // Selected and passed, but every value is zero.
            cal.TestResults[(int)LegacyTestType.HearingLevel * 5 + (int)LegacyTransducerType.SupraAural] = (int)LegacyTestResult.Pass;
            // The hearing-level data at index 0 is zeroed, and the test expects no hearing-level
            // row afterwards.
            cal.HLfreq[0] = Empty<HearingLevelData>();

            using (AudCalContext db = Import(cal))
            {
                // No meter row is written for the empty SLM, and no equipment link of type Meter
                // exists.
                Assert.Empty(db.Meters);
                Assert.DoesNotContain(db.EquipmentUsedInTests, e => e.EquipmentType == (int)EquipmentType.Meter);
                Assert.Empty(db.HearingLevelResults);
                // The audiometer, its manufacturer and the test suite are still written.
                Assert.Single(db.TestSuiteResults);
                Assert.Single(db.Audiometers);
            }
        }

        /// <summary>
        /// The token is cancelled before ImportRecords starts, so the import must throw and leave
        /// the file with no rows at all.
        /// </summary>
        [AudCalFact]
        public void CancelledImportWritesNothing()
        {
            using (var cts = new CancellationTokenSource())
            {
                cts.Cancel();
                using (AudCalContext db = AudCalContext.OpenOrCreate(_dbFile))
                using (var import = new AuditImport())
                {
                    // ThrowsAny also accepts exceptions derived from OperationCanceledException.
                    Assert.ThrowsAny<OperationCanceledException>(() =>
                        import.ImportRecords(db, "Clinic", new[] { AudiometerTest("1") }, new AmbientLevelData[0], null, cts.Token));
                }
            }
            // A new context reads the file from disk, so the check covers what was actually
            // stored.
            using (var db = new AudCalContext(_dbFile))
            {
                // Not even the manufacturer, which an import writes ahead of the suites, is
                // present.
                Assert.Empty(db.Manufacturers);
                Assert.Empty(db.TestSuiteResults);
            }
        }
    }
}
