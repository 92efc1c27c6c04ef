/*
 * Runs one pass of queued client installations on a background task, then asks the agent for a
 * restart if an installer reports that one is needed. The constructor derives the product name
 * from the agent's service name. BeginInstallSequence first clears a RebootRequired status left in
 * the registry. It then has ClientUpdaterHelper decode the queue and run each installer, and
 * finally passes the collected ReturnCodes to TriggerRestart. ReturnCodes is shared state: the
 * helper fills it during installation, and it is read only after the queue has been drained, so
 * the restart decision sees the whole run.
 */
using System;
using System.Collections.Generic;
using Torritix.Client.Framework.AutoUpdate.Common;
using Torritix.Client.Framework.AutoUpdate.Interfaces;
using Torritix.Client.Framework.Interfaces;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;

using Architecture = Torritix.Client.Framework.AutoUpdate.Interfaces.Architecture;

namespace Torritix.Client.Framework.UpdateManager.Plugin
{
    public class ClientUpdater
    {
        #region Fields

        /// <summary>
        /// Does the queue decoding, the installing, the registry status writes and the restart
        /// request; the second constructor injects it.
        /// </summary>
        private readonly ClientUpdaterHelper _ClientUpdaterHelper;
        /// <summary>
        /// Detected once per instance and passed with every registry call made here.
        /// </summary>
        private readonly Architecture _OsArchitecture;

        #endregion

        #region Constructors

        public ClientUpdater(IAgent agent)
        {
            ServiceName = agent.ServiceName;
            _OsArchitecture = HelperMethods.GetOsArchitecture();
            ReturnCodes = new Dictionary<ExecutionInfo, MsiReturnCodes>();
            // The helper gets the same architecture value, so its registry writes use the same
            // setting as the status reads in this class.
            _ClientUpdaterHelper = new ClientUpdaterHelper(agent, _OsArchitecture);
            // The second constructor skips this assignment, so code built through it depends on the
            // static name set elsewhere.
            UpdateManagerHelper.UpgradingProductName = UpgradingProductName;
        }

        /// <summary>
        /// Takes a prebuilt helper, for example one built with a substitute installation factory;
        /// the helper's own architecture is not compared with _OsArchitecture.
        /// </summary>
        public ClientUpdater(IAgent agent, ClientUpdaterHelper clientUpdaterHelper)
        {
            ServiceName = agent.ServiceName;
            _OsArchitecture = HelperMethods.GetOsArchitecture();
            ReturnCodes = new Dictionary<ExecutionInfo, MsiReturnCodes>();
            _ClientUpdaterHelper = clientUpdaterHelper;
        }

        #endregion

        #region Properties

        private string ServiceName { get; }
        /// <summary>
        /// Removes every occurrence of "UpdateManagerService" from the service name, so
        /// "SampleUpdateManagerService" gives "Sample"; a null service name yields null.
        /// </summary>
        private string UpgradingProductName => ServiceName?.Replace("UpdateManagerService", string.Empty);

        /// <summary>
        /// FinalizeInstallation adds only the items whose installer reported success, and
        /// TriggerRestart reads them afterwards; Add throws ArgumentException on a key already
        /// present, and the helper catches that per item.
        /// </summary>
        public Dictionary<ExecutionInfo, MsiReturnCodes> ReturnCodes { get; }

        #endregion

        #region Methods

        #region Public Methods

        internal void StartClientUpdater()
        {
            // Returns at once; the task is not kept, so callers cannot await it or see its
            // exceptions.
            Task.Factory.StartNew(BeginInstallSequence);
        }


        #endregion

        #region Private Methods

        private void BeginInstallSequence()
        {
            Log.Trace("Agent Name: " + UpgradingProductName + " " + ServiceName);
            // Reads the status with the static product name, while the queue lookup and the
            // restart use the instance property.
            InstallStatus installStatus = RegistryUtility.GetInstallStatusRegKey(UpdateManagerHelper.UpgradingProductName,_OsArchitecture);
            // Clearing a stale RebootRequired before installing matters because each processed
            // item overwrites the status; without it, a value left from an earlier run would
            // survive an empty queue.
            ResetInstallStatus(installStatus,
                string.Format("InstallStatus in the registry on start is {0}",installStatus),
                "UpdateManagerService restart caused InstallStatus reset to NoRebootRequired.");
            Log.Debug("BootstrapperService: Inside Begin Install Sequence");
            InstallSequenceHelper();
            Log.Debug("BootstrapperService: Exiting Begin Install Sequence");

            // Runs only after the whole queue is processed, so one restart request covers every
            // installer in the run.
            _ClientUpdaterHelper.TriggerRestart(ReturnCodes, UpgradingProductName);
        }



        [ExcludeFromCodeCoverage]
        private void InstallSequenceHelper()
        {
            Log.Debug("BootstrapperService: Inside InstallSequenceHelper");
            try
            {
                // Null and empty both mean there is nothing to install; the helper returns an
                // empty queue when the registry value is absent or cannot be decrypted.
                Queue<ExecutionInfo> execQueue = _ClientUpdaterHelper.OrganizeInstallCandidates(UpgradingProductName);

                if (execQueue != null && execQueue.Any())
                {
                    _ClientUpdaterHelper.FinalizeInstallation(execQueue, ReturnCodes);
                }
            }
            catch (Exception e)
            {
                // Errors are logged and swallowed, so BeginInstallSequence still reaches
                // TriggerRestart with whatever ReturnCodes were gathered.
                Log.Error(e.ToString());
            }

            Log.Debug("BootstrapperService: Exiting InstallSequenceHelper");
        }



        #endregion

        /// <summary>
        /// Uses the helper's in-memory status from the last processed item rather than the
        /// registry, and writes NoRebootRequired only when that status is RebootRequired.
        /// </summary>
        public void ResetInstallStatus()
        {
            ResetInstallStatus(_ClientUpdaterHelper.InstallationStatus,
                string.Format("ClientUpdateHelper InstallStatus before shutdown is {0}",
                    _ClientUpdaterHelper.InstallationStatus),
                "InstallStatus is reset to NoRebootRequired because of System restart.");
        }

        /// <summary>
        /// Always logs the start message; the registry write and the end message happen only for
        /// RebootRequired, so any other status is left as it is.
        /// </summary>
        private void ResetInstallStatus(InstallStatus installStatus, string logStartMessage, string logEndMessage)
        {
            Log.Info(logStartMessage);

            if (installStatus != InstallStatus.RebootRequired)
            {
                return;
            }

            RegistryUtility.SetInstallStatusRegKey(InstallStatus.NoRebootRequired,
                UpdateManagerHelper.UpgradingProductName, _OsArchitecture);
            Log.Info(logEndMessage);
        }

        #endregion
    }
}
