/*
 * Opens the SQLite AudCal database as an EF6 context. OpenOrCreate first runs the embedded schema
 * script over a plain SQLite connection, so the tables exist before EF6 reads them, and then
 * returns a context on a second connection to the same file. Both connections come from
 * CreateConnection, which turns on foreign key enforcement, and the attribute on the class makes
 * EF6 use AudCalDbConfiguration for the provider wiring.
 */
using System;
using System.Data.Entity;
using System.Data.SQLite;
using System.IO;
using BrireTo.SelmeVex.LDCommon.Utilities;

namespace BrireTo.Modules.VelbeLix.DataAccess
{
    /// <summary>
    /// The AudCal database (SQLite, *.ldaud). EF6 creates no tables here: OpenOrCreate runs the
    /// schema shipped with the library (AudCalSchema.sql), which only adds what is missing.
    /// </summary>
    [DbConfigurationType(typeof(AudCalDbConfiguration))]
    public class AudCalContext : DbContext
    {
        /// <summary>
        /// Must match the name under which the script is embedded, or ReadSchema finds no stream
        /// and throws.
        /// </summary>
        private const string SchemaResource = "BrireTo.Modules.VelbeLix.DataAccess.AudCalSchema.sql";

        static AudCalContext()
        {
            // A null initializer stops EF6 from creating, checking or migrating the database, so
            // tables come only from the script; a context built straight from the constructor may
            // query a file that has none.
            Database.SetInitializer<AudCalContext>(null);
        }

        /// <summary>
        /// Passing true makes the context own the connection, so disposing the context also
        /// disposes it.
        /// </summary>
        public AudCalContext(string databaseFile)
            : base(CreateConnection(databaseFile), true)
        {
        }

        public DbSet<Manufacturer> Manufacturers { get; set; }
        public DbSet<Model> Models { get; set; }
        public DbSet<Customer> Customers { get; set; }
        public DbSet<Location> Locations { get; set; }
        public DbSet<Meter> Meters { get; set; }
        public DbSet<Preamp> Preamps { get; set; }
        public DbSet<Microphone> Microphones { get; set; }
        public DbSet<Coupler> Couplers { get; set; }
        public DbSet<Mastoid> Mastoids { get; set; }
        public DbSet<Calibrator> Calibrators { get; set; }
        public DbSet<MastoidCouplerResponseXref> MastoidCouplerResponseXrefs { get; set; }
        public DbSet<Transducer> Transducers { get; set; }
        public DbSet<Audiometer> Audiometers { get; set; }
        public DbSet<TestSuiteResult> TestSuiteResults { get; set; }
        public DbSet<Booth> Booths { get; set; }
        public DbSet<FrequencyResult> FrequencyResults { get; set; }
        public DbSet<DistortionResult> DistortionResults { get; set; }
        public DbSet<HearingLevelResult> HearingLevelResults { get; set; }
        public DbSet<LinearityResult> LinearityResults { get; set; }
        public DbSet<PulseResult> PulseResults { get; set; }
        public DbSet<CrossTalkResult> CrossTalkResults { get; set; }
        public DbSet<FreqModulationResult> FreqModulationResults { get; set; }
        public DbSet<NarrowBandResult> NarrowBandResults { get; set; }
        public DbSet<BroadBandResult> BroadBandResults { get; set; }
        public DbSet<SpeechResult> SpeechResults { get; set; }
        public DbSet<BoothTestResult> BoothTestResults { get; set; }
        public DbSet<AmbientResult> AmbientResults { get; set; }
        public DbSet<ReceiverSet> ReceiverSets { get; set; }
        public DbSet<EquipmentUsedInTest> EquipmentUsedInTests { get; set; }

        /// <summary>
        /// The AudCal database G4 works with (and points its helper at): registry Options\AudCalDataPath.
        /// Empty when none is set.
        /// </summary>
        public static string DefaultDatabaseFile => RegistryAccess.Get<string>("Options", "AudCalDataPath", string.Empty);

        /// <summary>
        /// Opens the AudCal database file, creating the file and any missing table first.
        /// </summary>
        public static AudCalContext OpenOrCreate(string databaseFile)
        {
            // An unset registry value from DefaultDatabaseFile is empty, so it ends here in an
            // ArgumentException.
            if (string.IsNullOrWhiteSpace(databaseFile))
            {
                throw new ArgumentException("No AudCal database file is given.", nameof(databaseFile));
            }
            // GetFullPath comes first so that a bare name such as audcal.ldaud resolves against
            // the current directory and yields a real folder instead of an empty path.
            string folder = Path.GetDirectoryName(Path.GetFullPath(databaseFile));
            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }

            // This connection only runs the script and is disposed before the context opens its
            // own.
            using (SQLiteConnection connection = CreateConnection(databaseFile))
            {
                connection.Open();
                using (SQLiteCommand command = connection.CreateCommand())
                {
                    // The whole script goes in one command and runs again each time an existing
                    // file is opened.
                    command.CommandText = ReadSchema();
                    command.ExecuteNonQuery();
                }
            }
            return new AudCalContext(databaseFile);
        }

        private static SQLiteConnection CreateConnection(string databaseFile)
        {
            // SQLite leaves foreign key enforcement off unless each connection asks for it, so
            // both the script connection and the context connection get it here.
            var builder = new SQLiteConnectionStringBuilder
            {
                DataSource = databaseFile,
                ForeignKeys = true
            };
            return new SQLiteConnection(builder.ConnectionString);
        }

        private static string ReadSchema()
        {
            // GetManifestResourceStream gives null for an unknown name instead of throwing, hence
            // the check below.
            using (Stream stream = typeof(AudCalContext).Assembly.GetManifestResourceStream(SchemaResource))
            {
                if (stream == null)
                {
                    throw new InvalidOperationException("The AudCal schema is missing from " + typeof(AudCalContext).Assembly.GetName().Name + ".");
                }
                using (var reader = new StreamReader(stream))
                {
                    return reader.ReadToEnd();
                }
            }
        }
    }
}
