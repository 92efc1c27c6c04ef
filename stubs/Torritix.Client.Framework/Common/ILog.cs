// Stand-in for the maker's client framework, written from the update manager plug-in's calls.
namespace Torritix.Client.Framework.Common
{
    /// <summary>
    /// The host's log.
    /// </summary>
    public interface ILog
    {
        LogMsgType Verbosity { get; set; }

        void Write(LogMsgType msgType, string message);

        void Error(string message);

        void Trace(string message);
    }
}
