// Stand-in for the maker's client framework, written from the update manager plug-in's calls.
using System;
using System.Threading;
using Torritix.Client.Framework.AutoUpdate.Interfaces;

namespace Torritix.Client.Framework.AutoUpdate.Common
{
    public static class HelperMethods
    {
        /// <summary>
        /// The mutex that Windows Installer holds while it runs an installation.
        /// </summary>
        private const string MsiExecuteMutexName = @"Global\_MSIExecute";

        public static Architecture GetOsArchitecture()
        {
            return Environment.Is64BitOperatingSystem ? Architecture.X64 : Architecture.X86;
        }

        /// <summary>
        /// True when no installation holds Windows Installer's mutex, or it is released within
        /// the given milliseconds.
        /// </summary>
        public static bool IsMsiExecFree(int milliseconds)
        {
            if (!Mutex.TryOpenExisting(MsiExecuteMutexName, out Mutex mutex))
            {
                return true;
            }

            using (mutex)
            {
                try
                {
                    if (!mutex.WaitOne(milliseconds))
                    {
                        return false;
                    }
                }
                catch (AbandonedMutexException)
                {
                    // The owner ended without releasing it; the wait still acquired it.
                }

                mutex.ReleaseMutex();
                return true;
            }
        }

        public static InstallStatus InterpretInstallerExitCode(int exitCode)
        {
            return exitCode == (int)MsiReturnCodes.RebootRequired || exitCode == (int)MsiReturnCodes.RebootInitiated
                ? InstallStatus.RebootRequired
                : InstallStatus.NoRebootRequired;
        }
    }
}
