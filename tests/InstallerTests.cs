/*
 * Runs the MSI and EXE installers on files in a fresh folder and records the plug-in's log through
 * a RecordingLog. A refused item is expected to leave ReturnCode at -1 and start nothing. A
 * launched item reports its process's exit code.
 */
using System.IO;
using Torritix.Client.Framework.AutoUpdate.Common;
using Xunit;

namespace Torritix.Client.Framework.UpdateManager.Plugin.Tests
{
    /// <summary>
    /// The MSI tests run the msiexec stand-in that lies in the test run's current folder.
    /// </summary>
    public class InstallerTests : FolderTest
    {
        private readonly RecordingLog _HostLog = new RecordingLog();

        public InstallerTests()
        {
            // Log is static, so each test instance points it at its own recorder.
            Log.LogInstance = _HostLog;
        }

        [Fact]
        public void MsiPackageInstallerRunsMsiexecOnThePackage()
        {
            var installer = new MsiPackageInstaller(new ExecutionInfo { FilePath = WriteFile("update.msi", "package"), Arguments = "/qn" });

            Assert.True(installer.InstallApplication());
            Assert.Equal(0, installer.ReturnCode);
        }

        [Fact]
        public void MsiPackageInstallerRefusesAPackagePathOutsideTheWhitelist()
        {
            // Differs from the previous test only by the parentheses in the file name.
            var installer = new MsiPackageInstaller(new ExecutionInfo { FilePath = WriteFile("update(1).msi", "package"), Arguments = "/qn" });

            Assert.False(installer.InstallApplication());
            Assert.Equal(-1, installer.ReturnCode);
            // The absence of this line shows the package is refused before any arguments are
            // built.
            Assert.DoesNotContain("Info: Arguments built ready to launch process for installer", _HostLog.Messages);
        }

        [Fact]
        public void ExePackageInstallerReturnsTheInstallersExitCode()
        {
            var succeeding = new ExePackageInstaller(new ExecutionInfo { FilePath = WriteScript("ok.exe", "exit 0"), Arguments = "/S" });
            var failing = new ExePackageInstaller(new ExecutionInfo { FilePath = WriteScript("fail.exe", "exit 1"), Arguments = "/S" });

            Assert.True(succeeding.InstallApplication());
            Assert.Equal(0, succeeding.ReturnCode);
            Assert.False(failing.InstallApplication());
            // A nonzero exit code is kept as ReturnCode and makes InstallApplication return false.
            Assert.Equal(1, failing.ReturnCode);
        }

        [Fact]
        public void ExePackageInstallerRefusesEmptyArguments()
        {
            var installer = new ExePackageInstaller(new ExecutionInfo { FilePath = WriteScript("setup.exe", "touch ran"), Arguments = "" });

            Assert.False(installer.InstallApplication());
            Assert.Equal(-1, installer.ReturnCode);
            // Started, the script would create this file, so its absence shows the process never
            // ran.
            Assert.False(File.Exists(Path.Combine(Folder, "ran")));
        }
    }
}
