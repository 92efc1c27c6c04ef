// Stand-in for the maker's client framework, written from the update manager plug-in's calls.
namespace Torritix.Client.Framework.AutoUpdate.Common
{
    public enum InstallStatus
    {
        NoRebootRequired,
        RebootRequired
    }
}
