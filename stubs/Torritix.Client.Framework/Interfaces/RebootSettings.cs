// Stand-in for the maker's client framework, written from the update manager plug-in's calls.
namespace Torritix.Client.Framework.Interfaces
{
    public class RebootSettings
    {
        public int NumSecondsBetweenDelays { get; set; }
        public int NumSecondsBeforeShutdown { get; set; }
        public int NumDelays { get; set; }
    }
}
