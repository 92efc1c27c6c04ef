/*
 * Checks that the static Log facade hands the verbosity and every message level to the host ILog
 * set in LogInstance, each message prefixed with its type.
 */
using System;
using Torritix.Client.Framework.Common;
using Xunit;

namespace Torritix.Client.Framework.UpdateManager.Plugin.Tests
{
    public class LogTests
    {
        private readonly RecordingLog _HostLog = new RecordingLog();

        public LogTests()
        {
            Log.LogInstance = _HostLog;
        }

        [Fact]
        public void EachLevelReachesTheHostLogWithItsType()
        {
            // Verbosity is Warning, yet all eight messages below are expected to arrive, so Log
            // passes the setting to the host rather than filtering messages itself.
            Log.SetVerbosity(LogMsgType.Warning);
            Log.Dump("a");
            Log.Fatal("b");
            Log.Error("c");
            Log.Warning("d");
            Log.Info("e");
            Log.Verbose("f");
            Log.Trace("g");
            Log.Debug("h");

            Assert.Equal(LogMsgType.Warning, _HostLog.Verbosity);
            Assert.Equal(new[]
            {
                "Dump: a", "Fatal: b", "Error: c", "Warning: d", "Info: e", "Verbose: f", "Trace: g", "Debug: h"
            }, _HostLog.Messages);
        }

        [Fact]
        public void ExceptionLogsEachMessageOfTheChainThenTheTraceOnce()
        {
            var exception = new InvalidOperationException("outer", new ArgumentException("middle", new Exception("inner")));

            // Each exception in the InnerException chain should give one Error line, the first
            // prefixed with the caller's text. The outer exception's full ToString should then be
            // traced once at the end.
            Log.Exception("Install", exception);

            Assert.Equal(new[]
            {
                "Error: Install - outer", "Error: Inner exception - middle", "Error: Inner exception - inner",
                "Trace: " + exception
            }, _HostLog.Messages);
        }
    }
}
