/*
 * Exercises ClientUpdaterHelper against the real registry and files in a fresh temporary folder.
 * The tests cover checksum comparison with a file's SHA-256, reading the encrypted install queue
 * that InstallQueue.Write puts under the Bootstrapper key, and choosing reboot settings from the
 * items' return codes. Tests that write a queue delete both of its registry values at the end, so
 * later tests start with no queue for this product. The helper's agent is a TestAgent, which only
 * records restart requests.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Torritix.Client.Framework.AutoUpdate.Common;
using Torritix.Client.Framework.AutoUpdate.Interfaces;
using Xunit;

namespace Torritix.Client.Framework.UpdateManager.Plugin.Tests
{
    public class ClientUpdaterHelperTests : FolderTest
    {
        /// <summary>
        /// The product name differs from the one in the plug-in tests, so the two classes read and
        /// write separate registry values.
        /// </summary>
        private const string Product = "PluginTestHelper";
        private readonly TestAgent _Agent = new TestAgent();
        private readonly ClientUpdaterHelper _Helper;

        public ClientUpdaterHelperTests()
        {
            // Uses the OS architecture, so the helper's registry view matches the one the plug-in
            // tests pass to RegistryUtility.
            _Helper = new ClientUpdaterHelper(_Agent, HelperMethods.GetOsArchitecture());
        }

        [Fact]
        public void CompareCheckSumsMatchesTheFilesSha256InEitherCase()
        {
            string path = WriteFile("setup.exe", "installer");
            string hash = Sha256(path);

            // Sha256 returns upper-case hex, so both spellings are checked to show that the
            // comparison ignores case.
            Assert.True(_Helper.CompareCheckSums(new ExecutionInfo { FilePath = path, Hash = hash.ToUpperInvariant() }));
            Assert.True(_Helper.CompareCheckSums(new ExecutionInfo { FilePath = path, Hash = hash.ToLowerInvariant() }));

            // Appending text changes the file's digest, so the same expected hash must now fail.
            File.AppendAllText(path, "changed");
            Assert.False(_Helper.CompareCheckSums(new ExecutionInfo { FilePath = path, Hash = hash }));
        }

        [Fact]
        public void CompareCheckSumsThrowsForAMissingFileOrAnotherHashType()
        {
            string path = WriteFile("setup.exe", "installer");

            // A missing file surfaces as an exception rather than as a false result.
            Assert.Throws<FileNotFoundException>(() =>
                _Helper.CompareCheckSums(new ExecutionInfo { FilePath = Path.Combine(Folder, "missing.exe") }));
            // HashType declares only SHA256, which is 0, so casting 1 gives an unsupported type
            // that must throw.
            Assert.Throws<InvalidEnumArgumentException>(() =>
                _Helper.CompareCheckSums(new ExecutionInfo { FilePath = path, Hash = Sha256(path), HashType = (HashType)1 }));
        }

        [Fact]
        public void OrganizeInstallCandidatesDecryptsTheQueueInItsOrder()
        {
            // The salt is hashed with SHA-256 to form the entropy that protects the queue, and it
            // is also stored as the Seed value.
            InstallQueue.Write(Product, new byte[] { 1, 2, 3 },
                new ExecutionInfo { FilePath = "first.msi", Arguments = "/qn" },
                new ExecutionInfo { FilePath = "second.exe", Arguments = "/S" });

            Queue<ExecutionInfo> queue = _Helper.OrganizeInstallCandidates(Product);

            // Joining path and arguments checks both fields, and also that the queue yields the
            // items in the order they were written.
            Assert.Equal(new[] { "first.msi /qn", "second.exe /S" }, queue.Select(i => i.FilePath + " " + i.Arguments));
            // Both values are removed so that no later test finds a queue for this product.
            _Helper.DeleteUsedRegistryKey(Product);
            _Helper.DeleteUsedRegistryKey(Product + "Seed");
        }

        [Fact]
        public void OrganizeInstallCandidatesGivesAnEmptyQueueForAMissingOrUnreadableValue()
        {
            // No value under the key yields an empty queue, not null or an exception.
            Assert.Empty(_Helper.OrganizeInstallCandidates(Product + "Missing"));

            // The queue was encrypted with another salt than the one stored beside it.
            InstallQueue.Write(Product, new byte[] { 1, 2, 3 }, new ExecutionInfo { FilePath = "first.msi" });
            // Registry.SetValue with the full HKEY_LOCAL_MACHINE path writes to the key that
            // InstallQueue uses and replaces only the Seed value.
            Microsoft.Win32.Registry.SetValue(@"HKEY_LOCAL_MACHINE\Software\Torritix\AutoUpdatePlugin\Bootstrapper",
                Product + "Seed", new byte[] { 4, 5, 6 });

            // A queue that cannot be unprotected also gives an empty queue.
            Assert.Empty(_Helper.OrganizeInstallCandidates(Product));
            _Helper.DeleteUsedRegistryKey(Product);
            _Helper.DeleteUsedRegistryKey(Product + "Seed");
        }

        [Fact]
        public void TriggerRestartRequestsARestartWithTheSettingsOfTheItemThatReturned3010()
        {
            // Each field gets a distinct number, so the assertion shows the mapping: 600 goes to
            // seconds between delays, 3600 to seconds before shutdown, and 3 to the number of
            // delays.
            var item = new ExecutionInfo { RebootEnabled = true, SnoozeNagFrequency = 600, ForceRebootTime = 3600, MaxSnoozes = 3 };
            // The first entry has reboot enabled but returned Success, so its empty settings must
            // not be the ones applied; the two entries are keyed by reference.
            var returnCodes = new Dictionary<ExecutionInfo, MsiReturnCodes>
            {
                { new ExecutionInfo { RebootEnabled = true }, MsiReturnCodes.Success },
                { item, MsiReturnCodes.RebootRequired }
            };

            _Helper.TriggerRestart(returnCodes, "Acme");

            Assert.Equal(new[] { 600, 3600, 3 }, new[]
            {
                _Agent.RebootSettings.NumSecondsBetweenDelays, _Agent.RebootSettings.NumSecondsBeforeShutdown,
                _Agent.RebootSettings.NumDelays
            });
            // Single() also asserts that exactly one restart was requested.
            Assert.Equal(string.Format(Properties.Resources.RebootPromptMessage, "Acme"), _Agent.RestartMessages.Single());
            Assert.Contains("Acme", _Agent.RestartMessages[0]);
        }

        [Fact]
        public void TriggerRestartRequestsNoneWithoutRebootEnabledOrWithout3010()
        {
            // A 3010 code alone requests nothing while RebootEnabled is false.
            _Helper.TriggerRestart(new Dictionary<ExecutionInfo, MsiReturnCodes>
            {
                { new ExecutionInfo { RebootEnabled = false }, MsiReturnCodes.RebootRequired }
            }, "Acme");
            // Only RebootRequired triggers a restart: RebootInitiated (1641) requests nothing even
            // with reboot enabled.
            _Helper.TriggerRestart(new Dictionary<ExecutionInfo, MsiReturnCodes>
            {
                { new ExecutionInfo { RebootEnabled = true }, MsiReturnCodes.RebootInitiated }
            }, "Acme");

            Assert.Null(_Agent.RebootSettings);
            Assert.Empty(_Agent.RestartMessages);
        }
    }
}
