// Stand-in for the maker's client framework, written from the update manager plug-in's calls.
using System;
using Microsoft.Win32;
using Torritix.Client.Framework.AutoUpdate.Interfaces;

namespace Torritix.Client.Framework.AutoUpdate.Common
{
    /// <summary>
    /// Reads and writes values under HKEY_LOCAL_MACHINE in the registry view that the architecture
    /// names.
    /// </summary>
    public static class RegistryUtility
    {
        private const string InstallStatusValueName = "InstallStatus";

        /// <summary>
        /// Null when the key or the value does not exist.
        /// </summary>
        public static byte[] GetBinaryValueFromRegistry(string subKey, string valueName, Architecture arch)
        {
            using (RegistryKey root = OpenLocalMachine(arch), key = root.OpenSubKey(subKey))
            {
                return key?.GetValue(valueName) as byte[];
            }
        }

        public static void DeleteValueNameFromRegistryKey(string subKey, string valueName, Architecture arch)
        {
            using (RegistryKey root = OpenLocalMachine(arch), key = root.OpenSubKey(subKey, true))
            {
                key?.DeleteValue(valueName, false);
            }
        }

        /// <summary>
        /// A product with no status recorded reads as NoRebootRequired.
        /// </summary>
        public static InstallStatus GetInstallStatusRegKey(string product, Architecture arch)
        {
            using (RegistryKey root = OpenLocalMachine(arch), key = root.OpenSubKey(InstallStatusKey(product)))
            {
                object value = key?.GetValue(InstallStatusValueName);
                return value == null
                    ? InstallStatus.NoRebootRequired
                    : (InstallStatus)Enum.Parse(typeof(InstallStatus), value.ToString());
            }
        }

        public static void SetInstallStatusRegKey(InstallStatus status, string product, Architecture arch)
        {
            using (RegistryKey root = OpenLocalMachine(arch), key = root.CreateSubKey(InstallStatusKey(product)))
            {
                key.SetValue(InstallStatusValueName, status.ToString());
            }
        }

        /// <summary>
        /// True when the installer succeeded; a success that needs a restart also sets
        /// rebootRequired.
        /// </summary>
        public static bool AnalyzeInstallerReturnCode(int returnCode, out bool rebootRequired)
        {
            rebootRequired = returnCode == (int)MsiReturnCodes.RebootInitiated ||
                             returnCode == (int)MsiReturnCodes.RebootRequired;
            return rebootRequired || returnCode == (int)MsiReturnCodes.Success;
        }

        private static string InstallStatusKey(string product)
        {
            return @"Software\Torritix\AutoUpdatePlugin\" + product;
        }

        private static RegistryKey OpenLocalMachine(Architecture arch)
        {
            return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,
                arch == Architecture.X64 ? RegistryView.Registry64 : RegistryView.Registry32);
        }
    }
}
