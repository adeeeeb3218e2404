/*
 * Round-trips a CalibrationHistory through XML the same way G4 writes and reads its log, and
 * checks that entries compare equal by content. It also checks that a raw meter history block maps
 * into CalHistory2_t in type-major order, with a fixed byte layout for each entry. Each test
 * instance uses its own temporary log file.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using BrireTo.SelmeVex.LDCommon.Core;
using BrireTo.SelmeVex.LDCommon.Legacy;
using Xunit;

namespace BrireTo.Tests.LDCommon
{
    public class CalibrationHistoryTests : IDisposable
    {
        /// <summary>
        /// A GUID in the file name keeps each test's log apart.
        /// </summary>
        private readonly string logPath = Path.Combine(Path.GetTempPath(), "CalibrationHistoryLog-" + Guid.NewGuid().ToString("N") + ".xml");

        public void Dispose()
        {
            // A test that fails before saving leaves no file, so the delete only runs when the
            // file exists.
            if (File.Exists(logPath))
                File.Delete(logPath);
        }

        /// <summary>
        /// A meter record with a full 36-band spectrum running from 90 to 125. bins says how many
        /// of those bands the entry claims.
        /// </summary>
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
            // Setting XmlResolver to null stops the reader from resolving external DTDs or
            // entities.
            using (var stream = new FileStream(logPath, FileMode.OpenOrCreate))
            using (var reader = new XmlTextReader(stream) { XmlResolver = null })
            {
                // CanDeserialize checks that the root element matches CalibrationHistory before
                // Deserialize is tried.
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
            // A non-zero deviation is set after construction to show that it is written and read
            // back.
            history[1].Deviation = 0.1f;

            Save(history);
            CalibrationHistory read = Load();

            Assert.Equal(2, read.Count);
            // == compares entries by content, so the copies read from the file match the
            // originals.
            Assert.True(read[0] == history[0]);
            Assert.True(read[1] == history[1]);
            Assert.Equal("LxT 1234", read[0].ModelSerialKey);
            Assert.Equal(CalibrationType.LegacyCalCheck, read[1].CalibrationType);
            Assert.Equal(0.1f, read[1].Deviation);
            Assert.Equal(114f, read[1].CalibrationLevel);
            // The entry with 36 bins keeps all 36 bands; the last is 90 + 35 = 125.
            Assert.Equal(36, read[0].Bins);
            Assert.Equal(125f, read[0].SpectralData[35]);
            // The cal check was built with 0 bins, so it reports no spectral data.
            Assert.False(read[1].SpectralDataAvailable);

            string xml = File.ReadAllText(logPath);
            Assert.Contains("<CalibrationHistory", xml);
            // The type is stored by its enum name, not its number.
            Assert.Contains("<CalibrationType>LegacyCalCheck</CalibrationType>", xml);
        }

        [Fact]
        public void EntryReadAgainFromTheMeterEqualsTheLoggedOne()
        {
            Save(new CalibrationHistory { new Calibration(CalibrationType.LegacyCalibration, "PRM2103", "LxT", "1234", MeterEntry(1600000000, 0.4f, 12), 0f) });
            CalibrationHistory logged = Load();

            var again = new Calibration(CalibrationType.LegacyCalibration, "PRM2103", "LxT", "1234", MeterEntry(1600000000, 0.4f, 12), 0f);
            // This entry differs only by one second in its date, and the next only by serial
            // number; neither may match the logged entry.
            var later = new Calibration(CalibrationType.LegacyCalibration, "PRM2103", "LxT", "1234", MeterEntry(1600000001, 0.4f, 12), 0f);
            var otherMeter = new Calibration(CalibrationType.LegacyCalibration, "PRM2103", "LxT", "9999", MeterEntry(1600000000, 0.4f, 12), 0f);

            Assert.Contains(logged, c => c == again);
            Assert.DoesNotContain(logged, c => c == later);
            Assert.DoesNotContain(logged, c => c == otherMeter);
            // Only as many bands as bins are kept: 12 of the 36 supplied.
            Assert.Equal(12, again.SpectralData.Length);
        }

        [Fact]
        public void MeterHistoryBlockFillsEveryTypeAndSlotTheHistoryLoopReads()
        {
            // Per entry: date, preamp, scale, offset, bins (4 bytes each), then the band levels.
            const int entrySize = 5 * 4 + SlmConstants.ThirdOctaveBins * 4;
            // The block holds CalTypes groups of CalHists slots each, and every slot is zero
            // except the one filled below.
            var block = new byte[SlmConstants.CalTypes * SlmConstants.CalHists * entrySize];
            // The offset of type 1, slot 3: all the slots of type 0 come first, then three slots
            // of type 1.
            int at = (1 * SlmConstants.CalHists + 3) * entrySize;
            BitConverter.GetBytes(1600000000).CopyTo(block, at);
            BitConverter.GetBytes((int)PreampType.PT_BODY_1P5IN_CSR).CopyTo(block, at + 4);
            BitConverter.GetBytes(1.5f).CopyTo(block, at + 8);
            BitConverter.GetBytes(-26.4f).CopyTo(block, at + 12);
            // bins is set to the full-octave count, and only that many band levels are written
            // after the 20-byte header.
            BitConverter.GetBytes(SlmConstants.FullOctaveBins).CopyTo(block, at + 16);
            for (int i = 0; i < SlmConstants.FullOctaveBins; i++)
                BitConverter.GetBytes(80f + i).CopyTo(block, at + 20 + 4 * i);

            CalHistory2_t history = LDConvert.ByteArrayToStruct<CalHistory2_t>(block);

            Assert.Equal(SlmConstants.CalTypes, history.type.Length);
            Assert.All(history.type, t => Assert.Equal(SlmConstants.CalHists, t.data.Length));
            // Only entries with a positive date count as used, so all the zeroed slots must drop
            // out and leave a single entry.
            var used = history.type.SelectMany(t => t.data).Where(d => d.calibrationDate > 0).ToList();
            CalData2_t entry = Assert.Single(used);
            // The filled slot appears at type[1].data[3], which confirms the type-major layout.
            Assert.Equal(1600000000, history.type[1].data[3].calibrationDate);

            var cal = new Calibration(CalibrationType.LegacyCalibration, "Body", "831C", "10001", entry, 0f);
            Assert.Equal(PreampType.PT_BODY_1P5IN_CSR, cal.PreampType);
            Assert.Equal(-26.4f, cal.CalibrationOffset);
            Assert.Equal(SlmConstants.FullOctaveBins, cal.Bins);
            // 80 + 11 = 91, the twelfth band level written.
            Assert.Equal(91f, cal.SpectralData[11]);
        }

        [Fact]
        public void An831GetsTheTypeOfThe831BranchOfTheHistory()
        {
            // G4's UpdateCalHistoryLog reads the cal checks of, and names the 831 body preamp for,
            // the type SlmConvert gives the model an 831 reports.
            MeterType type = SlmConvert.GetMeterTypeFromModel("831");
            Assert.Equal(MeterType.M831, type);
            // The preamp name depends on the meter type as well as the preamp type.
            Assert.Equal("831 body 1.5\" CSR", SlmLegacy.GetPreampName(type, PreampType.PT_BODY_1P5IN_CSR));
        }
    }
}
