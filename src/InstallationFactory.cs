/*
 * Chooses the installer by exact, case-sensitive file extension: .msi and .exe get their
 * installers, .zip throws UnknownPackageTypeException, and anything else, such as ".MSI", returns
 * null.
 */
using System.IO;
using Torritix.Client.Framework.AutoUpdate.Common;

namespace Torritix.Client.Framework.UpdateManager.Plugin
{
    public class InstallationFactory : IInstallationFactory
    {
        public IApplicationInstaller GetInstaller(ExecutionInfo item)
        {
            IApplicationInstaller installer = null;

            if (Path.GetExtension(item.FilePath) == ".msi")
            {
                installer = new MsiPackageInstaller(item);
            }

            if (Path.GetExtension(item.FilePath) == ".exe")
            {
                installer = new ExePackageInstaller(item);
            }

            if (Path.GetExtension(item.FilePath) == ".zip")
            {
                // Checked last, but it cannot override an earlier match because an extension
                // matches at most one of the three tests.
                throw new UnknownPackageTypeException("The given package type is not supported");
            }

            return installer;
        }
    }
}
