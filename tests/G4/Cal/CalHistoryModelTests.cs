/*
 * Builds CalHistoryModel instances without running their constructor, points them at a log file in
 * a temporary folder, and calls the private loader by reflection. Logs are written with
 * XmlSerializer before loading. Entries are built from meter-style CalData2_t records whose dates
 * count whole seconds from SlmConstants.Epoch. xUnit makes a new instance for each test, so each
 * test starts with its own empty folder, which Dispose then removes.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using BrireTo.SelmeVex.G4.Models;
using BrireTo.SelmeVex.LDCommon.Core;
using BrireTo.SelmeVex.LDCommon.Legacy;
using Xunit;

namespace BrireTo.Tests.G4.Cal
{
    /// <summary>
    /// G4's calibration-history log (the Calibration Histories tab): the log is read, its
    /// deviations worked out again, and entries read from meters are added once and only when
    /// they pass the checks. Saving names WPF's dispatcher (its error message), which Mono
    /// cannot compile, so the log is written here the way SaveLogFile writes it.
    /// </summary>
    public class CalHistoryModelTests : IDisposable
    {
        /// <summary>
        /// A new GUID for each instance stops repeated or parallel runs from sharing a log file.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "G4Cal-" + Guid.NewGuid().ToString("N"));

        public CalHistoryModelTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            // The recursive delete also removes any log a test wrote.
            Directory.Delete(folder, true);
        }

        private string LogPath => Path.Combine(folder, "CalibrationHistoryLog.xml");

        // The constructor takes its folder from App, which needs WPF; the model is otherwise
        // plain, so it is given the temporary log path directly.
        private CalHistoryModel Model()
        {
            // GetUninitializedObject runs neither the constructor nor the field initialisers, so
            // every member the tests use must be set by hand here. A member left out stays null.
            var model = (CalHistoryModel)FormatterServices.GetUninitializedObject(typeof(CalHistoryModel));
            model.CalHistories = new CalibrationHistory();
            model.LogPath = LogPath;
            return model;
        }

        private static void Load(CalHistoryModel model)
        {
            // LoadLogFile is private, so it is looked up by name. An exception thrown inside it
            // reaches the test wrapped in a TargetInvocationException.
            typeof(CalHistoryModel).GetMethod("LoadLogFile", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(model, null);
        }

        private void WriteLog(params Calibration[] entries)
        {
            var history = new CalibrationHistory();
            history.AddRange(entries);
            // FileMode.Create truncates any earlier log, so each call writes exactly the given
            // entries.
            using (var stream = new FileStream(LogPath, FileMode.Create))
                new XmlSerializer(typeof(CalibrationHistory)).Serialize(stream, history);
        }

        /// <summary>
        /// Gives whole seconds since SlmConstants.Epoch, the unit calibrationDate uses; the cast
        /// drops any fraction.
        /// </summary>
        private static int Seconds(DateTime utc) => (int)(utc - SlmConstants.Epoch).TotalSeconds;

        /// <summary>
        /// A fixed day in the past, so the date check that refuses future entries (see the refusal
        /// test) accepts entries dated on it.
        /// </summary>
        private static readonly int Day = Seconds(new DateTime(2020, 5, 1, 0, 0, 0, DateTimeKind.Utc));

        /// <summary>
        /// The preamp type, scale and a third-octave spectrum of 90, 91, 92 and so on are fixed.
        /// The offset and level are the values deviations are worked from, and bins defaults to 0.
        /// </summary>
        private static Calibration Entry(CalibrationType type, string serial, string preamp, int date, float offset, float level, int bins = 0)
        {
            var data = new CalData2_t
            {
                calibrationDate = date,
                preampType = (int)PreampType.LDPrm2103,
                calibrationScale = 1.02f,
                calibrationOffset = offset,
                bins = bins,
                spectralData = new float[SlmConstants.ThirdOctaveBins]
            };
            for (int i = 0; i < data.spectralData.Length; i++)
                data.spectralData[i] = 90f + i;
            return new Calibration(type, preamp, "LxT", serial, data, level);
        }

        [Fact]
        public void LoggedCalibrationsAreReadWithFreshDeviationsAndNotAddedTwice()
        {
            Calibration check = Entry(CalibrationType.LegacyCalCheck, "1234", "PRM2103", Day, 114.3f, 114f);
            // The logged deviation of 5 is deliberately stale. After loading it must read 114.3 −
            // 114 = 0.3, which shows the loader works deviations out again instead of keeping the
            // logged value.
            check.Deviation = 5f;
            Calibration cal = Entry(CalibrationType.LegacyCalibration, "1234", "PRM2103", Day + 60, -26.1f, 0f, SlmConstants.ThirdOctaveBins);
            WriteLog(check, cal);

            CalHistoryModel model = Model();
            Load(model);

            Assert.Equal(2, model.CalHistories.Count);
            Assert.True(model.CalHistories[0] == check);
            Assert.Equal(0.3f, model.CalHistories[0].Deviation, 3);
            Assert.Equal(SlmConstants.ThirdOctaveBins, model.CalHistories[1].Bins);
            // A new object with the same content as the logged check is refused, so uniqueness
            // goes by content and not by reference.
            Assert.False(model.AddUniqueHistory(Entry(CalibrationType.LegacyCalCheck, "1234", "PRM2103", Day, 114.3f, 114f)));
            Assert.Equal(2, model.CalHistories.Count);
        }

        [Fact]
        public void EntryThatFailsTheChecksIsRefused()
        {
            CalHistoryModel model = Model();

            // Each entry here fails one check: a date three days ahead, a date years before the
            // test day, an offset of 250, a cal check with a negative level, and a calibration
            // with 5 bins.
            Assert.False(model.AddUniqueHistory(Entry(CalibrationType.LegacyCalibration, "1234", "PRM2103", Seconds(DateTime.UtcNow.AddDays(3)), 0.1f, 0f)));
            Assert.False(model.AddUniqueHistory(Entry(CalibrationType.LegacyCalibration, "1234", "PRM2103", Seconds(new DateTime(2003, 6, 1)), 0.1f, 0f)));
            Assert.False(model.AddUniqueHistory(Entry(CalibrationType.LegacyCalibration, "1234", "PRM2103", Day, 250f, 0f)));
            Assert.False(model.AddUniqueHistory(Entry(CalibrationType.LegacyCalCheck, "1234", "PRM2103", Day, 94f, -1f)));
            Assert.False(model.AddUniqueHistory(Entry(CalibrationType.LegacyCalibration, "1234", "PRM2103", Day, 0.1f, 0f, bins: 5)));

            Assert.Empty(model.CalHistories);
            // Refused entries leave nothing to save, so no log file is created.
            Assert.False(File.Exists(LogPath));
        }

        [Fact]
        public void CompensationDeviationIsTheChangeSinceTheLastCompensationOfTheSameMeterAndPreamp()
        {
            CalHistoryModel model = Model();
            // Stored out of date order: the deviations follow the dates.
            Calibration second = Entry(CalibrationType.Compensation, "1234", "PRM2103", Day + 3600, 0.5f, 0f);
            Calibration first = Entry(CalibrationType.Compensation, "1234", "PRM2103", Day, 0.3f, 0f);
            Calibration otherPreamp = Entry(CalibrationType.Compensation, "1234", "PRM831", Day + 7200, 0.9f, 0f);
            Calibration otherMeter = Entry(CalibrationType.Compensation, "5678", "PRM2103", Day + 7200, 0.8f, 0f);
            // A cal check's deviation is offset minus level, 93.5 − 94 = −0.5, whatever
            // compensations sit beside it.
            Calibration check = Entry(CalibrationType.LegacyCalCheck, "1234", "PRM2103", Day + 60, 93.5f, 94f);
            model.CalHistories.AddRange(new[] { second, first, otherPreamp, otherMeter, check });

            model.CalculateDeviations();

            // The earliest compensation for a meter and preamp pair has nothing before it, so it
            // gets 0. The next one gets 0.5 − 0.3 = 0.2. Entries on another preamp or another
            // serial are the first of their own pair, so they get 0 too.
            Assert.Equal(0f, first.Deviation);
            Assert.Equal(0.2f, second.Deviation, 3);
            Assert.Equal(0f, otherPreamp.Deviation);
            Assert.Equal(0f, otherMeter.Deviation);
            Assert.Equal(-0.5f, check.Deviation, 3);
            // Deviations are worked out without reordering the list, so the entry added first
            // stays first.
            Assert.Same(second, model.CalHistories[0]);
        }

        [Fact]
        public void LogThatIsMissingOrNotACalibrationHistoryLeavesTheHistoryEmpty()
        {
            CalHistoryModel missing = Model();
            Load(missing);
            Assert.Empty(missing.CalHistories);

            // This is well-formed XML with a different root element, which the loader must not
            // read as a history.
            const string other = "<?xml version=\"1.0\"?><Settings><Item>1</Item></Settings>";
            File.WriteAllText(LogPath, other);
            CalHistoryModel model = Model();
            Load(model);

            Assert.Empty(model.CalHistories);
            // The file that could not be read is left as it was, not overwritten with an empty
            // history.
            Assert.Equal(other, File.ReadAllText(LogPath));
        }
    }
}
