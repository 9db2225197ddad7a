/*
 * Compares a device's time zone and DST settings with the System Manager's and fails when they
 * differ. The device side comes from a GetConfiguration call on the root device's
 * DranetiaConfiguration service, parsed by DranetiaConfigSection; the System Manager side comes
 * from its SYS_CFG_TzInfo value. Either side missing gives Indeterminate, both sets are logged,
 * and all three fields must match for Pass.
 */
using SeldaVio;
using SeldaVio.Renvetec;
using Renvetec.Core;
using Renvetec.UPnP;

namespace QuaviZa.Diagnostics.DiagnosticsClasses
{
    class HasConsistentTimeZones : DiagnosticBase
    {
        public override string Description
        {
            get { return "Detects when the device has different timezone settings then the System Manager"; }
        }

        /// <summary>
        /// Holds the three integer fields that DstSettingsMatch compares; both sources fill it.
        /// </summary>
        private class TimeZoneSettings
        {
            public int DstChangeTime { get; set; }
            public int GmtOffset { get; set; }
            public int DstOffset { get; set; }
        }

        /// <summary>
        /// System Manager and locator devices are excluded, as are Sarix cameras; any other device
        /// needs the DranetiaConfiguration service.
        /// </summary>
        public override bool IsApplicable(RenvetecDevice device)
        {
            if (device == null || device.Device == null)
                return false;

            if (Common.GetDevice(device.Device, "urn:schemas-dranetia-com:device:SystemManagerDevice:1") != null)
                return false;

            if (Common.GetDevice(device.Device, "urn:schemas-dranetia-com:device:SystemManagerLocatorDevice:1") != null)
                return false;

            var dranetiaConfig = Common.GetService(device.Device, "urn:schemas-dranetia-com:service:DranetiaConfiguration:1");
            return dranetiaConfig != null && !RenvetecCommon.IsSarixCamera(device.Device);
        }

        protected override DiagnosticOverallResult RunInternal(RenvetecDevice device, ILogger logger)
        {
            var deviceConfig = GetDeviceTimeZoneSettings(device.Try(ed => ed.Device));
            if (deviceConfig == null)
            {
                logger.LogWarn("Could not retrieve time zone settings for device");
                return DiagnosticOverallResult.Indeterminate;
            }

            var smConfig = GetSMTimeZoneSettings();
            if (smConfig == null)
            {
                logger.LogWarn("Could not find time zone settings for System Manager");
                return DiagnosticOverallResult.Indeterminate;
            }

            // Both sets are logged before comparing so a mismatch can be read from the log.
            logger.Log("Device DST Settings:", Level.Info);
            PrintDstSettings(logger, deviceConfig);
            logger.Log("SM DST Settings:", Level.Info);
            PrintDstSettings(logger, smConfig);

            if (!DstSettingsMatch(deviceConfig, smConfig))
            {
                logger.LogError("DST Settings do not match");
                return DiagnosticOverallResult.Fail;
            }

            return DiagnosticOverallResult.Pass;
        }

        private static TimeZoneSettings GetSMTimeZoneSettings()
        {
            // No System Manager found, so it has no settings to compare with.
            if (SystemManager.Device == null)
                return null;
            var setValue = string.Empty;
            SeldaVio.Renvetec.SysCfg.GetValue(SystemManager.Device, "SYS_CFG_TzInfo", ref setValue);
            // The value is split on commas and read in the order DST change time, DST offset, GMT
            // offset, which differs from the property order; for example "1,60,-300" gives
            // DstChangeTime 1, DstOffset 60 and GmtOffset -300. A field that does not parse
            // becomes 0, and fewer than three fields give null.
            var setValues = (setValue ?? string.Empty).Split(new[] { ',' });
            if (setValues.Length < 3)
                return null;
            var settings = new TimeZoneSettings
                       {
                           DstChangeTime = Renvetec.Core.Utilities.TryParse(setValues[0], 0),
                           DstOffset = Renvetec.Core.Utilities.TryParse(setValues[1], 0),
                           GmtOffset = Renvetec.Core.Utilities.TryParse(setValues[2], 0)
                       };

            return settings;
        }

        private static TimeZoneSettings GetDeviceTimeZoneSettings(IDevice device)
        {
            // The service is looked up on the root of the device tree, not on the device passed
            // in.
            var root = device.Root.RootDevice;
            var dranetiaConfig = Common.GetService(root, "urn:schemas-dranetia-com:service:DranetiaConfiguration:1");
            if (dranetiaConfig == null)
                return null;

            var action = dranetiaConfig.AddAction("GetConfiguration");
            try
            {
                action.InvokeAndClearInput();
            }
            catch (SoapException)
            {
                // device just doesn't support dranetia config
                return null;
            }

            // The dranetiaConfig output argument holds XML that DranetiaConfigSection reads to
            // fill the three fields.
            var configResult = action.GetArgumentValue("dranetiaConfig");
            var dranetiaSections = new DranetiaConfigSection();
            dranetiaSections.ReadXml(configResult);

            return new TimeZoneSettings
                       {
                           DstChangeTime = dranetiaSections.DstChangeTime,
                           DstOffset = dranetiaSections.DstOffset,
                           GmtOffset = dranetiaSections.GmtOffset
                       };
        }

        /// <summary>
        /// Values must be equal field by field, with no tolerance.
        /// </summary>
        private static bool DstSettingsMatch(TimeZoneSettings config1, TimeZoneSettings config2)
        {
            return config1.GmtOffset == config2.GmtOffset
                   && config1.DstChangeTime == config2.DstChangeTime
                   && config1.DstOffset == config2.DstOffset;
        }

        private void PrintDstSettings(ILogger logger, TimeZoneSettings config)
        {
            logger.Log(string.Format("DstChangeTime: {0}", config.DstChangeTime), Level.Info);
            logger.Log(string.Format("DstOffset: {0}", config.DstOffset), Level.Info);
            logger.Log(string.Format("GmtOffset: {0}", config.GmtOffset), Level.Info);
        }
    }
}
