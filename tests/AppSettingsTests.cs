using System;
using System.IO;
using miralio.App_Code;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The client's settings, kept in settings.xml: those saved from the settings page, the server
    /// and protocol last connected to (restored at start-up), the DNS that secure DNS puts on every
    /// adapter and the one to put back when it is turned off; and the connection log of the status display.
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
        public void SavedSettingsAreReadBack()
        {
            AppSettings settings = new AppSettings(SettingsFile);
            settings.Username = "alice";
            settings.ShouldSaveCredentials = true;
            settings.SuccessServerId = 42;
            settings.SuccessServerProtocol = ProtocolEnum.SSTP;
            settings.Redial = true;
            settings.Bound = 250;
            settings.EncryptionState = "High Security Mode (256 bit encryption)";
            settings.RevertDns = "8.8.4.4===Ethernet---SYSTEM\\Interfaces\\{1}<<<";
            Assert.Equal("8.8.8.8", settings.DnsIP);
            settings.DnsIP = "9.9.9.9";
            settings.Save();

            AppSettings read = new AppSettings(SettingsFile);
            Assert.Equal("alice", read.Username);
            Assert.True(read.ShouldSaveCredentials);
            Assert.Equal(42, read.SuccessServerId);
            Assert.Equal(ProtocolEnum.SSTP, read.SuccessServerProtocol);
            Assert.True(read.Redial);
            Assert.Equal(250, read.Bound);
            Assert.Equal("High Security Mode (256 bit encryption)", read.EncryptionState);
            Assert.Equal("8.8.4.4===Ethernet---SYSTEM\\Interfaces\\{1}<<<", read.RevertDns);
            Assert.Equal("9.9.9.9", read.DnsIP);
        }

        [Fact]
        public void ConnectionLogKeepsEveryLineAsGiven()
        {
            AppSettings settings = new AppSettings(SettingsFile);
            settings.AppendLog("Connected to Paris");
            settings.AppendLog("Disconnected");

            // The callers' lines carry their own time: they are kept as they are.
            Assert.Equal(new[] { "Connected to Paris", "Disconnected" }, File.ReadAllLines(settings.ConnectionLogPath));
        }
    }
}
