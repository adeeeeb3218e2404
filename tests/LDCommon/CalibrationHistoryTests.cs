using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using BrireTo.SelmeVex.LDCommon.Legacy;
using Xunit;

namespace BrireTo.Tests.LDCommon
{
    public class CalibrationHistoryTests : IDisposable
    {
        private readonly string logPath = Path.Combine(Path.GetTempPath(), "CalibrationHistoryLog-" + Guid.NewGuid().ToString("N") + ".xml");

        public void Dispose()
        {
            if (File.Exists(logPath))
                File.Delete(logPath);
        }

        private static CalData2_t MeterEntry(int date, float offset, int bins)
        {
            var spectrum = new float[36];
            for (int i = 0; i < spectrum.Length; i++)
                spectrum[i] = 90f + i;
            return new CalData2_t
            {
                calibrationDate = date,
                preampType = (int)PreampType.LDPrm2103,
                calibrationScale = 1.02f,
                calibrationOffset = offset,
                bins = bins,
                spectralData = spectrum
            };
        }

        // Written and read the way G4's CalHistoryModel does: XmlSerializer over a FileStream,
        // CanDeserialize on an XmlTextReader before Deserialize.
        private void Save(CalibrationHistory history)
        {
            using (var stream = new FileStream(logPath, FileMode.Create))
                new XmlSerializer(typeof(CalibrationHistory)).Serialize(stream, history);
        }

        private CalibrationHistory Load()
        {
            var deserializer = new XmlSerializer(typeof(CalibrationHistory));
            using (var stream = new FileStream(logPath, FileMode.OpenOrCreate))
            using (var reader = new XmlTextReader(stream) { XmlResolver = null })
            {
                Assert.True(deserializer.CanDeserialize(reader));
                return (CalibrationHistory)deserializer.Deserialize(reader);
            }
        }

        [Fact]
        public void HistoryWrittenToXmlIsReadBackEntryForEntry()
        {
            var history = new CalibrationHistory
            {
                new Calibration(CalibrationType.LegacyCalibration, "PRM2103", "LxT", "1234", MeterEntry(1600000000, 0.4f, 36), 0f),
                new Calibration(CalibrationType.LegacyCalCheck, "PRM2103", "LxT", "1234", MeterEntry(1600003600, 114.1f, 0), 114f)
            };
            history[1].Deviation = 0.1f;

            Save(history);
            CalibrationHistory read = Load();

            Assert.Equal(2, read.Count);
            Assert.True(read[0] == history[0]);
            Assert.True(read[1] == history[1]);
            Assert.Equal("LxT 1234", read[0].ModelSerialKey);
            Assert.Equal(CalibrationType.LegacyCalCheck, read[1].CalibrationType);
            Assert.Equal(0.1f, read[1].Deviation);
            Assert.Equal(114f, read[1].CalibrationLevel);
            Assert.Equal(36, read[0].Bins);
            Assert.Equal(125f, read[0].SpectralData[35]);
            Assert.False(read[1].SpectralDataAvailable);

            string xml = File.ReadAllText(logPath);
            Assert.Contains("<CalibrationHistory", xml);
            Assert.Contains("<CalibrationType>LegacyCalCheck</CalibrationType>", xml);
        }

        [Fact]
        public void EntryReadAgainFromTheMeterEqualsTheLoggedOne()
        {
            Save(new CalibrationHistory { new Calibration(CalibrationType.LegacyCalibration, "PRM2103", "LxT", "1234", MeterEntry(1600000000, 0.4f, 12), 0f) });
            CalibrationHistory logged = Load();

            var again = new Calibration(CalibrationType.LegacyCalibration, "PRM2103", "LxT", "1234", MeterEntry(1600000000, 0.4f, 12), 0f);
            var later = new Calibration(CalibrationType.LegacyCalibration, "PRM2103", "LxT", "1234", MeterEntry(1600000001, 0.4f, 12), 0f);
            var otherMeter = new Calibration(CalibrationType.LegacyCalibration, "PRM2103", "LxT", "9999", MeterEntry(1600000000, 0.4f, 12), 0f);

            Assert.Contains(logged, c => c == again);
            Assert.DoesNotContain(logged, c => c == later);
            Assert.DoesNotContain(logged, c => c == otherMeter);
            Assert.Equal(12, again.SpectralData.Length);
        }
    }
}
