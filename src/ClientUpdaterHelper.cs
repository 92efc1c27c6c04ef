/*
 * Decrypts a queue of install items kept in the registry, runs each item through the installer the
 * factory picks, and records each outcome in the registry and in a dictionary the caller supplies.
 * OrganizeInstallCandidates has to run before FinalizeInstallation: it records which registry
 * value names it read, and FinalizeInstallation deletes those names once the queue is drained.
 * Every processed item overwrites InstallationStatus and the registry status, so after a run both
 * hold the result of the last item. TriggerRestart then reads the dictionary to decide whether to
 * ask the agent for a system restart.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Torritix.Client.Framework.AutoUpdate.Common;
using Torritix.Client.Framework.AutoUpdate.Interfaces;
using Torritix.Client.Framework.Interfaces;
using Torritix.Client.Framework.Common;
using System.Diagnostics.CodeAnalysis;

using Architecture = Torritix.Client.Framework.AutoUpdate.Interfaces.Architecture;

namespace Torritix.Client.Framework.UpdateManager.Plugin
{
    public class ClientUpdaterHelper
    {
        /// <summary>
        /// Passed to every RegistryUtility call in this class.
        /// </summary>
        private Architecture Architecture { get; }
        private IAgent Agent { get; set; }
        /// <summary>
        /// Holds the value names read by OrganizeInstallCandidates, which FinalizeInstallation
        /// deletes later; a name read twice appears twice, and DeleteUsedRegistryKey's catch
        /// absorbs the repeated delete.
        /// </summary>
        private List<String> ProcessedRegistryKeys { get; } = new List<string>();

        /// <summary>
        /// Internal so it can be replaced; the second constructor takes it directly.
        /// </summary>
        internal IInstallationFactory InstallationFactory;

        /// <summary>
        /// Status of the most recent item handled by FinalizeInstallation; it keeps its enum
        /// default until the first item is processed.
        /// </summary>
        public InstallStatus InstallationStatus;

        public ClientUpdaterHelper(IAgent agent, Architecture arch)
        {
            Architecture = arch;
            Agent = agent;
            InstallationFactory = new InstallationFactory();
        }

        public ClientUpdaterHelper(IAgent agent, Architecture arch, IInstallationFactory installationFactory)
        {
            Architecture = arch;
            InstallationFactory = installationFactory;
            Agent = agent;
        }

        /* Organizes the collection of install candidates */
        public Queue<ExecutionInfo> OrganizeInstallCandidates(string regValueName)
        {
            Log.Debug("ClientUpdaterHelper: Inside OrganizeInstallCandidates.");
            var execQueue = new Queue<ExecutionInfo>();

            try
            {
                Log.Trace("Processing the reg key " + regValueName + " as next item.");
                // The queue and its entropy are two values under one key: the value named
                // regValueName and the same name with "Seed" appended.
                byte[] encryptedQueue = RegistryUtility.GetBinaryValueFromRegistry(
                    @"Software\Torritix\AutoUpdatePlugin\Bootstrapper", regValueName, Architecture);
                byte[] salt = RegistryUtility.GetBinaryValueFromRegistry(
                    @"Software\Torritix\AutoUpdatePlugin\Bootstrapper", regValueName + "Seed", Architecture);

                if (encryptedQueue != null)
                {
                    // The SHA-256 of the seed bytes is the DPAPI entropy, and LocalMachine scope
                    // ties decryption to this machine rather than to one user. A missing seed
                    // makes ComputeHash throw ArgumentNullException, and the catch below turns
                    // that into an empty queue.
                    execQueue =
                        ProtectedData.Unprotect(encryptedQueue, GenerateHashBytes(salt),
                            DataProtectionScope.LocalMachine)
                                        .FromByteArray<Queue<ExecutionInfo>>();
                    Log.Trace("Decrypted installable items added to execution queue.");
                }

                // The names are marked for deletion even when the value was absent. They are not
                // marked when decryption or deserialization throws, because these lines are then
                // skipped.
                Log.Trace("Adding the reg key " + regValueName + " to the set of processed reg keys.");
                ProcessedRegistryKeys.Add(regValueName);
                ProcessedRegistryKeys.Add(regValueName + "Seed");
            }
            catch (Exception processQueueException)
            {
                Log.Error("Exception occurred while processing queue for registry value " + regValueName);
                Log.Info(processQueueException.ToString());
            }

            Log.Debug("ClientUpdaterHelper: Exiting OrganizeInstallCandidates.");
            // Never null here, because an absent value or any failure returns the empty queue
            // created above.
            return execQueue;
        }

        /* Walks through and calls an install on each installer in the execution queue */
        public void FinalizeInstallation(Queue<ExecutionInfo> execQueue,
            Dictionary<ExecutionInfo, MsiReturnCodes> returnCodes)
        {
            Log.Debug("ClientUpdaterHelper: Entering Finalize Installation.");
            Log.Info(string.Format("Execution queue count: {0}", execQueue.Count));
            try
            {
                // Each item is dequeued before work on it starts, so a failed item is dropped
                // rather than retried, and the queue is normally empty afterwards.
                while (execQueue.Count > 0)
                {
                    ExecutionInfo execItem = execQueue.Dequeue();
                    // Stays -1 when msiexec is busy, when the installer cannot be obtained or when
                    // anything throws, and the finally block records that -1.
                    int returnCode = -1;
                    try
                    {
                        Log.Trace("Items in queue to be processed");

                        // IsMsiExecFree is given 60000 ms; a false result skips the item without
                        // deleting its file.
                        if (HelperMethods.IsMsiExecFree(60000))
                        {
                            IApplicationInstaller installer = InstallationFactory.GetInstaller(execItem);
                            Log.Trace("Valid Installer Obtained " + Path.GetExtension(execItem.FilePath));

                            // The installer runs only when the file's hash matches; on a mismatch,
                            // returnCode later takes the installer's untouched initial ReturnCode
                            // of -1.
                            if (CompareCheckSums(execItem))
                            {
                                if (installer.InstallApplication())
                                {
                                    // Only successful installs enter the dictionary, so a failed
                                    // install cannot trigger a restart.
                                    returnCodes.Add(execItem, (MsiReturnCodes)installer.ReturnCode);
                                }
                            }
                            else
                            {
                                Log.Error("The checksum validation failed for installer:" + execItem.FilePath);
                            }

                            // The file is removed whether the install succeeded, failed or failed
                            // its checksum; an exception from CompareCheckSums jumps to the catch
                            // and leaves the file in place.
                            if (File.Exists(execItem.FilePath))
                            {
                                RetryFileDeleteHelper.FileDelete(execItem.FilePath);
                            }

                            returnCode = installer.ReturnCode;
                        }
                        else
                        {
                            Log.Info("Unable to obtain mutex for the msi exec. Installation did not go through.");
                        }
                    }
                    catch (UnknownPackageTypeException unknownPackageTypeException)
                    {
                        Log.Error("The given package type is not supported.");
                        Log.Info(unknownPackageTypeException.ToString());
                    }
                    catch (Exception installationException)
                    {
                        Log.Error("Exception occurred while attempting to install: " +
                                     (execItem.FilePath ?? "File does not exist"));
                        Log.Info(installationException.ToString());
                    }
                    finally
                    {
                       // Runs once per item. With two items, where the first reports
                       // RebootRequired and the second does not, the registry ends with the second
                       // item's status, while returnCodes still holds the reboot entry for
                       // TriggerRestart.
                       WriteInstallStatusToRegistry(returnCode);
                    }
                }

                // Deleting the consumed values means the next OrganizeInstallCandidates finds no
                // queue and returns an empty one; this line is reached only if the loop itself did
                // not throw.
                ProcessedRegistryKeys.ForEach(DeleteUsedRegistryKey);
            }
            catch (Exception e)
            {
                Log.Error("An error occured while processing the execution queue");
                Log.Debug(e.ToString());
            }

            Log.Trace(string.Format("Final execution queue count: {0}", execQueue.Count));
            Log.Debug("ClientUpdaterHelper: Exiting Finalize Installation.");
        }

        private void WriteInstallStatusToRegistry(int returnCode)
        {
            Log.Info(string.Format("ClientUpdateHelper: installation exited with return code: {0}",
                returnCode));
            // HelperMethods.InterpretInstallerExitCode maps the raw exit code, and the field and
            // the registry receive the same value.
            InstallationStatus = HelperMethods.InterpretInstallerExitCode(returnCode);
            RegistryUtility.SetInstallStatusRegKey(InstallationStatus,
                UpdateManagerHelper.UpgradingProductName, Architecture);
            Log.Info(string.Format("ClientUpdateHelper: installation status code: {0}",
                InstallationStatus));
        }

        public void TriggerRestart(Dictionary<ExecutionInfo, MsiReturnCodes> returnCodes, string productName)
        {
            // Only entries with MsiReturnCodes.RebootRequired count; an empty dictionary gives
            // false, so there is no restart.
            bool rebootRequired = returnCodes.Any(x => x.Value == MsiReturnCodes.RebootRequired);
            Log.Info("Inside TriggerRestart");

            if (rebootRequired)
            {
                if (returnCodes.Any())
                {
                    // When several entries need a reboot, only the first one the dictionary
                    // enumerates decides RebootEnabled and the reboot timings.
                    ExecutionInfo execInfo = returnCodes.FirstOrDefault(item => item.Value == MsiReturnCodes.RebootRequired).Key;

                    if (execInfo.RebootEnabled)
                    {
                        Log.Info("Reboot is Enabled");
                        Agent.RebootSettings =
                            GetRebootSettingsFromExecutionInfo(execInfo);
                        // The prompt text is the RebootPromptMessage resource formatted with
                        // productName.
                        Agent.RequestSystemRestart(string.Format(Properties.Resources.RebootPromptMessage, productName));
                    }
                }
            }

            Log.Info(rebootRequired
                ? "Restart required after the installation operation"
                : "No restart required");
        }

        /// <summary>
        /// Copies the three reboot timings from the item; a null item yields a RebootSettings with
        /// its defaults.
        /// </summary>
        public RebootSettings GetRebootSettingsFromExecutionInfo(ExecutionInfo executionInfo = null)
        {
            var rebootSettings = new RebootSettings();

            if (executionInfo != null)
            {
                rebootSettings.NumSecondsBetweenDelays = executionInfo.SnoozeNagFrequency;
                rebootSettings.NumSecondsBeforeShutdown = executionInfo.ForceRebootTime;
                rebootSettings.NumDelays = executionInfo.MaxSnoozes;
            }

            return rebootSettings;
        }

        /* Delete registry keys those were already processed */
        [ExcludeFromCodeCoverage]
        public void DeleteUsedRegistryKey(string key)
        {
            try
            {
                RegistryUtility.DeleteValueNameFromRegistryKey(
                    @"Software\Torritix\AutoUpdatePlugin\Bootstrapper", key, Architecture);
            }
            catch (Exception e)
            {
                Log.Error("An error occured while deleting registry key " + key +
                             " which was already processed.");
                Log.Error(e.ToString());
            }
        }

        /// <summary>
        /// Throws rather than returning false when the hash type is unsupported or the file cannot
        /// be opened; FinalizeInstallation's catch then skips the install.
        /// </summary>
        public bool CompareCheckSums(ExecutionInfo item)
        {
            bool match;
            
            try
            {
                var factory = new CryptoServiceProviderFactory();

                using (HashAlgorithm hash = factory.GetCryptoProvider(item.HashType))
                using (FileStream stream = File.OpenRead(item.FilePath))
                {
                    // BitConverter gives uppercase hex pairs joined by dashes, so bytes 0xAB 0x01
                    // become "AB-01" and then "AB01", which matches a stored "ab01" because the
                    // comparison ignores case.
                    match =
                        string.Equals(BitConverter.ToString(hash.ComputeHash(stream)).Replace("-", String.Empty),
                            item.Hash, StringComparison.OrdinalIgnoreCase);
                }
            }
            catch (Exception ex)
            {
                Log.Error("An exception  occured while generating checksum for installer " + item.FilePath);
                Log.Trace(ex.ToString());
                throw;
            }
            
            return match;
        }

        /// <summary>
        /// Returns the 32-byte SHA-256 of buffer; a null buffer throws.
        /// </summary>
        private static byte[] GenerateHashBytes(byte[] buffer)
        {
            var factory = new CryptoServiceProviderFactory();

            using (HashAlgorithm hash = factory.GetCryptoProvider(HashType.SHA256))
            {
                return hash.ComputeHash(buffer);
            }
        }
    }
}
