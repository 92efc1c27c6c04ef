/*
 * Installs an .msi package by starting the system msiexec with /i on the package path plus the
 * item's arguments, hidden and with the package's folder as working directory. The whole command
 * is checked against a character whitelist, and the process then gets up to fifteen minutes. The
 * exit code becomes a success flag and a reboot flag, and any failure leaves ReturnCode at -1.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Text.RegularExpressions;
using Torritix.Client.Framework.AutoUpdate.Common;

namespace Torritix.Client.Framework.UpdateManager.Plugin
{
    public class MsiPackageInstaller : IApplicationInstaller
    {
        #region Fields

        /// <summary>
        /// 900000 ms is fifteen minutes.
        /// </summary>
        private const int _InstallationTimeout = 900000;
        private bool _rebootRequired;
        private readonly string _MsiExecLocation;

        #endregion

        #region IApplicationInstaller Members

        public string AbsolutePath { get; }
        public string CommandLineOptions { get; set; }
        public int ReturnCode { get; private set; }
        public bool RunSilent { get; set; }
        public bool RebootRequired => _rebootRequired;

        public MsiPackageInstaller(ExecutionInfo installer)
        {
            CommandLineOptions = installer.Arguments;
            AbsolutePath = installer.FilePath;
            RunSilent = true;
            ReturnCode = -1;
            // An absolute path is used, so a different msiexec.exe found in the package's working
            // directory or on PATH is never started. Where SystemDirectory is empty (Mono), it is
            // the msiexec.exe of the current directory.
            _MsiExecLocation = Path.GetFullPath(Path.Combine(Environment.SystemDirectory, "msiexec.exe"));
        }

        [ExcludeFromCodeCoverage]
        public bool InstallApplication()
        {
            try
            {
                // Checked before anything else, so a missing msiexec gives -1 without a command
                // being built.
                if (!File.Exists(_MsiExecLocation))
                {
                    throw new FileNotFoundException("Could not find msi exec on the machine, can not launch installer.");
                }

                Log.Debug("MsiPackageInstaller: Entering Install Application.");

                string commandLineOptions = BuildCommandLineArgumentsForUpgrade();

                // The package path is part of the checked string, so it must also use only
                // whitelisted characters; a path with an underscore, for example, is rejected.
                if (!IsValidCommandArgument(commandLineOptions))
                {
                    ReturnCode = -1;
                    Log.Error("An invalid Argument found during the Command execution at " + AbsolutePath);
                    throw new ArgumentException("Invalid Argument in CommandLine");
                }

                var startInfo = new ProcessStartInfo(_MsiExecLocation)
                {
                    CreateNoWindow = true,
                    WorkingDirectory = Path.GetDirectoryName(AbsolutePath) ?? throw new InvalidOperationException(),
                    Arguments = BuildCommandLineArgumentsForUpgrade()
                };

                Log.Info("Arguments built ready to launch process for installer");

                using (var process = Process.Start(startInfo))
                {
                    if (process != null)
                    {
                        // A timed-out wait makes ExitCode throw because the process has not
                        // exited, and the catch records that as -1.
                        process.WaitForExit(_InstallationTimeout);
                        ReturnCode = process.ExitCode;
                    }

                    Log.Info(string.Format("MsiPackageInstaller: installation exited with return code: {0}",
                        ReturnCode));
                }
            }
            catch (Exception installationException)
            {
                ReturnCode = -1;
                Log.Error("An error occurred during application installation trying to install msi located at " +
                           AbsolutePath);
                Log.Error(installationException.ToString());
            }

            Log.Debug("MsiPackageInstaller: Exiting Install Application.");
            // AnalyzeInstallerReturnCode sets _rebootRequired and the returned success from the
            // same code.
            return RegistryUtility.AnalyzeInstallerReturnCode(ReturnCode, out _rebootRequired);
        }

        #endregion

        #region Private Methods
        
        private string BuildCommandLineArgumentsForUpgrade()
        {
            Log.Debug("MsiPackageInstaller: Entering BuildCommandLineArgumentsForUpgrade");

            // Build the command line arguments used to launch msiexec
            string commandLineOptions = "/i \"" + AbsolutePath + "\" " + CommandLineOptions;
            // For C:\pkg\a.msi with options "/qn" this gives /i "C:\pkg\a.msi" /qn; the quotes
            // keep a path with spaces as one argument.
            Log.Info("Command to be run: msiexec.exe " + commandLineOptions);

            Log.Debug("MsiPackageInstaller: Exiting BuildCommandLineArgumentsForUpgrade");

            return commandLineOptions;
        }

        private bool IsValidCommandArgument(string cmd)
        {
            // The same whitelist as the exe installer; it allows the double quotes added around
            // the path.
            return Regex.IsMatch(cmd, @"^[a-zA-Z0-9-\s.:/\\=*""]+$");
        }

        #endregion
    }
}
