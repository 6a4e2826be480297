/*
 * Drives the built installer as a child process against a scratch state folder, then reads back
 * what it left there. Each test instance makes its own folder, copies the registry stubs into it
 * and deletes it on Dispose, so no test sees another's keys or services. Run aims the child's
 * registry, services folder and program-files folder at this state through environment variables,
 * so the checks can read the outcome as plain files: services under state/services, and registry
 * keys as folders holding a values.xml under state/registry/LocalMachine.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Runs the built OpenVPNInstallation.exe under Mono, as it is run on Windows from the client's
    /// folder (-install / -uninstall), with the stand-in host programs of stubs/programfiles and a
    /// registry copied from stubs/registry. Every run must end with exit code 0.
    /// </summary>
    public sealed class OpenVpnInstallationTests : IDisposable
    {
        /// <summary>
        /// A fresh GUID per instance; xUnit builds a new instance for every test, so each test
        /// starts from an untouched copy of the registry.
        /// </summary>
        private readonly string state = Path.Combine(Path.GetTempPath(), "ovi-" + Guid.NewGuid().ToString("N"));
        private readonly string stubs;

        public OpenVpnInstallationTests()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // Climbs from the test binaries' folder to the one holding Client.sln, the folder that
            // also holds stubs.
            while (!File.Exists(Path.Combine(dir, "Client.sln")))
                dir = Path.GetDirectoryName(dir);
            stubs = Path.Combine(dir, "stubs");
            CopyDirectory(Path.Combine(stubs, "registry"), Path.Combine(state, "registry"));
        }

        public void Dispose()
        {
            Directory.Delete(state, true);
        }

        private string Run(params string[] args)
        {
            // The exe path is quoted so a temp or build folder with spaces stays one argument; the
            // flags are joined after it unquoted.
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "OpenVPNInstallation.exe") + "\" " + string.Join(" ", args));
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            // Mono keeps its registry as files at MONO_REGISTRY_PATH, which is what lets KeyFolder
            // read the keys back.
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(state, "registry");
            info.EnvironmentVariables["MIRALIO_SERVICES"] = Path.Combine(state, "services");
            // exe_path is later asserted to start with this folder, which shows the installer
            // located openvpn.exe through this variable.
            info.EnvironmentVariables["programfiles"] = Path.Combine(stubs, "programfiles");
            // Makes Mono resolve the installer's Windows-style paths without regard to case or
            // backslashes.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (Process process = Process.Start(info))
            {
                // Output is read to the end before WaitForExit, since waiting first could block
                // once the redirected pipe's buffer is full.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
                return output;
            }
        }

        private string KeyFolder(string path)
        {
            // Key paths are given in lower case with forward slashes, matching the folder names
            // the checks below expect under LocalMachine.
            return Path.Combine(state, "registry", "LocalMachine", path);
        }

        private string ServiceFile(string name)
        {
            return Path.Combine(state, "services", name);
        }

        [Fact]
        public void InstallRegistersServiceGrantsRightsAndWritesKeys()
        {
            string output = Run("-install");

            Assert.True(File.Exists(ServiceFile("OpenVPNService")));
            Assert.Equal("everyone=STOE", File.ReadAllText(ServiceFile("OpenVPNService.acl")).Trim());
            Assert.EndsWith("Key Created", output.Trim());
            XElement values = XElement.Load(Path.Combine(KeyFolder("software/wow6432node/openvpn"), "values.xml"));
            var written = values.Elements("value").ToDictionary(v => (string)v.Attribute("name"), v => v.Value);
            string data = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            // Exactly nine values, each checked below, so any extra or missing value fails the
            // test.
            Assert.Equal(9, written.Count);
            Assert.Equal("1", written["allow_edit"]);
            Assert.Equal("1", written["allow_password"]);
            // Both folders are expected under the all-users application data folder, in
            // Miralio\config and Miralio\log.
            Assert.Equal(Path.Combine(data, "Miralio", "config"), written["config_dir"]);
            Assert.Equal("ovpn", written["config_ext"]);
            Assert.EndsWith("openvpn.exe", written["exe_path"]);
            Assert.StartsWith(Path.Combine(stubs, "programfiles"), written["exe_path"]);
            Assert.Equal("1", written["log_append"]);
            Assert.Equal(Path.Combine(data, "Miralio", "log"), written["log_dir"]);
            Assert.Equal("NORMAL_PRIORITY_CLASS", written["priority"]);
            Assert.Equal("1", written["service_only"]);
        }

        [Fact]
        public void InstallReplacesAnEarlierConfiguration()
        {
            Run("-install");
            Run("-install");

            Assert.True(File.Exists(ServiceFile("OpenVPNService")));
            string log = File.ReadAllText(ServiceFile("requests.log"));
            // One "-remove" request per run, two in all: each install removes the earlier service
            // before registering it again.
            Assert.Equal(2, log.Split('\n').Count(l => l.Contains("openvpnserv.exe -remove")));
            XElement values = XElement.Load(Path.Combine(KeyFolder("software/wow6432node/openvpn"), "values.xml"));
            // Still nine values after the second run, so the rerun replaced the key's values
            // instead of adding to them.
            Assert.Equal(9, values.Elements("value").Count());
        }

        [Fact]
        public void UninstallRemovesServiceAndBothKeys()
        {
            Run("-install");
            // A second OpenVPN key outside wow6432node, so uninstall is shown to delete both keys.
            Directory.CreateDirectory(KeyFolder("software/openvpn"));
            File.WriteAllText(Path.Combine(KeyFolder("software/openvpn"), "values.xml"), "<values>\n</values>\n");

            Run("-uninstall");

            Assert.False(File.Exists(ServiceFile("OpenVPNService")));
            Assert.False(Directory.Exists(KeyFolder("software/wow6432node/openvpn")));
            Assert.False(Directory.Exists(KeyFolder("software/openvpn")));
            // Only the openvpn key is deleted; its parent key must survive.
            Assert.True(Directory.Exists(KeyFolder("software/wow6432node")));
        }

        [Fact]
        public void NoArgumentDoesNothing()
        {
            string output = Run();

            Assert.Equal("", output);
            // Run with no flag, the installer must leave no services folder and no key behind.
            Assert.False(Directory.Exists(Path.Combine(state, "services")));
            Assert.False(Directory.Exists(KeyFolder("software/wow6432node/openvpn")));
        }

        /// <summary>
        /// Recursive copy; File.Copy here never finds an existing target because the state folder
        /// is new for each test.
        /// </summary>
        private static void CopyDirectory(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from))
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            foreach (string dir in Directory.GetDirectories(from))
                CopyDirectory(dir, Path.Combine(to, Path.GetFileName(dir)));
        }
    }
}
