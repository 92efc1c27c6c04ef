/*
 * Runs an .exe package as a hidden process with the item's arguments, waits up to fifteen minutes
 * for it, and turns the exit code into a success flag and a reboot flag. The argument string is
 * checked against a character whitelist before the process starts, and every failure inside the
 * try leaves ReturnCode at -1.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Text.RegularExpressions;
using Torritix.Client.Framework.AutoUpdate.Common;

namespace Torritix.Client.Framework.UpdateManager.Plugin
{
    public class ExePackageInstaller : IApplicationInstaller
    {
        #region Fields

        /// <summary>
        /// 900000 ms is fifteen minutes.
        /// </summary>
        private const int _InstallationTimeout = 900000;
        private bool rebootRequired;

        #endregion


        public ExePackageInstaller(ExecutionInfo item)
        {
            Log.Debug("Constructor Called");
            rebootRequired = false;
            Item = item;
            AbsolutePath = item.FilePath;
            CommandLineOptions = item.Arguments;
            RunSilent = true;
            // -1 means the installer has not run; it remains when Process.Start returns null.
            ReturnCode = -1;
            Log.Debug("Constructor exited");
        }

        #region IApplicationInstaller Members

        public string CommandLineOptions { get; set; }
        public ExecutionInfo Item { get; }
     
        public string AbsolutePath { get; }
        
        public int ReturnCode { get; private set; }
 
        public bool RunSilent { get; set; }

        public bool RebootRequired => rebootRequired;

        [ExcludeFromCodeCoverage]
        public bool InstallApplication()
        {
            Log.Debug("ExePackageInstaller: Entering Install Application.");

            var startInfo = new ProcessStartInfo(AbsolutePath)
            {
                CreateNoWindow = true,
                WorkingDirectory = Path.GetDirectoryName(AbsolutePath) ?? throw new InvalidOperationException(),
                Arguments = BuildCommandLineArgumentsForUpgrade()
            };
        
            try
            {
                if (!IsValidCommandArgument(startInfo.Arguments))
                {
                    ReturnCode = -1;
                    Log.Error("An invalid Argument found during the Command execution at " + AbsolutePath);
                    throw new ArgumentException("Invalid Argument in CommandLine");
                }

                Log.Info("Arguments built ready to launch process for installer");

                using (var proc = Process.Start(startInfo))
                {
                    if (proc != null)
                    {
                        // If the wait runs out, reading ExitCode throws InvalidOperationException
                        // because the process has not exited, and the catch sets ReturnCode to -1.
                        proc.WaitForExit(_InstallationTimeout);
                        ReturnCode = proc.ExitCode;
                    }
                }

                Log.Info(string.Format("ExePackageInstaller: installation exited with return code: {0}",
                    ReturnCode));
            }
            catch (Exception installationException)
            {
                ReturnCode = -1;
                Log.Error("An error occurred during application installation trying to install exe located at " +
                           AbsolutePath);
                Log.Error(installationException.ToString());
            }

            Log.Debug("ExePackageInstaller: Exiting Install Application.");

            // RegistryUtility.AnalyzeInstallerReturnCode decides both the returned success and
            // RebootRequired from ReturnCode, including the -1 left by failures.
            return RegistryUtility.AnalyzeInstallerReturnCode(ReturnCode, out rebootRequired);
        }
        #endregion
        #region Private Methods

 

        private string BuildCommandLineArgumentsForUpgrade()
        {
            Log.Debug("ExePackageInstaller: Entering BuildCommandLineArgumentsForUpgrade");

            Log.Debug(AbsolutePath + " " + CommandLineOptions);
            Log.Debug("ExePackageInstaller: Exiting BuildCommandLineArgumentsForUpgrade");

            return CommandLineOptions;
        }

       
        /// <summary>
        /// Only letters, digits, whitespace and a few punctuation characters pass, such as dot,
        /// colon, slashes, equals, asterisk and double quote. An empty string fails the +
        /// quantifier, so an item with no arguments is rejected.
        /// </summary>
        private bool IsValidCommandArgument(string cmd)
        {
            return Regex.IsMatch(cmd, @"^[a-zA-Z0-9-\s.:/\\=*""]+$");
        }

        #endregion
    }
}
