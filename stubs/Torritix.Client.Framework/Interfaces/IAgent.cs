// Stand-in for the maker's client framework, written from the update manager plug-in's calls.
namespace Torritix.Client.Framework.Interfaces
{
    /// <summary>
    /// The host service that loads the plug-in.
    /// </summary>
    public interface IAgent
    {
        string ServiceName { get; }

        RebootSettings RebootSettings { get; set; }

        void RequestSystemRestart(string message);
    }
}
