// Stand-in for the maker's client framework, written from the update manager plug-in's calls.
namespace Torritix.Client.Framework.Common
{
    public enum LogMsgType
    {
        Dump,
        Fatal,
        Error,
        Warning,
        Info,
        Verbose,
        Trace,
        Debug
    }
}
