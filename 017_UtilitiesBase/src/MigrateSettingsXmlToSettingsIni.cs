/*
 * Moves settings from two older sources into the IConfig store during startup. Initialize reads
 * Settings.xml, if it exists, node by node and maps each known element name onto a namespaced
 * config key, then saves. It then loads updater.ini, if present, into the same config, saves again
 * and deletes that ini file. Both steps go through the one IConfig given to the constructor, so
 * the XML values are saved before updater.ini is loaded.
 */
using System;
using SeldaVio;
using System.IO;
using Renvetec.Core;
using System.Xml;
using System.Collections;
using System.Linq;

namespace UtilitiesBase
{
    /// <summary>
    /// Migrates obsolete Settings.xml file into Settings.ini, if present.
    /// </summary>
    internal class MigrateSettingsXmlToSettingsIni : IUtilitiesStartupTask
    {
        /// <summary>
        /// The config is kept for the object's lifetime and receives every value migrated here.
        /// </summary>
        public MigrateSettingsXmlToSettingsIni(IConfig config)
        {
            _config = config;
        }

        /// <summary>
        /// The XML migration runs only when Settings.xml exists, but the updater.ini merge is
        /// attempted on every call; nothing here deletes Settings.xml, so each call that finds it
        /// migrates it again.
        /// </summary>
        public void Initialize()
        {
            string settingsFile = Path.Combine(Configuration.UtilitiesAppData, "Settings.xml");
            if (File.Exists(settingsFile))
            {
                LoadSettings(settingsFile);
                // Saving here keeps the XML values even if the updater.ini step later throws.
                _config.Save();
            }

            MergeAutoUpdateSettings();
        }

        private void MergeAutoUpdateSettings()
        {
            string updaterFile = Path.Combine(AppConfig.PrivatePath, "updater.ini");
            // When updater.ini is absent, nothing is merged and no second save happens.
            if (!File.Exists(updaterFile)) return;

            // An InvalidDataException from LoadFromFile is ignored; the config is still saved and
            // the ini file still deleted below.
            try
            {
                _config.LoadFromFile(updaterFile);
            }
            catch (InvalidDataException)
            {
            }

            // Because Save comes first, the ini file is removed only after Save returns without
            // throwing.
            _config.Save();
            File.Delete(updaterFile);
        }

