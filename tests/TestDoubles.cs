/*
 * Fixtures shared by the plug-in tests. An agent and a log record what they receive in lists that
 * the assertions read. An installer succeeds with a preset code, InstallQueue writes the encrypted
 * install queue, and a base class gives each test its own temporary folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using Microsoft.Win32;
using Torritix.Client.Framework.AutoUpdate.Common;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;
using Xunit;

// The tests share the registry and the plug-in's static log and product name.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Torritix.Client.Framework.UpdateManager.Plugin.Tests
{
    internal class TestAgent : IAgent
    {
        public string ServiceName => "PluginTestUpdateManagerService";
        public RebootSettings RebootSettings { get; set; }
        /// <summary>
        /// Starts empty so a test can assert that no restart was requested; RebootSettings likewise
        /// stays null until the plug-in sets it.
        /// </summary>
        public List<string> RestartMessages { get; } = new List<string>();

        public void RequestSystemRestart(string message)
        {
            RestartMessages.Add(message);
        }
    }

    internal class RecordingLog : ILog
    {
        /// <summary>
        /// Access is locked because the plug-in tests read Messages while the plug-in may still be
        /// writing to the log.
        /// </summary>
        private readonly List<string> _Messages = new List<string>();

        public LogMsgType Verbosity { get; set; }

        public string[] Messages
        {
            // Returns a copy, so callers can enumerate it while writes continue.
            get { lock (_Messages) return _Messages.ToArray(); }
        }

        public void Write(LogMsgType msgType, string message)
        {
            // The "Type: message" format is the exact form of the strings the tests compare
            // against.
            lock (_Messages) _Messages.Add(msgType + ": " + message);
        }

        public void Error(string message)
        {
            Write(LogMsgType.Error, message);
        }

        public void Trace(string message)
        {
            Write(LogMsgType.Trace, message);
        }
    }

    /// <summary>
    /// Acts as both factory and installer: every item gets this same instance, which always
    /// succeeds and reports the preset ReturnCode.
    /// </summary>
    internal class TestInstaller : IApplicationInstaller, IInstallationFactory
    {
        public int ReturnCode { get; set; }

        public bool InstallApplication()
        {
            return true;
        }

        public IApplicationInstaller GetInstaller(ExecutionInfo item)
        {
            return this;
        }
    }

    /// <summary>
    /// Writes the install queue as the component that downloads the installers does (see README).
    /// </summary>
    internal static class InstallQueue
    {
        private const string BootstrapperKey = @"Software\Torritix\AutoUpdatePlugin\Bootstrapper";

        /// <summary>
        /// Serializes the items as one Queue with BinaryFormatter and protects the bytes with
        /// DPAPI, using the salt's SHA-256 as entropy. It stores the protected bytes under the
        /// product name and the raw salt under the product name plus "Seed".
        /// </summary>
        public static void Write(string product, byte[] salt, params ExecutionInfo[] items)
        {
            using (var stream = new MemoryStream())
            using (SHA256 sha = SHA256.Create())
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(BootstrapperKey))
            {
                // Wrapping the items in a Queue keeps their order for the reader, which
                // deserializes a Queue of ExecutionInfo.
                new BinaryFormatter().Serialize(stream, new Queue<ExecutionInfo>(items));
                // LocalMachine scope lets any account on this machine unprotect the data, provided
                // it supplies the same entropy.
                key.SetValue(product, ProtectedData.Protect(stream.ToArray(), sha.ComputeHash(salt),
                    DataProtectionScope.LocalMachine));
                key.SetValue(product + "Seed", salt);
            }
        }

        public static object Read(string valueName)
        {
            // Gives null when the value is absent, which the plug-in tests use to show that the
            // queue was deleted.
            return Registry.GetValue(@"HKEY_LOCAL_MACHINE\" + BootstrapperKey, valueName, null);
        }
    }

    /// <summary>
    /// A fresh folder for each test, removed after it; its name passes the installers' whitelists.
    /// </summary>
    public abstract class FolderTest : IDisposable
    {
        /// <summary>
        /// The GUID's "N" format has no dashes, so the folder name is unique and made only of
        /// letters and digits.
        /// </summary>
        protected readonly string Folder =
            Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "plugintest" + Guid.NewGuid().ToString("N"))).FullName;

        protected string WriteFile(string name, string content)
        {
            string path = Path.Combine(Folder, name);
            File.WriteAllText(path, content);
            return path;
        }

        /// <summary>
        /// A shell script with its run bit, which Mono starts directly.
        /// </summary>
        protected string WriteScript(string name, string body)
        {
            string path = WriteFile(name, "#!/bin/sh\n" + body + "\n");
            // Waits for chmod to finish so the script is executable before its path is returned.
            Process.Start("chmod", "+x " + path).WaitForExit();
            return path;
        }

        protected static string Sha256(string path)
        {
            using (SHA256 sha = SHA256.Create())
            {
                // Produces upper-case hex without separators; for example, digest bytes 0xAB 0x01
                // become "AB01".
                return BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(path))).Replace("-", string.Empty);
            }
        }

        public void Dispose()
        {
            // Recursive delete also removes whatever the installers wrote into the folder.
            Directory.Delete(Folder, true);
        }
    }
}
