/*
 * Copies one stream-settings preset to the selected Sarix cameras over the UPnP
 * StreamConfiguration service. RealPerformAction first runs GetStreamSettings against the first
 * device only, which parses the GetPresets result into an XmlDocument stored in the update's Data.
 * The preset names from that document fill a selection dialog. The chosen preset's streamSettings
 * content is then sent to all selected devices by SetStreamSettings through SaveAllSettings. The
 * first device's presets therefore decide what is offered for every device.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using SeldaVio.Renvetec;

namespace UtilitiesBase.DeviceActions
{
    public class ChangeStreamSettings : DeviceMacro
    {
        public ChangeStreamSettings(IUpdateAgent updateAgent, ISettings settings)
            : base(updateAgent)
        {}

        public override string Name
        {
            get { return "Change Stream Settings..."; }
        }

        public override bool CanPerform(DevicePair device)
        {
            // Falls back to the device held by the Renvetec record when the pair itself has no
            // device.
            return SeldaVio.RenvetecCommon.IsSarixCamera(device.Device ?? device.RenvetecDevice.Device);
        }

        protected override void RealPerformAction(DevicePair[] devices)
        {
            // Null here covers the cases where GetStreamSettings returned early without storing a
            // document.
            var doc = GetCurrentSettings(devices);
            if (doc == null)
            {
                UpdateAgent.LogError(devices[0].RenvetecDevice, "Could not obtain presets.");
                return;
            }
            var presets = GetPresetsFromXml(doc);
            string presetSettings;
            using (var dialog = new EnumDialog(presets))
            {
                dialog.Text = "Select Preset:";
                dialog.Prompt = "Preset:";
                // Preselects the first name; when there are no presets this is null.
                dialog.Value = presets.Keys.FirstOrDefault();
                dialog.FormBorderStyle = System.Windows.Forms.FormBorderStyle.Sizable;
                dialog.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
                dialog.Size = new System.Drawing.Size(400, 150);
                if (dialog.ShowDialog(MainWindow) != System.Windows.Forms.DialogResult.OK)
                    return;

                // An unmatched name or an empty streamSettings element both end here, before any
                // update starts.
                presetSettings = GetPresetSettings(doc, dialog.Value);
                if (string.IsNullOrEmpty(presetSettings))
                {
                    UpdateAgent.LogError(devices[0].RenvetecDevice, "Could not obtain valid preset settings.");
                    return;
                }
            }
            
            MainWindow.StartUpdate(DevicePair.GetRenvetecDevices(devices), SetStreamSettings, presetSettings);
        }

        private XmlDocument GetCurrentSettings(DevicePair[] devices)
        {
            var updateArgs = new DeviceUpdateArgs(devices[0].RenvetecDevice, devices[0].Device);
            UpdateAgent.AddUpdate(updateArgs);
            MainWindow.UpdateDialog.Message = "Getting presets for selected devices...";
            // Only the first device was queued, so presets come from that device alone; its Data
            // is read back right after StartUpdate returns.
            MainWindow.StartUpdate(GetStreamSettings);

            return (XmlDocument)updateArgs.Data;
        }

        private static string GetPresetSettings(XmlDocument results, string preset)
        {
            // The name is turned into an XPath literal so that quotes inside it cannot end the
            // expression early.
            var node = results.SelectSingleNode($"//preset[descriptiveName={ToXPathLiteral(preset)}]/streamSettings");
            if (node == null) return null;

            // InnerXml is the element's children without the streamSettings wrapper, and it is
            // passed as-is as streamSettingsList.
            return node.InnerXml;
        }

        private static string ToXPathLiteral(string value)
        {
            value = value ?? string.Empty;
            // Picks a quote style the value lacks. For example, a'b"c contains both kinds, so it
            // becomes concat('a',"'",'b"c'), joining the pieces around a separate apostrophe
            // literal; null becomes ''.
            if (!value.Contains("'")) return "'" + value + "'";
            if (!value.Contains("\"")) return "\"" + value + "\"";
            return "concat('" + value.Replace("'", "',\"'\",'") + "')";
        }

        private static Dictionary<string, string> GetPresetsFromXml(XmlNode doc)
        {
            var nodes = doc.SelectNodes("//descriptiveName");
            if (nodes == null)
                return new Dictionary<string, string>();

            // Keys and values are the same trimmed name; two presets with the same trimmed name
            // make ToDictionary throw ArgumentException.
            return nodes.Cast<XmlNode>().Select(z => z.InnerText.Trim()).ToDictionary(k => k, v => v);
        }

        private void SetStreamSettings(UpdateArgs args)
        {
            try
            {
                var service = Renvetec.UPnP.Common.GetService(args.RenvetecDevice.Device, "urn:schemas-dranetia-com:service:StreamConfiguration:1");
                // A device without the service is skipped, and nothing is logged.
                if (service == null) return;

                var action = service.AddAction("SaveAllSettings");
                action.AddArgument("streamType", "video");
                action.AddArgument("streamSettingsList", (string)args.Data);
                action.Invoke();

                UpdateAgent.LogInfo(args.RenvetecDevice, "Successfully saved stream settings.");
            }
            catch (Renvetec.UPnP.SoapException)
            {
                // Only SOAP faults are reported per device; any other exception leaves this
                // method.
                UpdateAgent.LogError(args.RenvetecDevice, "Failed to save stream settings.");
            }
        }

        private void GetStreamSettings(UpdateArgs args)
        {
            var updateArgs = (DeviceUpdateArgs)args;
            var service = Renvetec.UPnP.Common.GetService(updateArgs.Device, "urn:schemas-dranetia-com:service:StreamConfiguration:1");
            if (service == null) return;

            var action = service.AddAction("GetPresets");
            action.Invoke();
            var result = action.GetArgumentValue("result");
            // An empty result leaves Data unset; malformed XML makes LoadXml throw XmlException.
            if (string.IsNullOrEmpty(result)) return;

            var doc = new XmlDocument();
            doc.LoadXml(result);
            args.Data = doc;
        }
    }
}
