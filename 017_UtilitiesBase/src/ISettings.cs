/*
 * Contract for application settings: loading and saving, disabling and enabling single modules,
 * and values for device search, polling, network timeouts and caching, all reached through one
 * object.
 */
using Renvetec.Controls;

namespace UtilitiesBase
{
    public interface ISettings
    {
        void LoadSettings();
        void SaveSettings();
        bool IsDisabled(IUtilitiesModule module);
        void DisableModule(IUtilitiesModule module);
        void EnableModule(IUtilitiesModule module);

        ControlPersister Persister { get; }
        Cache Cache { get; }
        bool SearchOnStartup { get; set; }
		bool SmSearchOnStartup { get; set; }
        bool SearchOfflineDevices { get; set; }
        /// <summary>
        /// SearchTtl is a short while the other numeric settings are int, so it cannot hold a value
        /// above 32767.
        /// </summary>
        short SearchTtl { get; set; }
        int SearchTimeout { get; set; }
        int SearchThreads { get; set; }
        int PollInterval { get; set; }
        int PollThreads { get; set; }
        int HttpTimeout { get; set; }
        int UpnpTimeout { get; set; }
        int DeviceCache { get; set; }
        bool AutoApplyFilter { get; set; }
        bool GetIsRegistered { get; set; }
        bool GetIsSynced { get; set; }
        bool GetVersion { get; set; }
        bool EnableBroadcastSearch { get; set; }
        bool ClearOnConnectionLoss { get; set; }
        /// <summary>
        /// TestVersion has only a getter, unlike most of the settings around it, so only the
        /// implementation decides its value.
        /// </summary>
        bool TestVersion { get; }
        bool UseCustomRootPassword { get; set; }
        string CustomRootPassword { get; set; }
        bool UseDeviceCaching { get; set; }
        bool MergeDeviceSMAttributes { get; set; }
    }
}
