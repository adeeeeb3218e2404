/*
 * Opens a legacy AUDit Access database for reading, loads its calibration and ambient tables into
 * a DataSet, unmarshals each Data blob into CalData or AmbientLevelData, and copies the records
 * into the AudCal database. ImportAuditDatabaseAsync runs the whole chain on a worker task.
 * OpenAuditDatabase must run before ReadRecords, because ReadRecords only reads the AUDitDS tables
 * that it fills. ImportRecords then adds a manufacturer, one location with its customer, one test
 * suite per CalData and one booth test per ambient record, and calls SaveChanges once after all of
 * them are added.
 */
using BrireTo.Modules.VelbeLix.DataAccess;
using BrireTo.SelmeVex.LDCommon.Core;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace BrireTo.Modules.VelbeLix
{
    public partial class AuditImport : IDisposable
    {
        #region AUDit Database
        /// <summary>
        /// AUDit keeps each record as its marshalled structure in the Data column of a table named
        /// after the structure.
        /// </summary>
        private const string CalDataTable = "CalData";
        /// <summary>
        /// Each name is both the SQL table FillTable queries and the DataSet table ReadRecords
        /// looks up, so the two always refer to the same table.
        /// </summary>
        private const string AmbientDataTable = "AmbientLevelData";
        private const string DataColumn = "Data";

        private static string GetProviderName(ProviderType provider)
        {
            switch (provider)
            {
                case ProviderType.Ace:
                    return "Microsoft.ACE.OLEDB.12.0";
                // Any provider other than Ace, including a value not listed here, gets the Jet 4.0
                // provider.
                case ProviderType.Jet:
                default:
                    return "Microsoft.Jet.OLEDB.4.0";
            }
        }

        /// <summary>
        /// An .accdb file needs ACE. An .mdb is opened with Jet, and with ACE where Jet is not
        /// installed (Jet exists only for 32-bit processes).
        /// </summary>
        private static IEnumerable<ProviderType> GetProviders(string auditDbFile)
        {
            // The extension test ignores case, so DATA.ACCDB also gets only ACE; any other
            // extension, or none, tries Jet first and then ACE.
            if (string.Equals(Path.GetExtension(auditDbFile), ".accdb", StringComparison.OrdinalIgnoreCase))
            {
                return new[] { ProviderType.Ace };
            }
            return new[] { ProviderType.Jet, ProviderType.Ace };
        }

        /// <summary>
        /// Opens the AUDit database (AUDitDB) and reads its record tables into AUDitDS.
        /// </summary>
        private void OpenAuditDatabase(string auditDbFile)
        {
            if (!File.Exists(auditDbFile))
            {
                throw new FileNotFoundException("The AUDit database was not found.", auditDbFile);
            }

            // Keeps the exception of the most recent failed provider, so the error thrown below
            // reports why the last attempt failed.
            Exception lastError = null;
            foreach (ProviderType provider in GetProviders(auditDbFile))
            {
                var builder = new OleDbConnectionStringBuilder
                {
                    Provider = GetProviderName(provider),
                    DataSource = auditDbFile
                };
                // Mode=Read makes the provider open the file for reading only.
                builder["Mode"] = "Read";
                var connection = new OleDbConnection(builder.ConnectionString);
                try
                {
                    // The first provider that opens the file is kept, and the break stops any
                    // later provider from being tried.
                    connection.Open();
                    AUDitDB = connection;
                    break;
                }
                catch (Exception e)
                {
                    // A connection that failed to open is disposed before the next provider is
                    // tried.
                    connection.Dispose();
                    lastError = e;
                }
            }
            // If no provider opened the file, AUDitDB is still unset here, and the last provider's
            // exception becomes the inner exception.
            if (AUDitDB == null)
            {
                throw new InvalidOperationException("The AUDit database could not be opened: " + lastError?.Message, lastError);
            }

            AUDitDS = new DataSet("AUDit");
            FillTable(CalDataTable);
            FillTable(AmbientDataTable);
        }

        private void FillTable(string table)
        {
            // The table name comes only from the constants above and is bracketed so it is read as
            // one identifier.
            using (var adapter = new OleDbDataAdapter("SELECT * FROM [" + table + "]", AUDitDB))
            {
                // Fill names the DataSet table after the source table, which is the name
                // ReadRecords later looks up.
                adapter.Fill(AUDitDS, table);
            }
        }

        /// <summary>
        /// The records of one AUDit table, unmarshalled. Rows without data are skipped.
        /// </summary>
        private List<T> ReadRecords<T>(string table)
        {
            var records = new List<T>();
            // A table that was never filled, or that has no Data column, gives an empty list
            // instead of an error.
            DataTable dt = AUDitDS.Tables[table];
            if (dt == null || !dt.Columns.Contains(DataColumn))
            {
                return records;
            }
            foreach (DataRow row in dt.Rows)
            {
                // A DBNull or zero-length Data value fails this test, so that row adds no record.
                if (row[DataColumn] is byte[] data && data.Length > 0)
                {
                    // Each blob is unmarshalled into T by its layout; for AmbientLevelData that
                    // layout follows the MarshalAs sizes on its fields.
                    records.Add(LDConvert.ByteArrayToStruct<T>(data));
                }
            }
            return records;
        }
        #endregion

        #region Import
        /// <summary>
        /// Imports the AUDit database into the AudCal database that G4 uses (registry
        /// Options\AudCalDataPath). Progress lines go to progress; nothing is written when the
        /// import fails or is cancelled.
        /// </summary>
        public Task ImportAuditDatabaseAsync(string auditDbFile, IProgress<string> progress, CancellationToken ct)
        {
            // Because ct is also passed to Task.Run, a token already cancelled before the task
            // starts cancels it without running; after that, cancellation only takes effect at the
            // ThrowIfCancellationRequested checks.
            return Task.Run(() =>
            {
                string audCalFile = AudCalContext.DefaultDatabaseFile;
                // An empty AudCal path in the G4 options stops the import before the AUDit
                // database is opened.
                if (string.IsNullOrWhiteSpace(audCalFile))
                {
                    throw new InvalidOperationException("No AudCal database is set in the G4 options.");
                }

                progress?.Report("Reading AUDit database...");
                OpenAuditDatabase(auditDbFile);
                List<CalData> tests = ReadRecords<CalData>(CalDataTable);
                List<AmbientLevelData> ambients = ReadRecords<AmbientLevelData>(AmbientDataTable);
                // The first cancellation check comes after both tables have been read and before
                // the AudCal database is opened.
                ct.ThrowIfCancellationRequested();

                // The context is disposed when ImportRecords returns or throws, including when it
                // throws because of cancellation.
                using (AudCalContext db = AudCalContext.OpenOrCreate(audCalFile))
                {
                    // The location is named after the AUDit file without folder or extension; for
                    // example, C:\Data\Clinic.mdb gives Clinic.
                    ImportRecords(db, Path.GetFileNameWithoutExtension(auditDbFile), tests, ambients, progress, ct);
                }
            }, ct);
        }

        /// <summary>
        /// Adds the legacy records to the AudCal context and saves them in one go. All of them
        /// are filed under one location named after the AUDit database, under a customer of that
        /// name.
        /// </summary>
        internal void ImportRecords(AudCalContext db, string locationName, IList<CalData> tests, IList<AmbientLevelData> ambients, IProgress<string> progress, CancellationToken ct)
        {
            BrireToManId = AddManufacturer(db, "BrireTo").Id;
            // Every test and booth test of this run is filed under this one location.
            Location loc = AddLocation(db, locationName);

            for (int n = 0; n < tests.Count; n++)
            {
                // Cancellation is checked before each record, so a cancelled run stops between
                // records and never reaches SaveChanges.
                ct.ThrowIfCancellationRequested();
                // n + 1 makes the count start at one; for example, the first of 12 tests reports
                // test 1 of 12.
                progress?.Report($"Importing audiometer test {n + 1} of {tests.Count}...");
                AddTestSuite(db, tests[n], loc);
            }

            for (int n = 0; n < ambients.Count; n++)
            {
                ct.ThrowIfCancellationRequested();
                progress?.Report($"Importing booth test {n + 1} of {ambients.Count}...");
                AddBoothTest(db, ambients[n], loc);
            }

            // A last check before saving, since saving is the step that writes all of the added
            // records.
            ct.ThrowIfCancellationRequested();
            progress?.Report("Saving...");
            db.SaveChanges();
            // The counts are the sizes of the lists read from AUDit, because neither loop skips a
            // record.
            progress?.Report($"Imported {tests.Count} audiometer tests and {ambients.Count} booth tests.");
        }

        private Location AddLocation(AudCalContext db, string name)
        {
            // A blank name falls back to AUDit Import; for example, a file named only .mdb has no
            // name without its extension.
            if (string.IsNullOrWhiteSpace(name))
            {
                name = "AUDit Import";
            }
            // Trimming happens before the lookup, so " Clinic " matches an existing location named
            // Clinic.
            name = name.Trim();
            // Local is searched first so that a location added earlier in this run, and not yet
            // saved, is found; the second query only sees saved rows.
            Location loc = db.Locations.Local.FirstOrDefault(x => x.Name == name) ?? db.Locations.FirstOrDefault(x => x.Name == name);
            if (loc == null)
            {
                long ts = GetUnixTimestamp();
                // A customer of the same name is found or added only when the location is new, so
                // an existing location keeps its own customer.
                loc = new Location()
                {
                    Id = GetNewId(KeyToken),
                    CustomerId = AddCustomer(db, name).Id,
                    Name = name,
                    RecordStatus = (int)RecordStatus.Active,
                    CreatedOn = ts,
                    LastModified = ts
                };
                db.Locations.Add(loc);
            }
            return loc;
        }

        /// <summary>
        /// G4's cal-due report lists locations by customer, so the location is filed under a
        /// customer of the same name.
        /// </summary>
        private Customer AddCustomer(AudCalContext db, string name)
        {
            // Same lookup as for locations: Local finds a customer added in this run but not
            // saved, and the query finds a saved one.
            Customer cust = db.Customers.Local.FirstOrDefault(x => x.Name == name) ?? db.Customers.FirstOrDefault(x => x.Name == name);
            if (cust == null)
            {
                long ts = GetUnixTimestamp();
                cust = new Customer()
                {
                    Id = GetNewId(KeyToken),
                    Name = name,
                    RecordStatus = (int)RecordStatus.Active,
                    CreatedOn = ts,
                    LastModified = ts
                };
                db.Customers.Add(cust);
            }
            return cust;
        }

        /// <summary>
        /// One audiometer test: the audiometer, the equipment used, and every result, with the
        /// converted pass/fail matrix and test-selected flags kept on the test suite.
        /// </summary>
        private void AddTestSuite(AudCalContext db, CalData calData, Location loc)
        {
            // The slot map belongs to one test only, so clearing it keeps this test from reusing
            // the previous test's transducer sets.
            _transReceiverSetMap.Clear();

            Audiometer aud = AddAudiometer(db, calData.Setup.Audiometer, loc);

            long ts = GetUnixTimestamp();
            // The test date is taken from the audiometer's LastCalDate, and a null date is passed
            // on as an empty string.
            TestSuiteResult tsr = new TestSuiteResult()
            {
                Id = GetNewId(KeyToken),
                Audiometer = aud,
                AudiometerId = aud.Id,
                TestDate = ConvertLegacyAuditDate(calData.Setup.Audiometer.LastCalDate ?? string.Empty),
                Notes = calData.Notes.Comment,
                RecordStatus = (int)RecordStatus.Active,
                CreatedOn = ts,
                LastModified = ts
            };
            db.TestSuiteResults.Add(tsr);

            AddEquipmentUsedInTest(db, tsr, aud, calData);

            // The legacy pass/fail matrix is reshaped to TestType rows by legacy transducer
            // columns; each Add*Results call below can update it and testSelected through ref.
            int[,] testResults = ConvertLegacyTestResults(calData.TestResults, (int)TestType.Count, (int)LegacyTransducerType.Count);
            // testSelected starts at all zeros, with one entry per legacy transducer slot.
            int[] testSelected = new int[(int)LegacyTransducerType.Count];

            // Every result group is added against the same test suite and writes into the same two
            // arrays.
            AddHearingLevelResults(db, tsr, calData, ref testResults, ref testSelected);
            AddFrequencyResults(db, tsr, calData, ref testResults, ref testSelected);
            AddLinearityResults(db, tsr, calData, ref testResults, ref testSelected);
            AddHarmonicDistortionResults(db, tsr, calData, ref testResults, ref testSelected);
            AddPulseResults(db, tsr, calData, ref testResults, ref testSelected);
            AddCrossTalkResults(db, tsr, calData, ref testResults, ref testSelected);
            AddFreqModulationResults(db, tsr, calData, ref testResults, ref testSelected);
            AddNarrowBandResults(db, tsr, calData, ref testResults, ref testSelected);
            AddBroadBandResults(db, tsr, calData, ref testResults, ref testSelected);
            AddSpeechResults(db, tsr, calData, ref testResults, ref testSelected);

            // Cast<int> enumerates the rectangular array row after row, so the stored bytes hold
            // the whole matrix in row-major order after every group has updated it.
            tsr.TestResults = testResults.Cast<int>().ToArray().ToByteArray();
            tsr.TestSelected = testSelected.ToByteArray();
        }

        /// <summary>
        /// One booth ambient test: the booth, the equipment used and the third octave levels.
        /// </summary>
        private void AddBoothTest(AudCalContext db, AmbientLevelData data, Location loc)
        {
            // AddBooth gets null as its second argument, together with the record and the shared
            // location.
            Booth booth = AddBooth(db, null, data, loc);

            long ts = GetUnixTimestamp();
            // A null legacy test date is converted as an empty string, the same way as in
            // AddTestSuite.
            BoothTestResult btr = new BoothTestResult()
            {
                Id = GetNewId(KeyToken),
                Booth = booth,
                BoothId = booth.Id,
                TestName = data.TestName,
                TestDate = ConvertLegacyAuditDate(data.TestDate ?? string.Empty),
                RecordStatus = (int)RecordStatus.Active,
                CreatedOn = ts,
                LastModified = ts
            };
            db.BoothTestResults.Add(btr);

            // The equipment and the third octave results are attached to btr, which has already
            // been added to the context.
            AddEquipmentUsedInTest(db, btr, data);
            AddAmbientResults(db, btr, data);
        }
        #endregion
    }
}
