using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

using Renvetec.UPnP;

using Renvetec.Core;
using System.Collections.Specialized;

using SeldaVio;
using SeldaVio.Renvetec;


namespace Renvetec.Controls
{
    /// <summary>
    /// A tree node taht represents an uPnP device as defined in
    /// the UPnP v1.1 specification.
    /// </summary>
    public class UPnPDeviceNode : TreeNodeEx
    {
        private IDevice _device;
        private RenvetecDevice _renvetec;
        private readonly IDeviceListBloated _deviceList;
        private readonly ISmRegistrationInfo _smRegistrationInfo;

        public UPnPDeviceNode(IDeviceListBloated deviceList,
            ISmRegistrationInfo smRegistrationInfo,
            IDevice device)
        {
            ArgHelper.AssertNotNull(device, "device");

            _deviceList = deviceList;
            _smRegistrationInfo = smRegistrationInfo;

            // If this is a root device, set the properties that are RenvetecDevice specific
            if (device == device.Root.RootDevice)
                RenvetecDevice = deviceList.GetDevice(device.UDN);

            // A UPnP device has embedded devices and/or services,
            // and so the user selectively can opt to walk the tree 
            // as needed.
            this.LoadOnDemand = true;
            // An offline root with no known children still shows an expand marker, so expanding it
            // can trigger a refresh in CreateChildNodes.
            this.HasChildren = (device.DeviceCount > 0 || device.ServiceCount > 0 || !device.Root.IsOnline);

            // Set the device last, because this will invoke OnChanged (not safe)
            this.Device = device;

            // Add a place holder if it is safe.
            if (HasChildren)
                EnsurePlaceHolderNode();
        }

        public IDictionary GetDetails()
        {
            ListDictionary details = new ListDictionary();
            if (_device != null)
            {
                details.Add("DeviceDescriptionURL", _device.Root.DeviceDescriptionUrl);
                details.Add("DeviceType", _device.DeviceType);
                details.Add("FriendlyName", _device.FriendlyName);
                details.Add("Manufacturer", _device.Manufacturer);
                details.Add("ManufacturerURL", _device.ManufacturerURL);
                details.Add("ModelDescription", _device.ModelDescription);
                details.Add("ModelName", _device.ModelName);
                details.Add("ModelNumber", _device.ModelNumber);
                details.Add("ModelURL", _device.ModelURL);
                details.Add("PresentationURL", _device.PresentationURL);
                details.Add("RemoteEndPoint", _device.Root.RemoteEndPoint.ToString());
                details.Add("SerialNumber", _device.SerialNumber);
                details.Add("UDN", _device.UDN);
                details.Add("UPC", _device.UPC);
                details.Add("UPnPMajorVersion", _device.Root.UpnpMajorVersion.ToString());
                details.Add("UPnPMinorVersion", _device.Root.UpnpMinorVersion.ToString());
            }
            return details;
        }



        protected override void CreateChildNodes()
        {
            base.CreateChildNodes();

            // A childless offline device may only look empty because its description was never
            // fetched; refresh it before deciding.
            if (Device.DeviceCount == 0 && Device.ServiceCount == 0 &&
                !IsOnline)
            {
                var renvetecDevice = _deviceList.GetDevice(Device.Root.RootDevice.UDN);
                _deviceList.RefreshDevice(renvetecDevice);

                var updatedDevice = Common.GetDeviceByUDN(renvetecDevice.Device,
                    Device.UDN);

                // Replace the device with the refreshed instance of the same UDN so children come
                // from the new description.
                if (updatedDevice != null)
                    Device = updatedDevice;

                if (renvetecDevice.IsOnline)
                {
                    // Online but truly empty: nothing to add, and the node stays created.
                    if (Device.DeviceCount == 0 && Device.ServiceCount == 0)
                        return;
                }
                else
                {
                    // Still offline: reset so the next expand retries the refresh, and collapse so
                    // the placeholder is not shown as content.
                    ChildNodesCreated = false;
                    this.Collapse();
                    return;

                }
            }

            // Iterates _device, which may have just been replaced by the refresh above.
            foreach (IDevice childDevice in _device.Devices)
                Nodes.Add(new UPnPDeviceNode(_deviceList, _smRegistrationInfo, childDevice));

            foreach (IService childService in _device.Services)
                Nodes.Add(new ServiceNode(childService));
        }

        protected virtual void OnRenvetecDeviceChanged(object sender,
            EventArgs e)
        {
            OnChanged();
        }

        protected virtual void OnRenvetecDeviceRemoved(object sender,
            EventArgs e)
        {
            Remove();
        }

        protected override void OnRemoved()
        {
            base.OnRemoved();
            // Clearing the binding unsubscribes from the device events so a removed node is no
            // longer notified.
            this.RenvetecDevice = null;
        }


        protected override void OnChanged(object sender, EventArgs e)
        {
            // If we have a bound device.
            if (RenvetecDevice != null)
            {
                // Re-resolve this node's device by UDN in the bound device's current tree, since
                // the description may have changed.
                var updated = Common.GetDeviceByUDN(RenvetecDevice.Device,
                    this.Device.UDN);
                // If the device still is present
                if (updated != null)
                {
                    _device = updated;
                }
                // No longer present, node will be removed.
                else
                {
                    // The device vanished from the tree, so the node removes itself and skips
                    // updating text and children.
                    Remove();
                    return;
                }
            }

            Text = _smRegistrationInfo.GetFriendlyName(Device, "");

            // Update all children nodes.
            foreach (TreeNodeEx node in ChildNodes.OfType<TreeNodeEx>())
                node.OnChanged();

        }

        /// <summary>
        /// Gets the RenvetecDevice behind this UPnPDeviceNode if
        /// the root device node, else the RenvetecDevice from 
        /// its parent node.
        /// </summary>
        public RenvetecDevice RenvetecDevice
        {
            get
            {
                // Non-root nodes keep no binding of their own and walk up parent nodes until a
                // root supplies one.
                if (_renvetec != null)
                    return _renvetec;
                else
                {
                    UPnPDeviceNode parent = Parent as UPnPDeviceNode;
                    if (parent != null)
                        return parent.RenvetecDevice;
                    else return null;
                }
            }
            set
            {
                // ignore set if there is a endure device node as parent node
                if (Device != null && !Device.IsRoot)
                    return;

                // Unsubscribe from the previous device first so handlers are never attached twice
                // or left on a replaced device.
                if (RenvetecDevice != null)
                {
                    RenvetecDevice.Changed -= OnRenvetecDeviceChanged;
                    RenvetecDevice.Removed -= OnRenvetecDeviceRemoved;
                }

                this._renvetec = value;

                if (value == null)
                    return;

                RenvetecDevice.Changed += OnRenvetecDeviceChanged;
                RenvetecDevice.Removed += OnRenvetecDeviceRemoved;
            }
        }


        /// <summary>
        /// Gets or sets the IDevice backing this node.
        /// </summary>
        /// <seealso cref="Device"/>
        public IDevice Device
        {
            get { return this._device; }
            set
            {
                _device = value;
                // Any assignment, even the same device, re-runs the change logic, which can remove
                // the node.
                OnChanged();
            }
        }

        /// <summary>
        /// Gets a value indicating whether or not this device is online. This
        /// depends on notification messages have been recived on the device.
        /// </summary>
        public bool IsOnline
        {
            get
            {
                // Throws if Device is null; online state always comes from the root device.
                return Device.Root.IsOnline;
            }
        }

    }
}
