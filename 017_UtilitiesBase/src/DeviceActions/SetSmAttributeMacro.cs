/*
 * Base for actions that write one attribute to the selected devices and to each of their child
 * devices. RealPerformAction pre-fills an input dialog with an existing value. On OK it queues one
 * DeviceUpdateArgs per device pair carrying the new value, then starts PerformSetLocation for each
 * update. Subclasses supply Attribute and AttributeDisplayName. They can override GetDevices or
 * GetUpdatesArgs to change which devices are targeted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Renvetec.UPnP;
using SeldaVio;
using SeldaVio.Renvetec;

namespace UtilitiesBase.DeviceActions
{
    internal abstract class SetSmAttributeMacro : DeviceMacro
    {
        /// <summary>
        /// Local attribute store that supplies the pre-filled value and is updated after each
        /// successful remote write.
        /// </summary>
        private readonly ISmAttributes _smAttributes;

        protected abstract string Attribute { get; }
        protected abstract string AttributeDisplayName { get; }

        protected SetSmAttributeMacro(IUpdateAgent updateAgent, ISmAttributes smAttributes)
            : base(updateAgent)
        {
            _smAttributes = smAttributes;
        }
        public override bool RequiresAdmin
        {
            get { return true; }
        }
        public override bool RequiresRenvetec
        {
            get { return true; }
        }
        public override bool RequiresDevices
        {
            get { return true; }
        }
        public override string Name
        {
            get { return string.Format("Set {0}...", AttributeDisplayName); }
        }
        public override bool CanPerform(SeldaVio.Renvetec.DevicePair[] devices)
        {
            return true;
        }

        protected override void RealPerformAction(SeldaVio.Renvetec.DevicePair[] devices)
        {
            var renvetecDevices = GetDevices(devices);
            // Takes the first non-empty current value among all targeted devices. If the first
            // device's value is empty and the second's is "Lobby", the dialog shows "Lobby"; if
            // none has a value, it shows null.
            string value = (from update in renvetecDevices
                            let aValue = _smAttributes.GetAttributeString(Attribute,
                                                                          update.Device.UDN)
                            select aValue).FirstOrDefault(s => !String.IsNullOrEmpty(s));
            using (var dialog = new InputDialog())
            {
                dialog.Text = AttributeDisplayName;
                dialog.Prompt = AttributeDisplayName;
                dialog.Value = String.Empty;
                dialog.StartPosition = FormStartPosition.CenterParent;
                dialog.Value = value;
                // Cancelling returns before any update is queued.
                if (dialog.ShowDialog(MainWindow) != DialogResult.OK)
                    return;
                value = dialog.Value;
            }

            // GetDevices is enumerated again here, separately from the lookup above. One selected
            // pair whose device has two children yields three updates.
            IEnumerable<UpdateArgs> updates = GetUpdatesArgs(devices, value);
            foreach (var update in updates)
                MainWindow.AddUpdate(update);
            MainWindow.StartUpdate(PerformSetLocation);
        }

        protected virtual IEnumerable<SeldaVio.Renvetec.DevicePair> GetDevices(IEnumerable<SeldaVio.Renvetec.DevicePair> devices)
        {
            foreach (var pair in devices)
            {
                // If a pair has no sub-device, it falls back to the Renvetec device's own device, so
                // the child lookup always gets a device.
                IDevice device = pair.Device ?? pair.RenvetecDevice.Device;
                yield return new SeldaVio.Renvetec.DevicePair(pair.RenvetecDevice, device);

                foreach (IDevice childDevice in Common.GetChildDevices(device))
                {
                    yield return new SeldaVio.Renvetec.DevicePair(pair.RenvetecDevice, childDevice);
                }
            }
        }

        protected virtual IEnumerable<UpdateArgs> GetUpdatesArgs(IEnumerable<SeldaVio.Renvetec.DevicePair> devices, string value)
        {
            return GetDevices(devices).Select(pair => (UpdateArgs) new DeviceUpdateArgs(pair.RenvetecDevice, pair.Device, value));
        }
        /// <summary>
        /// Thread abort and interrupt exceptions are caught without logging. Any other exception is
        /// logged as a failure for that device rather than rethrown.
        /// </summary>
        private void PerformSetLocation(UpdateArgs args)
        {
            var deviceArgs = (DeviceUpdateArgs)args;
            string value = (string)deviceArgs.Data;
            string desc = AttributeDisplayName.ToLower();
            try
            {
                IDevice device = deviceArgs.Device;

                SetDeviceAttribute(device, value);
                UpdateAgent.LogInfo(deviceArgs.RenvetecDevice, string.Format("Successfully set {0} to \"{1}\"", desc, value));
            }
            catch (ThreadAbortException)
            {
            }
            catch (ThreadInterruptedException)
            {
            }
            catch (Exception ex)
            {
                UpdateAgent.LogError(deviceArgs.RenvetecDevice, ex, string.Format("Failed to set {0}", desc));
            }
        }

        /// <summary>
        /// SystemManager is written first. If it throws, the local store keeps its old value.
        /// </summary>
        protected void SetDeviceAttribute(IDevice device, string value)
        {
            SystemManager.SetDeviceAttributeValue(device.UDN, Attribute, value, true);
            _smAttributes.SetAttributeValue(Attribute, device.UDN, value);
        }
    }
}
