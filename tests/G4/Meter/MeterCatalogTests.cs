using System;
using System.IO;
using System.Linq;
using BrireTo.SelmeVex.G4.Core;
using BrireTo.SelmeVex.LDCommon.Core;
using BrireTo.SelmeVex.LDCommon.Legacy;
using Xunit;

namespace BrireTo.Tests.G4.Meter
{
    /// <summary>
    /// The meter catalogue behind the connection tables (Core/MeterCatalog, MeterUniqueId):
    /// what is saved is read back at the next start with no meter connected, lookups treat every
    /// 831 as one model, and the property accessors refuse wrong names and types. The catalogue
    /// lives in G4's shared data folder (SlmCore.GetDefaultPath), so a catalogue file is laid
    /// there before the class starts and removed afterwards. Without a catalogue file G4 reads
    /// the legacy connection tables through MeterViewModel, a WPF class Mono cannot load, so that
    /// branch is not run here.
    /// </summary>
    public class MeterCatalogTests : IDisposable
    {
        private static readonly string Folder = SlmCore.GetDefaultPath(true) + "Misc";
        private static readonly string CatalogFile = Folder + @"\MeterCatalog.txt";
        private static readonly string BackupFile = Folder + @"\BackupCatalog.txt";
        private readonly string[] created;

        public MeterCatalogTests()
        {
            // Directories made here, innermost last, so that only those are removed again.
            created = new[] { Path.GetDirectoryName(Path.GetDirectoryName(Folder)), Path.GetDirectoryName(Folder) }
                .Where(d => !Directory.Exists(d)).ToArray();
            Directory.CreateDirectory(Path.GetDirectoryName(CatalogFile));
            if (!File.Exists(CatalogFile))
                File.WriteAllText(CatalogFile, "<?xml version=\"1.0\"?><ArrayOfMeterUniqueId xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" />");
        }

        public void Dispose()
        {
            File.Delete(CatalogFile);
            File.Delete(BackupFile);
            foreach (string dir in Enumerable.Reverse(created))
            {
                try { Directory.Delete(dir); } catch (IOException) { }
            }
        }

        [Fact]
        public void Saved_meters_come_back_disconnected_and_831_variants_are_one_model()
        {
            MeterCatalog.PopulateCatalog();
            // (Clear names WPF's message box, so the entries are removed one by one.)
            MeterCatalog.GetMeterIDsList().ForEach(MeterCatalog.Remove);
            int tcp = MeterCatalog.Insert(new MeterUniqueId("Roof", MeterType.M831C, "0004321", "10.1.2.3", 80, "pw",
                MeterUniqueId.AvailConnTypes.TCPIP, MeterUniqueId.ConnectionStates.TcpConnected, false));
            int usb = MeterCatalog.Insert(new MeterUniqueId("Bench", MeterType.LxT, "0001234", "", 0, "",
                MeterUniqueId.AvailConnTypes.USB, MeterUniqueId.ConnectionStates.UsbConnected, false));
            Assert.NotEqual(tcp, usb);

            // Connection types are added to, never taken away.
            Assert.True(MeterCatalog.SetProperty(tcp, "AvailConnections", MeterUniqueId.AvailConnTypes.USB));
            Assert.True(MeterCatalog.GetMeterCopyById(tcp).IsAvailConnection(MeterUniqueId.AvailConnTypes.USB | MeterUniqueId.AvailConnTypes.TCPIP));
            Assert.Equal(MeterUniqueId.ConnectionStates.TcpConnected, MeterCatalog.GetProperty<MeterUniqueId.ConnectionStates>(tcp, "ConnectionState"));

            MeterCatalog.SaveCatalog();
            MeterCatalog.PopulateCatalog();

            Assert.Equal(2, MeterCatalog.Count);
            Assert.True(File.Exists(BackupFile));
            MeterUniqueId roof = MeterCatalog.GetMeterCopyById(tcp);
            Assert.Equal("Roof", roof.MeterName);
            Assert.Equal("pw", roof.Password);
            Assert.Equal(MeterUniqueId.ConnectionStates.Unknown, roof.ConnectionState);
            Assert.False(MeterCatalog.IsAlreadyConnected(MeterType.M831C, "0004321"));

            // An 831 lookup finds the 831C; every criterion given must match; the USB meter
            // answers "localhost" whatever its address.
            Assert.Equal(tcp, MeterCatalog.GetMeterByValue(MeterType.M831, "0004321").ID);
            Assert.Null(MeterCatalog.GetMeterByValue(MeterType.M831, "0001234"));
            Assert.Equal(usb, MeterCatalog.GetMeterByValue(MeterType.LxT, "", "localhost").ID);
            Assert.Null(MeterCatalog.GetMeterByValue(MeterType.Unknown));
        }

        [Fact]
        public void Property_access_refuses_unknown_ids_names_and_types()
        {
            MeterCatalog.PopulateCatalog();
            int id = MeterCatalog.Insert(new MeterUniqueId(MeterType.HVM200, "", "10.9.9.9", 80));

            Assert.False(MeterCatalog.SetProperty(id, "Port", "81"));
            Assert.False(MeterCatalog.SetProperty(0, "Port", 81));
            Assert.False(MeterCatalog.SetProperty(id, "NoSuchProperty", 81));
            Assert.Throws<ArgumentException>(() => MeterCatalog.GetProperty<int>(id, "NoSuchProperty"));
            Assert.Throws<ArgumentException>(() => MeterCatalog.GetProperty<string>(id, "Port"));
            Assert.Throws<ArgumentException>(() => MeterCatalog.GetProperty<int>(0, "Port"));
            Assert.Equal(0, MeterCatalog.GetProperty<int>(int.MaxValue, "Port"));

            // An entry with neither serial number nor address is dropped by the clean-up.
            MeterCatalog.SetProperty(id, "IpAddress", "");
            MeterCatalog.CleanUpCatalog(true);
            Assert.Null(MeterCatalog.GetMeterCopyById(id));
        }
    }
}