        /// <summary>
        /// Any node whose local name matches a key is handled, at any nesting depth. Booleans are
        /// true only when the text equals Boolean.TrueString ("True") exactly, so "true" or "1"
        /// give false. Numbers are parsed as int (SearchTtl as short) and stored as long.
        /// </summary>
        private void LoadSettings(string file)
        {
            try
            {
                // The using block closes the reader when reading ends or an exception escapes.
                using (XmlTextReader reader = new XmlTextReader(File.OpenRead(file)))
                    while (reader.Read())
                        switch (reader.LocalName)
                        {
                            case "AutoApplyFilter":
                                _config.Set("Utilities.AutoApplyFilter", reader.ReadString() == Boolean.TrueString);
                                break;
                            case "SmSearchOnStartup":
                                _config.Set("Utilities.SmSearchOnStartup", reader.ReadString() == Boolean.TrueString);
                                break;
                            case "SearchOnStartup":
                                _config.Set("Utilities.SearchOnStartup", reader.ReadString() == Boolean.TrueString);
                                break;
                            case "SearchOfflineDevices":
                                _config.Set("Utilities.SearchOfflineDevices", reader.ReadString() == Boolean.TrueString);
                                break;
                            case "HideOfflineDevices":
                                _config.Set("Utilities.HideOfflineDevices", reader.ReadString() == Boolean.TrueString);
                                break;
                            case "DefaultFilterMethod":
                                _config.Set("Utilities.DefaultFilterMethod", reader.ReadString());
                                break;
                            case "SearchTtl":
                                // short.Parse limits the TTL to -32768..32767; a value such as
                                // 70000 throws OverflowException, which the general catch below
                                // logs and rethrows.
                                _config.Set("Scp.Ttl", (long) short.Parse(reader.ReadString()));
                                break;
                            case "SearchTimeout":
                                // A FormatException or OverflowException on any numeric setting
                                // aborts the migration through the general catch.
                                _config.Set("Scp.Timeout", (long) int.Parse(reader.ReadString()));
                                break;
                            case "SearchThreads":
                                _config.Set("Scp.Threads", (long) int.Parse(reader.ReadString()));
                                break;
                            case "PollInterval":
                                _config.Set("Scp.PollInterval", (long) int.Parse(reader.ReadString()));
                                break;
                            case "PollThreads":
                                _config.Set("Scp.PollThreads", (long) int.Parse(reader.ReadString()));
                                break;
                            case "MaximumUpdates":
                                _config.Set("UpdateAgent.MaximumUpdates", (long) int.Parse(reader.ReadString()));
                                break;
                            case "UpdateThreads":
                                _config.Set("UpdateAgent.UpdateThreads", (long) int.Parse(reader.ReadString()));
                                break;
                            case "UpdateRealFriendlyNames":
                                _config.Set("UpdateAgent.UpdateRealFriendlyNames", reader.ReadString() == Boolean.TrueString);
                                break;
                            case "HttpTimeout":
                                _config.Set("Http.Timeout", (long) int.Parse(reader.ReadString()));
                                break;
                            case "UpnpTimeout":
                                _config.Set("Upnp.Timeout", (long) int.Parse(reader.ReadString()));
                                break;
                            case "DeviceCache":
                                _config.Set("DeviceCache.MaximumCount", (long) int.Parse(reader.ReadString()));
                                break;
                            case "UseDeviceCaching":
                                _config.Set("DeviceCache.Enabled", reader.ReadString() == Boolean.TrueString);
                                break;
                            case "GetIsRegistered":
                                _config.Set("RenvetecDevice.GetIsRegistered", reader.ReadString() == Boolean.TrueString);
                                break;
                            case "GetIsSynced":
                                _config.Set("RenvetecDevice.GetIsSynced", reader.ReadString() == Boolean.TrueString);
                                break;
                            case "GetVersion":
                                _config.Set("RenvetecDevice.GetVersion", reader.ReadString() == Boolean.TrueString);
                                break;
                            case "EnableBroadcastSearch":
                                _config.Set("Scp.EnableBroadcastSearch", reader.ReadString() == Boolean.TrueString);
                                break;
                            case "ClearOnConnectionLoss":
                                _config.Set("Utilities.ClearOnConnectionLoss", reader.ReadString() == Boolean.TrueString);
                                break;
                            case "MergeDeviceSMAttributes":
                                _config.Set("Module.SystemAttributes.MergeDeviceSMAttributes", reader.ReadString() == Boolean.TrueString);
                                break;
                            case "PersistPath":
                                _config.Set("Persister.Path", reader.ReadString());
                                break;
                            case "DisabledModules":
                                ArrayList modules = new ArrayList();
                                // Xml.ReadXml receives the reader on DisabledModules plus the
                                // container and item element names and fills the list, which is
                                // then stored as a string sequence.
                                Xml.ReadXml(reader, modules, "DisabledModules", "Module");
                                _config.Set("Utilities.DisabledModules", modules.Cast<string>());
                                break;
                            case "UseCustomRootPassword":
                                _config.Set("Ssh.UseCustomRootPassword", reader.ReadString() == Boolean.TrueString);
                                break;
                            case "CustomRootPassword":
                                _config.Set("Ssh.CustomRootPassword", reader.ReadString());
                                break;
                        }
            }
            catch (XmlException)
            {
            }
            catch (Exception e)
            {
                // Malformed XML stops reading silently, keeping the values already set, and
                // Initialize still saves them; any other error is logged and rethrown, skipping
                // that save.
                ErrorLog.WriteEntry(e);
                throw;
            }
        }

        /// <summary>
        /// Target for all migrated values; set once in the constructor.
        /// </summary>
        private readonly IConfig _config;
    }
}
