/*
 * Runs the whole plug-in against the registry and real processes. It queues an EXE, an MSI and an
 * item whose hash does not match, starts the plug-in with a TestAgent and waits until the plug-in
 * logs that no restart is needed. It then checks what each installer did, that all installer files
 * and both queue values are gone, and what Stop does with the recorded status. A second test
 * drives ClientUpdaterHelper with a TestInstaller returning 3010 to show ResetInstallStatus
 * clearing RebootRequired.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Torritix.Client.Framework.AutoUpdate.Common;
using Xunit;

namespace Torritix.Client.Framework.UpdateManager.Plugin.Tests
{
    public class UpdateManagerPluginTests : FolderTest
    {
        private const string Product = "PluginTest";
        private readonly RecordingLog _HostLog = new RecordingLog();

        public UpdateManagerPluginTests()
        {
            Log.LogInstance = _HostLog;
        }

        [Fact]
        public void StartInstallsTheQueuedUpdatesAndStopLeavesNoRebootRequired()
        {
            // exe.args is read from Folder afterwards, so the test expects the script to run with
            // Folder as its working directory.
            string exe = WriteScript("setup.exe", "echo \"$*\" > exe.args");
            string msi = WriteFile("update.msi", "package");
            // Its expected hash is the first script's, so it must fail validation, and other.ran
            // must never be created.
            string mismatched = WriteScript("other.exe", "touch other.ran");
            // Set beforehand so that the reset to NoRebootRequired on start can be seen in the
            // log.
            RegistryUtility.SetInstallStatusRegKey(InstallStatus.RebootRequired, Product, HelperMethods.GetOsArchitecture());
            InstallQueue.Write(Product, new byte[] { 7, 8, 9 },
                new ExecutionInfo { FilePath = exe, Arguments = "/S /D=/opt/acme", Hash = Sha256(exe) },
                new ExecutionInfo { FilePath = msi, Arguments = "/qn REBOOT=ReallySuppress", Hash = Sha256(msi) },
                new ExecutionInfo { FilePath = mismatched, Arguments = "/S", Hash = Sha256(exe) });

            var plugin = new UpdateManagerPlugin();
            plugin.Start(new TestAgent());
            // Start returns before the installs finish, so the test polls the log for the final
            // message.
            WaitForLog("Info: No restart required");

            string[] messages = _HostLog.Messages;
            Assert.Contains("Info: UpdateManagerService restart caused InstallStatus reset to NoRebootRequired.", messages);
            Assert.Equal("/S /D=/opt/acme", File.ReadAllText(Path.Combine(Folder, "exe.args")).Trim());
            Assert.Contains("Info: Command to be run: msiexec.exe /i \"" + msi + "\" /qn REBOOT=ReallySuppress", messages);
            Assert.Contains("Info: MsiPackageInstaller: installation exited with return code: 0", messages);
            Assert.Contains("Error: The checksum validation failed for installer:" + mismatched, messages);
            // Only the script's output remains: every installer file, including the rejected one,
            // has been deleted.
            Assert.Equal(new[] { "exe.args" }, Directory.GetFiles(Folder).Select(Path.GetFileName));
            // Both values being gone shows that the queue was consumed.
            Assert.Null(InstallQueue.Read(Product));
            Assert.Null(InstallQueue.Read(Product + "Seed"));
            // Exactly three such lines are expected, one for each of the three queued items.
            Assert.Equal(3, messages.Count(m => m == "Info: ClientUpdateHelper: installation status code: NoRebootRequired"));

            // The last installer recorded NoRebootRequired, so stopping leaves the registry as it is.
            RegistryUtility.SetInstallStatusRegKey(InstallStatus.RebootRequired, Product, HelperMethods.GetOsArchitecture());
            plugin.Stop();
            // Stop logs the status it holds in memory, not the registry value written just before
            // it.
            Assert.Contains("Info: ClientUpdateHelper InstallStatus before shutdown is NoRebootRequired", _HostLog.Messages);
            Assert.Equal(InstallStatus.RebootRequired,
                RegistryUtility.GetInstallStatusRegKey(Product, HelperMethods.GetOsArchitecture()));
        }

        [Fact]
        public void ResetInstallStatusClearsTheRebootRequiredThatTheLastInstallerRecorded()
        {
            var agent = new TestAgent();
            // The third argument replaces the installer factory, so every item is handed to the
            // TestInstaller.
            var helper = new ClientUpdaterHelper(agent, HelperMethods.GetOsArchitecture(),
                new TestInstaller { ReturnCode = (int)MsiReturnCodes.RebootRequired });
            string msi = WriteFile("update.msi", "package");
            // The status is recorded under this static product name, so it must be set before
            // finalizing.
            UpdateManagerHelper.UpgradingProductName = Product;

            // The hash is the file's real digest, so the item passes validation and its 3010 code
            // is recorded as RebootRequired.
            helper.FinalizeInstallation(new Queue<ExecutionInfo>(new[] { new ExecutionInfo { FilePath = msi, Hash = Sha256(msi) } }),
                new Dictionary<ExecutionInfo, MsiReturnCodes>());
            Assert.Equal(InstallStatus.RebootRequired,
                RegistryUtility.GetInstallStatusRegKey(Product, HelperMethods.GetOsArchitecture()));

            // An updater built over the same helper turns the recorded RebootRequired back into
            // NoRebootRequired.
            new ClientUpdater(agent, helper).ResetInstallStatus();
            Assert.Equal(InstallStatus.NoRebootRequired,
                RegistryUtility.GetInstallStatusRegKey(Product, HelperMethods.GetOsArchitecture()));
        }

        /// <summary>
        /// Polls every 100 ms and fails the test if the message has not appeared within two
        /// minutes.
        /// </summary>
        private void WaitForLog(string message)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!_HostLog.Messages.Contains(message))
            {
                Assert.True(watch.Elapsed < TimeSpan.FromMinutes(2), "The plug-in did not finish: " + message);
                Thread.Sleep(100);
            }
        }
    }
}
