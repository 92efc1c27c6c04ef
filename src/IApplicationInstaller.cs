namespace Torritix.Client.Framework.UpdateManager.Plugin
{
    /// <summary>
    /// An installer for one queued item; ReturnCode holds the installer's exit code, or -1 when it
    /// could not be run.
    /// </summary>
    public interface IApplicationInstaller
    {
        int ReturnCode { get; }

        bool InstallApplication();
    }
}
