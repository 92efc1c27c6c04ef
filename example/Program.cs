// Stands in for the update manager service that loads the plug-in: it hands the plug-in its agent and log, starts
// it, and stops it when Enter is pressed.
using System;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;
using Torritix.Client.Framework.UpdateManager.Plugin;

internal class Program : IAgent, ILog
{
    public string ServiceName => "AcmeUpdateManagerService";
    public RebootSettings RebootSettings { get; set; }
    public LogMsgType Verbosity { get; set; }

    public void RequestSystemRestart(string message)
    {
        Console.WriteLine("Restart requested: " + message);
        Console.WriteLine("Delays: {0} every {1} s, shutdown after {2} s", RebootSettings.NumDelays,
            RebootSettings.NumSecondsBetweenDelays, RebootSettings.NumSecondsBeforeShutdown);
    }

    public void Write(LogMsgType msgType, string message)
    {
        Console.WriteLine(msgType + ": " + message);
    }

    public void Error(string message)
    {
        Write(LogMsgType.Error, message);
    }

    public void Trace(string message)
    {
        Write(LogMsgType.Trace, message);
    }

    private static void Main()
    {
        var host = new Program();
        Log.LogInstance = host;
        var plugin = new UpdateManagerPlugin();
        plugin.Start(host);
        Console.WriteLine("Press Enter to stop.");
        Console.ReadLine();
        plugin.Stop();
    }
}
