using System;
using System.IO;
using System.Xml;
using miralio.App_Code;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The client's settings (J22 save, J20 the DNS to revert, J13 chart unit and duration, J14 the
    /// connection log), kept in settings.xml as SettingsPage.ReadSetting reads it back.
    /// </summary>
    public sealed class AppSettingsTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "settings-" + Guid.NewGuid().ToString("N"));

        private string SettingsFile
        {
            get { return Path.Combine(folder, AppSettings.SettingsFileName); }
        }

        public void Dispose()
        {
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
        }

        [Fact]
        public void SavedSettingsAreReadBackAndReadableByNodeName()
        {
            AppSettings settings = new AppSettings(SettingsFile);
            settings.Username = "alice";
            settings.SuccessServerId = 42;
            settings.SuccessServerProtocol = ProtocolEnum.SSTP;
            settings.Redial = true;
            settings.Bound = 250;
            settings.EncryptionState = "High Security Mode (256 bit encryption)";
            settings.RevertDns = "8.8.4.4===Ethernet---SYSTEM\\Interfaces\\{1}<<<";
            settings.Save();

            AppSettings read = new AppSettings(SettingsFile);
            Assert.Equal("alice", read.Username);
            Assert.Equal(42, read.SuccessServerId);
            Assert.Equal(ProtocolEnum.SSTP, read.SuccessServerProtocol);
            Assert.True(read.Redial);
            Assert.Equal(250, read.Bound);
            Assert.Equal("High Security Mode (256 bit encryption)", read.EncryptionState);

            // SettingsPage.ReadSetting: the child of the document element by node name, its value attribute.
            XmlDocument document = new XmlDocument();
            document.Load(SettingsFile);
            Assert.Equal(settings.RevertDns, document.DocumentElement.SelectSingleNode("RevertDns").Attributes["value"].Value);
        }

        [Fact]
        public void UnreadableFileOrValuesGiveDefaults()
        {
            Directory.CreateDirectory(folder);
            File.WriteAllText(SettingsFile, "<settings><Bound value=\"tall\"/><SuccessServerProtocol value=\"Carrier\"/><Redial value=\"true\"/>");
            AppSettings broken = new AppSettings(SettingsFile);
            Assert.False(broken.Redial);

            File.WriteAllText(SettingsFile, "<settings><Bound value=\"tall\"/><SuccessServerProtocol value=\"Carrier\"/><Redial value=\"true\"/></settings>");
            AppSettings partly = new AppSettings(SettingsFile);
            Assert.Equal(100, partly.Bound);
            Assert.Equal(ProtocolEnum.Automatic, partly.SuccessServerProtocol);
            Assert.True(partly.Redial);
            Assert.Equal("kbps", partly.ChartUnit);
        }

        [Fact]
        public void ChartUnitAndDurationChangesAreAnnounced()
        {
            AppSettings settings = new AppSettings(SettingsFile);
            string unit = null;
            int interval = 0;
            settings.SpeedUnitChanged += (sender, e) => unit = e.Unit;
            settings.RefreshIntervalChanged += (sender, e) => interval = e.Interval;

            settings.ChartUnit = "mbps";
            settings.ChartDuration = 600;

            Assert.Equal("mbps", unit);
            Assert.Equal(600, interval);
            Assert.Equal("10 minutes", settings.ChartDurations[settings.ChartDuration]);
        }

        [Fact]
        public void ConnectionLogKeepsEveryLine()
        {
            AppSettings settings = new AppSettings(SettingsFile);
            settings.AppendLog("Connected to Paris");
            settings.AppendLog("Disconnected");

            string[] lines = File.ReadAllLines(settings.ConnectionLogPath);
            Assert.Equal(2, lines.Length);
            Assert.EndsWith("Connected to Paris", lines[0]);
            Assert.EndsWith("Disconnected", lines[1]);
        }
    }
}
