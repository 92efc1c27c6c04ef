/*
 * Holds an install item only; InstallationFactory throws for .zip files instead of creating this
 * class.
 */
using System.Diagnostics.CodeAnalysis;
using Torritix.Client.Framework.AutoUpdate.Common;

namespace Torritix.Client.Framework.UpdateManager.Plugin
{
    [ExcludeFromCodeCoverage]
    public class ZipPackageInstaller
    {
        public ExecutionInfo Item { get;}

        public ZipPackageInstaller(ExecutionInfo item)
        {
            Item = item;
        }
    }
}
