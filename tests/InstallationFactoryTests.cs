/*
 * Checks that InstallationFactory chooses the installer type from the file's extension.
 */
using Torritix.Client.Framework.AutoUpdate.Common;
using Xunit;

namespace Torritix.Client.Framework.UpdateManager.Plugin.Tests
{
    public class InstallationFactoryTests
    {
        [Fact]
        public void GetInstallerChoosesByExtension()
        {
            var factory = new InstallationFactory();

            Assert.IsType<MsiPackageInstaller>(factory.GetInstaller(new ExecutionInfo { FilePath = "/tmp/update.msi" }));
            Assert.IsType<ExePackageInstaller>(factory.GetInstaller(new ExecutionInfo { FilePath = "/tmp/update.exe" }));
            // An unknown .zip throws, while a .txt gives null, so the two unknown extensions are
            // handled differently.
            Assert.Throws<UnknownPackageTypeException>(() => factory.GetInstaller(new ExecutionInfo { FilePath = "/tmp/update.zip" }));
            Assert.Null(factory.GetInstaller(new ExecutionInfo { FilePath = "/tmp/update.txt" }));
        }
    }
}
