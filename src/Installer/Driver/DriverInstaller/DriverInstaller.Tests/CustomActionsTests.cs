/*
 * Runs the custom actions the way the msiexec host does. Each test gets a fresh, randomly named
 * temp folder as its current directory. PrepareMachine then puts windir, the INF store and pnputil
 * there, and Dispose restores the directory and deletes the folder. The static constructor points
 * the Mono registry at a temporary location, so the SharedDlls tests write no real keys. Each test
 * checks the returned ActionResult together with the files in the INF folder or the registry
 * values left behind.
 */
using System;
using System.IO;
using System.Linq;
using DriverInstallation;
using Microsoft.Win32;
using WixToolset.Dtf.WindowsInstaller;
using Xunit;

namespace DriverInstaller.Tests
{
    // Each test calls a custom action as Windows Installer does, in a new temporary folder
    // that stands for the Windows machine, made ready as the msiexec stand-in makes it.
    public class CustomActionsTests : IDisposable
    {
        const string SharedDlls = @"SOFTWARE\Microsoft\Windows\CurrentVersion\SharedDlls";
        /// <summary>
        /// Ends in a backslash so that appending a file name gives the full path used as a
        /// SharedDlls value name.
        /// </summary>
        const string XtuDrivers = @"C:\Program Files\Intel\Intel(R) Extreme Tuning Utility\Drivers\";
        readonly string machine = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        readonly string previousDirectory = Environment.CurrentDirectory;

        /// <summary>
        /// Runs once, before any test instance is built.
        /// </summary>
        static CustomActionsTests()
        {
            // Before the registry is first used, so that no test touches the machine's registry.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));
        }

        public CustomActionsTests()
        {
            Directory.CreateDirectory(machine);
            Environment.CurrentDirectory = machine;
            // Environment variables are process-wide, and PrepareMachine sets windir only when it
            // is unset, so clearing it here points windir at this test's folder instead of the
            // previous one.
            Environment.SetEnvironmentVariable("windir", null);
            Msiexec.Program.PrepareMachine();
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = previousDirectory;
            // The recursive delete also removes the INF store, the pnputil copy and every file the
            // test wrote.
            Directory.Delete(machine, true);
        }

        static void WriteInf(string path, string catalog)
        {
            File.WriteAllText(path, "[Version]\nCatalogFile = " + catalog + ".cat\n");
        }

        static ActionResult InstallDriver(string inf)
        {
            // Session parses this into the single key DriverInfPath, holding the absolute path of
            // the INF in the test folder.
            return CustomActions.InstallDriver(new Session("DriverInfPath=" + Path.GetFullPath(inf)));
        }

        [Fact]
        public void InstallDriverPublishesTheInfInTheDriverStore()
        {
            WriteInf("iccwdt.inf", "iccwdt");

            Assert.Equal(ActionResult.Success, InstallDriver("iccwdt.inf"));
            // pnputil takes the lowest free number starting at 0, so the first add to an empty
            // store is published as oem0.inf.
            Assert.Equal(File.ReadAllText("iccwdt.inf"), File.ReadAllText("INF/oem0.inf"));
        }

        [Fact]
        public void InstallDriverFailsWhenPnputilFails()
        {
            // The file does not exist, so pnputil exits with 2, and the action must turn that into
            // Failure.
            Assert.Equal(ActionResult.Failure, InstallDriver("missing.inf"));
        }

        [Fact]
        public void UninstallDriverDeletesOnlyTheDriverOfItsCatalog()
        {
            // Relative to the current folder, which is windir, so this writes into the INF store.
            WriteInf("INF/oem0.inf", "iccwdt");
            WriteInf("INF/oem1.inf", "other");

            Assert.Equal(ActionResult.Success, CustomActions.UninstallDriver(new Session("DriverCat=iccwdt")));
            // Only the INF whose CatalogFile line names iccwdt.cat is deleted.
            Assert.Equal(new[] { "oem1.inf" }, Directory.GetFiles("INF").Select(Path.GetFileName));
        }

        [Fact]
        public void UninstallDriverFailsWithoutWindir()
        {
            // Clears the windir that PrepareMachine set in the constructor.
            Environment.SetEnvironmentVariable("windir", null);

            Assert.Equal(ActionResult.Failure, CustomActions.UninstallDriver(new Session("DriverCat=iccwdt")));
        }

        [Fact]
        public void CleanupWDTFilesLowersOnlyXtuDriverCountsAboveOne()
        {
            // Passing false makes this a no-op when the key is absent, and it clears values left
            // behind by earlier tests in the same process.
            Registry.LocalMachine.DeleteSubKeyTree(SharedDlls, false);
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(SharedDlls))
            {
                key.SetValue(XtuDrivers + "iccwdt.sys", 3);
                key.SetValue(XtuDrivers + "iccwdt.cat", 1);
                key.SetValue(XtuDrivers + "other.sys", 3);
                key.SetValue(@"C:\Program Files\Other\iccwdt.sys", 3);
            }

            Assert.Equal(ActionResult.Success, CustomActions.CleanupWDTFiles(new Session("")));
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(SharedDlls))
            {
                // Only iccwdt.sys under the XTU Drivers folder drops, from 3 to 2. A count of 1,
                // another file in that folder and the same name in another folder all keep their
                // values.
                Assert.Equal(2, key.GetValue(XtuDrivers + "iccwdt.sys"));
                Assert.Equal(1, key.GetValue(XtuDrivers + "iccwdt.cat"));
                Assert.Equal(3, key.GetValue(XtuDrivers + "other.sys"));
                Assert.Equal(3, key.GetValue(@"C:\Program Files\Other\iccwdt.sys"));
            }
        }

        [Fact]
        public void CleanupWDTFilesFailsWithoutTheSharedDllsKey()
        {
            Registry.LocalMachine.DeleteSubKeyTree(SharedDlls, false);

            Assert.Equal(ActionResult.Failure, CustomActions.CleanupWDTFiles(new Session("")));
        }

        [Fact]
        public void RemoveTelemetryDataDeletesTheTelemetryFolder()
        {
            // On Unix, where backslash is not a separator, this whole string is one folder name
            // inside the current test folder.
            const string telemetry = @"C:\ProgramData\Intel\Intel Extreme Tuning Utility\Intel Telemetry";
            Directory.CreateDirectory(telemetry);
            File.WriteAllText(Path.Combine(telemetry, "data.json"), "{}");

            Assert.Equal(ActionResult.Success, CustomActions.RemoveTelemetryData(new Session("")));
            Assert.False(Directory.Exists(telemetry));
        }

        [Fact]
        public void ServiceStartDelaySucceeds()
        {
            Assert.Equal(ActionResult.Success, CustomActions.ServiceStartDelay(new Session("")));
        }
    }
}
