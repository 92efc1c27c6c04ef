/*
 * Static front for a logger set through LogInstance: each level method forwards to WriteLog, and
 * when no instance is set every call does nothing. Exception logs the whole inner-exception chain
 * at error level, then the full text of the outer exception at trace level.
 */
using Torritix.Client.Framework.Common;
using System;
using System.Diagnostics.CodeAnalysis;

namespace Torritix.Client.Framework.UpdateManager.Plugin
{
    [ExcludeFromCodeCoverage]
    public static class Log
    {
        /// <summary>
        /// Settable from outside, but only this class reads it.
        /// </summary>
        public static ILog LogInstance { private get; set; }

        public static void SetVerbosity(LogMsgType level)
        {
            if (LogInstance != null)
            {
                LogInstance.Verbosity = level;
            }
        }

        public static void WriteLog(LogMsgType msgType, string message)
        {
            LogInstance?.Write(msgType, message);
        }

        public static void Dump(string message)
        {
            WriteLog(LogMsgType.Dump, message);
        }

        public static void Fatal(string message)
        {
            WriteLog(LogMsgType.Fatal, message);
        }

        public static void Error(string message)
        {
            WriteLog(LogMsgType.Error, message);
        }

        public static void Warning(string message)
        {
           WriteLog(LogMsgType.Warning, message);
        }

        public static void Info(string message)
        {
            WriteLog(LogMsgType.Info, message);
        }

        public static void Verbose(string message)
        {
            WriteLog(LogMsgType.Verbose, message);
        }

        public static void Trace(string message)
        {
            WriteLog(LogMsgType.Trace, message);
        }

        public static void Debug(string message)
        {
            WriteLog(LogMsgType.Debug, message);
        }

        public static void Exception(Exception ex)
        {
            Exception(null, ex);
        }

        public static void Exception(string message, Exception ex)
        {
            Exception exception = ex;
            String prefix = message;
            // With message "Load", outer message "A" and inner message "B", this logs "Load - A"
            // and then "Inner exception - B"; a blank message leaves the first line as just "A".
            while (exception != null)
            {
                String error = String.IsNullOrWhiteSpace(prefix) ? exception.Message : prefix + " - " + exception.Message;
                LogInstance?.Error(error);
                exception = exception.InnerException;
                prefix = "Inner exception";
            }
            LogInstance?.Trace(ex.ToString());
        }
    }
}
