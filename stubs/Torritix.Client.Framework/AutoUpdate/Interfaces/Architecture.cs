// Stand-in for the maker's client framework, written from the update manager plug-in's calls.
namespace Torritix.Client.Framework.AutoUpdate.Interfaces
{
    public enum Architecture
    {
        X86,
        X64
    }
}
