namespace Torritix.Client.Framework.UpdateManager.Plugin
{
    /// <summary>
    /// The product being upgraded, set by ClientUpdater and read wherever the install status is
    /// kept in the registry.
    /// </summary>
    public static class UpdateManagerHelper
    {
        public static string UpgradingProductName { get; set; }
    }
}
