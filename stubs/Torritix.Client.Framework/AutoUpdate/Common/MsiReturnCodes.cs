// Stand-in for the maker's client framework, written from the update manager plug-in's calls.
namespace Torritix.Client.Framework.AutoUpdate.Common
{
    /// <summary>
    /// Windows Installer exit codes; any other code is kept as its number.
    /// </summary>
    public enum MsiReturnCodes
    {
        Success = 0,
        RebootInitiated = 1641,
        RebootRequired = 3010
    }
}
