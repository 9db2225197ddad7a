/*
 * A list view row that groups device pairs under one model name and shows three counters beside
 * it: how many pairs it holds, how many have SmVerified set, and how many are online. Pairs come
 * in through AddDevice or AddDevices. They leave through RemoveDevice, ClearDevices or their own
 * Removed event. Each change ends in OnChanged, which recounts and then rewrites the sub-item
 * texts. The device list is locked for every read and write, since the counts are rebuilt by
 * walking it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Renvetec.UPnP;
using SeldaVio;
using SeldaVio.Renvetec;
using System.Windows.Forms;
using Renvetec;
using Renvetec.Core;

namespace Renvetec.Controls
{
    public class DeviceGroupItem : ListViewItemEx
    {
        /// <summary>
        /// Guarded by locking on itself. It holds no duplicate pairs and no pairs whose Device is
        /// null.
        /// </summary>
        private readonly List<DevicePair> _devices;

        public DeviceGroupItem(String modelName)
        {
            Text = modelName;
            _devices = new List<DevicePair>();
            CreateSubItems();
        }

        protected virtual void CreateSubItems()
        {
            SubItems.Add("0"); //DeviceCount
            SubItems.Add("0"); //SM Count
            SubItems.Add("0"); //Online Count
        }

        protected virtual void UpdateSubItems()
        {
            // Index 0 is the item text, the model name, so the three counters created above sit at
            // indexes 1 to 3.
            SubItems[1].Text = DeviceCount.ToString();
            SubItems[2].Text = SmCount.ToString();
            SubItems[3].Text = OnlineCount.ToString();
        }

        /// <summary>
        /// The counts are rebuilt from scratch on each change rather than adjusted, so they come
        /// out the same whatever event triggered the refresh.
        /// </summary>
        private void UpdateCounts()
        {
            SmCount = 0;
            OnlineCount = 0;
            lock (_devices)
            {
                foreach (DevicePair dp in _devices)
                {
                    if (dp.RenvetecDevice.SmVerified)
                        SmCount++;
                    if (dp.RenvetecDevice.IsOnline)
                        OnlineCount++;
                }
            }
        }

        public void AddDevices(IEnumerable<DevicePair> devices)
        {
            lock (_devices)
                foreach (DevicePair dp in devices)
                    AddDeviceInternal(dp);

            OnChanged();
        }

        public void AddDevice(DevicePair device)
        {
            lock (_devices)
                AddDeviceInternal(device);

            OnChanged();
        }

        public void RemoveDevice(DevicePair pair)
        {
            lock (_devices)
            {
                _devices.Remove(pair);
                OnChanged();
            }
        }

        public void ClearDevices()
        {
            lock (_devices)
                _devices.Clear();
            
            OnChanged();
        }

        public DevicePair[] Devices
        {
            get { lock (_devices) return _devices.ToArray(); }
        }

        public int DeviceCount
        {
            get { lock (_devices) return _devices.Count; }
        }

        private void AddDeviceInternal(DevicePair pair)
        {

            if (pair.Device == null)
                return;
            if (_devices.Contains(pair)) 
                return;

            _devices.Add(pair);
            // The group icon is taken from the first pair added; later pairs do not change it.
            if (_devices.Count == 1)
            {
                ImageIndex = Images.GetImageIndex(pair.Device, true);
            }

            // Subscribes through WeakEventHandler, passing a callback that unsubscribes the
            // handler from the same event. A removed pair then drops out of the group, and a
            // changed pair refreshes the counts.
            pair.Removed += (EventHandler)new WeakEventHandler(new EventHandler(DevicePairRemoved), handler => pair.Removed -= handler);
            pair.Changed += (EventHandler)new WeakEventHandler(new EventHandler(RenvetecDeviceChanged), handler => pair.Changed -= handler);
        }

        private void DevicePairRemoved(object sender, EventArgs e)
        {
            var pair = (DevicePair)sender;
            RemoveDevice(pair);
            base.OnChanged();
        }


        protected internal override void OnRemoved()
        {
            base.OnRemoved();
            // Emptying the group on removal from the list brings all three counters back to zero.
            ClearDevices();
        }

        public int SmCount { get; private set; }
        public int OnlineCount { get; private set; }

        private void RenvetecDeviceChanged(object sender, EventArgs e)
        {
            //- Don't use RenvetecDevice.Device.IsOnline as it doesn't reflect the resolving IP address changes when they happen
           base.OnChanged();
        }

        protected override void OnChanged(object sender, EventArgs e)
        { 
            UpdateCounts();
            UpdateSubItems();
        }

    }
}
