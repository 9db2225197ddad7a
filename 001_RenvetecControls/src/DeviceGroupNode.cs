/*
 * Groups devices under one model name as a tree node, keeping them in its own list and labelling
 * itself "name (count)". Child DeviceNodes are built lazily: the constructor sets load-on-demand
 * with a placeholder, CreateChildNodes builds one child per stored device, and later additions add
 * a child only while the node is expanded. Subclasses can change the label and child type through
 * UpdateText and NewDeviceNode.
 */
using System;
using System.Collections;
using System.Windows.Forms;
using SeldaVio;
using SeldaVio.Renvetec;

namespace Renvetec.Controls
{
    public class DeviceGroupNode : TreeNodeEx
    {
        /// <summary>
        /// Devices in insertion order; duplicates and devices whose Device is null are never added,
        /// so DeviceCount counts distinct usable devices.
        /// </summary>
        private readonly ArrayList _devices;

        protected readonly ISmRegistrationInfo SMRegistrationInfo;

        public DeviceGroupNode(ISmRegistrationInfo smRegistrationInfo, string modelName)
        {
            SMRegistrationInfo = smRegistrationInfo;
            HasChildren = true;
            LoadOnDemand = true;
            ModelName = modelName;
            _devices = new ArrayList();
            UpdateText();
            EnsurePlaceHolderNode();
        }

        protected virtual void UpdateText()
        {
            // N0 adds group separators, e.g. 1200 devices of model X show as "X (1,200)" in an
            // English culture.
            Text = $"{ModelName} ({DeviceCount:N0})";
        }

        public DeviceNode GetDeviceNode(string udn)
        {
            return GetDeviceNodeInternal(udn);
        }

        public void AddDevices(ICollection devices)
        {
            // Each element is cast to RenvetecDevice, so any other element type throws
            // InvalidCastException; OnChanged runs once after the whole batch.
            foreach (RenvetecDevice device in devices) AddDeviceInternal(device);
            OnChanged();
        }

        public void AddDevice(RenvetecDevice device)
        {
            AddDeviceInternal(device);
            OnChanged();
        }

        public void RemoveDevice(RenvetecDevice device)
        {
            // Removal uses Equals; an unknown device leaves the list unchanged, finds no child
            // node and still refreshes.
            _devices.Remove(device);
            var node = GetDeviceNodeInternal(device.UDN);
            if (node != null) node.Remove();
            OnChanged();
        }

        private void AddDeviceInternal(RenvetecDevice device)
        {
            if (device.Device == null || _devices.Contains(device)) return;
            _devices.Add(device);

            // A collapsed node gets its children later from CreateChildNodes, so adding only when
            // expanded avoids a duplicate child.
            if (IsExpanded) Nodes.Add(NewDeviceNode(device));

            // The group icon comes from the first device added and is not reset when that device
            // is removed.
            if (_devices.Count != 1) return;
            if (device.Model == "DVR5300")
                ImageIndex = 14;
            else
                ImageIndex = Images.GetImageIndex(device, true);
            SelectedImageIndex = ImageIndex;
        }

        private DeviceNode GetDeviceNodeInternal(string udn)
        {
            // Only children already built are searched, so before expansion this returns null.
            foreach (DeviceNode node in ChildNodes)
                if (node.Udn == udn)
                    return node;
            return null;
        }

        protected virtual DeviceNode NewDeviceNode(RenvetecDevice device)
        {
            return new DeviceNode(SMRegistrationInfo, device);
        }

        protected override void OnChanged(object sender, EventArgs e)
        {
            UpdateText();
        }

        public RenvetecDevice[] Devices => (RenvetecDevice[]) _devices.ToArray(typeof (RenvetecDevice));

        public int DeviceCount => _devices.Count;

        public int SmCount
        {
            get
            {
                var count = 0;
                foreach (RenvetecDevice device in _devices)
                    if (device.SmVerified)
                        count = checked(count + 1);
                return count;
            }
        }

        public string ModelName { get; set; }

        protected override void CreateChildNodes()
        {
            base.CreateChildNodes();
            // Repainting is suspended while all children are added in one batch.
            TreeView.BeginUpdate();
            foreach (RenvetecDevice device in _devices) Nodes.Add(NewDeviceNode(device));
            TreeView.EndUpdate();
        }

        protected override void OnRemoved()
        {
            // Drops the device references once the node leaves the tree.
            _devices.Clear();
        }
    }
}
