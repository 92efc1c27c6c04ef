using Torritix.Client.Framework.AutoUpdate.Common;

namespace Torritix.Client.Framework.UpdateManager.Plugin
{
    /// <summary>
    /// Chooses the installer for a queued item.
    /// </summary>
    public interface IInstallationFactory
    {
        IApplicationInstaller GetInstaller(ExecutionInfo item);
    }
}
