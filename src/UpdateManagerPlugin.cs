using Torritix.Client.Framework.Interfaces;

namespace Torritix.Client.Framework.UpdateManager.Plugin
{
    /// <summary>
    /// The class the host starts: installs the queued updates on start and clears a RebootRequired
    /// status on stop.
    /// </summary>
    public class UpdateManagerPlugin
    {
        private ClientUpdater _ClientUpdater;

        public void Start(IAgent agent)
        {
            _ClientUpdater = new ClientUpdater(agent);
            _ClientUpdater.StartClientUpdater();
        }

        public void Stop()
        {
            _ClientUpdater?.ResetInstallStatus();
        }
    }
}
