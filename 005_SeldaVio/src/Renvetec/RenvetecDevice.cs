using System;
using System.Net;
using System.Threading;
using System.Xml;
using Renvetec.Core;
using Renvetec.Threading;
using Renvetec.UPnP;

namespace SeldaVio.Renvetec
{
    /// <summary>
    /// A representation of a Renvetec device.
    /// </summary>
    public class RenvetecDevice : ChangeableBase
    {
        /// <summary>
        /// See <see cref="DescriptionURL"/>.
        /// </summary>
        private string _descriptionURL;

        /// <summary>
        /// See <see cref="Device"/>.
        /// </summary>
        private IDevice _device;

        /// <summary>
        /// See <see cref="DeviceType"/>.
        /// </summary>
        private string _deviceType;

        /// <summary>
        /// See <see cref="FriendlyName"/>.
        /// </summary>
        private string _friendlyName;

        /// <summary>
        /// See <see cref="IPAddress"/>.
        /// </summary>
        private IPAddress _ipAddress;

        /// <summary>
        /// See <see cref="IsOnline"/>.
        /// </summary>
        private bool _isOnline;

        /// <summary>
        /// See <see cref="IsRegistered"/>.
        /// </summary>
        private ThreeStateBool _isRegistered;

        /// <summary>
        /// See <see cref="IsSynced"/>.
        /// </summary>
        private ThreeStateBool _isSynced;

        /// <summary>
        /// See <see cref="Mac"/>.
        /// </summary>
        private string _mac;


        /// <summary>
        /// See <see cref="Model"/>.
        /// </summary>
        private string _model;

        /// <summary>
        /// See <see cref="SmVerified"/>.
        /// </summary>
        private bool _smVerified;

        /// <summary>
        /// See <see cref="UDN"/>.
        /// </summary>
        private string _udn;

        /// <summary>
        /// See <see cref="Version"/>.
        /// </summary>
        private string _version;

        /// <summary>
        /// Fires when the <see cref="IsOnline"/> property changes.
        /// </summary>
        public event EventHandler OnlineStateChanged;

        /// <summary>
        /// Fires when the device is known to be removed due to a byebye notification.
        /// </summary>
        public event EventHandler Removed;

        /// <summary>
        /// Ctor.
        /// </summary>
        public RenvetecDevice() : this(null)
        {
        }

        /// <summary>
        /// Ctor.
        /// </summary>
        public RenvetecDevice(IDevice device)
        {
            _udn = string.Empty;
            _friendlyName = string.Empty;
            _descriptionURL = string.Empty;
            _model = string.Empty;
            _mac = string.Empty;
            _deviceType = string.Empty;
            _ipAddress = IPAddress.Any;
            // A device counts as online only when it was built from a live IDevice. The setter of
            // Device below may then change this.
            _isOnline = device != null;
            _smVerified = false;
            _version = string.Empty;
            _isRegistered = ThreeStateBool.NotSet;
            _isSynced = ThreeStateBool.NotSet;

            Device = device;
        }

        /// <summary>
        /// Changes the Device, but doesn't call OnAfterDeviceChanged.
        /// </summary>
        protected void SetDeviceWithoutEvents(IDevice device)
        {
            lock (PropertyLock)
            {
                _device = device;
            }
        }

        /// <summary>
        /// Gets the version property of the Renvetec device and sets the <see cref="Version"/> property.
        /// </summary>
        protected virtual void GetVersion()
        {
            var device = Device;
            if (device == null)
                return;

            // A failed SOAP call is logged and the version falls back to empty. A
            // NullReferenceException from the call is swallowed the same way, without a log entry.
            try
            {
                Version = RenvetecCommon.GetVersion(device);
                return;
            }
            catch (SoapException ex)
            {
                ErrorLog.WriteEntry(string.Format("Device: {0}", device.Root.DeviceDescriptionUrl), ex);
            }
            catch (NullReferenceException)
            {
            }

            Version = string.Empty;
        }

        /// <summary>
        /// Gets the option for the Renvetec device and sets the <see cref="IsRegistered"/> property.
        /// </summary>
        protected virtual void GetIsRegistered()
        {
            var device = Device;
            if (device == null)
                return;

            // A missing service or a failed call leaves the state NotSet rather than False, so
            // "unknown" stays apart from "not registered".
            try
            {
                IsRegistered = RenvetecCommon.IsRegistered(device) ? ThreeStateBool.True : ThreeStateBool.False;
                return;
            }
            catch (ServiceNotFoundException)
            {
            }
            catch (SoapException ex)
            {
                ErrorLog.WriteEntry(string.Format("Device: {0}", device.Root.DeviceDescriptionUrl), ex);
            }
            catch (NullReferenceException)
            {
            }

            IsRegistered = ThreeStateBool.NotSet;
        }

        /// <summary>
        /// Gets the option for the Renvetec device and sets the <see cref="IsSynced"/> property.
        /// </summary>
        protected virtual void GetIsSynced()
        {
            var device = Device;
            if (device == null)
                return;

            // Same fallback as for registration: failures give NotSet, and only SOAP errors are
            // logged.
            try
            {
                IsSynced = RenvetecCommon.IsSynced(device) ? ThreeStateBool.True : ThreeStateBool.False;
                return;
            }
            catch (ServiceNotFoundException)
            {
            }
            catch (SoapException ex)
            {
                ErrorLog.WriteEntry(string.Format("Device: {0}", device.Root.DeviceDescriptionUrl), ex);
            }
            catch (NullReferenceException)
            {
            }

            IsSynced = ThreeStateBool.NotSet;
        }

        /// <summary>
        /// See <see cref="object"/>.
        /// </summary>
        public override string ToString()
        {
            return string.Format("RenvetecDevice[{0} {1}]", Model, IPAddress);
        }

        /// <summary>
        /// Copies attributes from the specified Renvetec discovery result.
        /// </summary>
        public virtual void CreateFromResult(DeviceResult result, IDevice device)
        {
            // Holding the change lock for the whole copy groups all the property writes into one
            // change.
            using (GetLock())
            {
                SmVerified = true;

                DescriptionURL = result.DeviceDescUrl;
                IPAddress = result.IPAddress;
                Model = result.ModelName;
                UDN = result.UDN;
                FriendlyName = result.FriendlyName;
                DeviceType = result.DeviceType;
                // Set before OnSetDeviceFromResult so the online state comes from the live device
                // when there is one.
                IsOnline = device != null && device.Root.IsOnline;

                OnSetDeviceFromResult(result, device);
                OnCreatedFromResult(result);
            }
        }

        /// <summary>
        /// Marks the device as changed.
        /// </summary>
        public void Change()
        {
            OnChanged();
        }

        /// <summary>
        /// Raises the <see cref="Removed"/> event.
        /// </summary>
        public void Remove()
        {
            OnRemoved();
        }

        /// <summary>
        /// Reads the Renvetec device from an XML element.
        /// </summary>
        public void ReadFromXml(XmlTextReader reader)
        {
            ArgHelper.AssertNotNull(reader, "reader");
            using (GetLock())
            {
                if (reader.LocalName != TagName)
                    throw new ArgumentException("Expected a reader already positioned to a '" + TagName + "' element");

                ReadInnerXml(reader);
            }
        }

        /// <summary>
        /// Reads the inner XML from the specified reader.  The reader is already positioned to the root tag.
        /// </summary>
        protected virtual void ReadInnerXml(XmlTextReader reader)
        {
            // Reads until it reaches the device's closing tag, matched by name. Elements that are
            // not known are skipped.
            while (reader.Read())
            {
                if (reader.LocalName == TagName)
                    return;

                ReadInnerXmlElement(reader);
            }
        }

        /// <summary>
        /// Reads an element inside of the device element.
        /// </summary>
        protected virtual void ReadInnerXmlElement(XmlTextReader reader)
        {
            switch (reader.LocalName)
            {
                case "FriendlyName":
                    FriendlyName = reader.ReadString();
                    break;
                case "UDN":
                    UDN = reader.ReadString();
                    break;
                case "Model":
                    Model = reader.ReadString();
                    break;
                case "IPAddress":
                    // IPAddress.Parse throws FormatException on text that is not an address, which
                    // aborts the rest of the read.
                    IPAddress = IPAddress.Parse(reader.ReadString());
                    break;
                case "DescriptionURL":
                    DescriptionURL = reader.ReadString();
                    break;
            }
        }

        /// <summary>
        /// Writes the Renvetec device as XML.
        /// </summary>
        public void WriteToXml(XmlTextWriter writer)
        {
            WriteStartTag(writer);
            WriteInnerXml(writer);
            WriteEndTag(writer);
        }

        /// <summary>
        /// Writes the XML tag that starts the device element.
        /// </summary>
        protected virtual void WriteStartTag(XmlTextWriter writer)
        {
            writer.WriteStartElement(TagName);
        }

        /// <summary>
        /// Writes the inner XML.
        /// </summary>
        protected virtual void WriteInnerXml(XmlTextWriter writer)
        {
            // The element names must match the cases in ReadInnerXmlElement for a written device
            // to read back. IsOnline, Mac, registration, sync state and version are not written.
            writer.WriteElementString("UDN", UDN);
            writer.WriteElementString("FriendlyName", FriendlyName);
            writer.WriteElementString("Model", Model);
            writer.WriteElementString("IPAddress", IPAddress.ToString());
            writer.WriteElementString("DescriptionURL", DescriptionURL);
        }

        /// <summary>
        /// Writes the XML tag that ends the device element.
        /// </summary>
        protected virtual void WriteEndTag(XmlTextWriter writer)
        {
            writer.WriteEndElement();
        }

        /// <summary>
        /// The tagname of the element.
        /// </summary>
        protected virtual string TagName => "RenvetecDevice";

        /// <summary>
        /// Gets/sets if this device was on the camera/recorder.  This attribute can be overridden by a special button combination
        /// on the camera/recorder.
        /// </summary>
        public virtual bool SmVerified
        {
            get { lock (PropertyLock) return _smVerified; }
            set
            {
                using (GetLock())
                    lock (PropertyLock)
                    {
                        if (_smVerified == value) return;
                        _smVerified = value;
                        HasChanges = true;
                    }
            }
        }

        /// <summary>
        /// Gets if the device is acceptable according by SM.
        /// </summary>
        public virtual bool IsSmRegistered
        {
            get
            {
                // Devices that ignore sync and registration always count as accepted, whatever the
                // SM attributes hold.
                if (RenvetecCommon.IgnoresSyncAndRegistration(this))
                    return true;

                return SmAttributes.Instance.IsKeyAccepted(UDN);
            }
        }

        /// <summary>
        /// Gets/sets if the device is acceptable by SM.
        /// </summary>
        public virtual ThreeStateBool IsRegistered
        {
            get
            {
                if (RenvetecCommon.IgnoresSyncAndRegistration(this))
                    return ThreeStateBool.True;

                lock (PropertyLock)
                    return _isRegistered;
            }
            set
            {
                using (GetLock())
                    lock (PropertyLock)
                    {
                        if (_isRegistered == value) return;
                        _isRegistered = value;
                        HasChanges = true;
                    }
            }
        }

        /// <summary>
        /// Gets/sets if the device is synced.
        /// </summary>
        public virtual ThreeStateBool IsSynced
        {
            get
            {
                if (RenvetecCommon.IgnoresSyncAndRegistration(this))
                    return ThreeStateBool.True;

                lock (PropertyLock)
                    return _isSynced;
            }
            set
            {
                using (GetLock())
                    lock (PropertyLock)
                    {
                        if (_isSynced == value) return;
                        _isSynced = value;
                        HasChanges = true;
                    }
            }
        }

        /// <summary>
        /// Gets/sets if the device is synced.
        /// </summary>
        public virtual bool IsSmSynced
        {
            get
            {
                if (RenvetecCommon.IgnoresSyncAndRegistration(this))
                    return true;

                return SmAttributes.Instance.IsSynced(UDN);
            }
        }

        /// <summary>
        /// Gets/sets the version of this device.
        /// </summary>
        public virtual string Version
        {
            get { lock (PropertyLock) return _version; }
            set
            {
                using (GetLock())
                    lock (PropertyLock)
                    {
                        if (_version == value) return;
                        _version = value;
                        HasChanges = true;
                    }
            }
        }

        /// <summary>
        /// Gets/sets the MAC of this device.  This value is used as a preferred way to identify a device.
        /// </summary>
        public virtual string Mac
        {
            get { lock (PropertyLock) return _mac; }
            set
            {
                using (GetLock())
                    lock (PropertyLock)
                    {
                        if (_mac == value) return;
                        _mac = value;
                        HasChanges = true;
                    }
            }
        }

        /// <summary>
        /// Gets/sets if the device is ping'able.
        /// </summary>
        public virtual bool IsOnline
        {
            get { lock (PropertyLock) return _isOnline; }
            set
            {
                using (GetLock())
                    lock (PropertyLock)
                    {
                        // The new state is pushed to the wrapped IDevice and the event is raised
                        // while PropertyLock is still held. Handlers therefore run under that
                        // lock.
                        if (value == _isOnline) return;
                        _isOnline = value;
                        if (_device != null && _device.Root != null)
                            _device.Root.IsOnline = value;
                        OnOnlineStateChanged();
                        HasChanges = true;
                    }
            }
        }

        /// <summary>
        /// Gets/sets the UDN of the device.
        /// </summary>
        public virtual string UDN
        {
            get { lock (PropertyLock) return _udn; }
            set
            {
                using (GetLock())
                    lock (PropertyLock)
                    {
                        if (_udn == value) return;
                        _udn = value;
                        HasChanges = true;
                    }
            }
        }

        /// <summary>
        /// A client friendly uuid for the device.
        /// </summary>
        public virtual string Uuid
        {
            get
            {
                var udn = UDN;
                if (string.IsNullOrEmpty(udn))
                    return string.Empty;
                // A "uuid:" prefix of five characters is cut off. For example, "uuid:abc" gives
                // "abc", and a UDN without the prefix comes back unchanged.
                if (!udn.StartsWith("uuid:")) return udn;
                return udn.Substring(5);
            }
        }

        /// <summary>
        /// Gets/sets the device.
        /// </summary>
        public IDevice Device
        {
            get { lock (PropertyLock) return _device; }
            set
            {
                using (GetLock())
                {
                    var reallyChanged = false;
                    // The online state is copied even when the same device is set again, so a
                    // refreshed IDevice still updates IsOnline.
                    if (value != null && IsOnline != value.Root.IsOnline)
                        IsOnline = value.Root.IsOnline;

                    lock (PropertyLock)
                    {
                        if (_device != value)
                            reallyChanged = true;
                    }

                    if (reallyChanged == false)
                        return;

                    // The before and after hooks run outside PropertyLock but inside the change
                    // lock. This lets overrides set properties that take PropertyLock themselves.
                    OnBeforeDeviceChanged(value);

                    lock (PropertyLock)
                    {
                        _device = value;
                    }

                    OnAfterDeviceChanged(value);
                }
            }
        }

        /// <summary>
        /// Gets the main device.
        /// </summary>
        public virtual IDevice MainDevice
        {
            get
            {
                lock (PropertyLock)
                {
                    var mainDevice = _device;
                    // Descends from the root device: a single grandchild is taken directly. Among
                    // several, the first one whose type is not in the listed alarm, relay or basic
                    // types is taken, with the first child as a fallback.
                    if (mainDevice != null && mainDevice.DeviceCount > 0)
                    {
                        mainDevice = _device.GetDevice(0);
                        if (mainDevice.DeviceCount == 1)
                            mainDevice = mainDevice.GetDevice(0);
                        else if (mainDevice.DeviceCount > 1)
                        {
                            IDevice secondDevice = null;
                            foreach (var child in mainDevice.Devices)
                            {
                                switch (child.DeviceType)
                                {
                                    case "urn:schemas-dranetia-com:device:Alarm:1":
                                    case "urn:schemas-dranetia-com:device:AlarmArray:1":
                                    case "urn:schemas-dranetia-com:device:Relay:1":
                                    case "urn:schemas-dranetia-com:device:RelayArray:1":
                                    case "urn:schemas-upnp-org:device:Basic:1":
                                    case "urn:schemas-dranetia-com:device:Dranetia:1":
                                        continue;
                                }

                                secondDevice = child;
                                break;
                            }

                            mainDevice = secondDevice ?? mainDevice.GetDevice(0);
                        }
                    }

                    return mainDevice;
                }
            }
        }

        /// <summary>
        /// Gets/sets the IP address of the Renvetec device.
        /// </summary>
        public virtual IPAddress IPAddress
        {
            get { lock (PropertyLock) return _ipAddress; }
            set
            {
                using (GetLock())
                    lock (PropertyLock)
                    {
                        // Null is stored as IPAddress.Any, so the field is never null.
                        if (value == null)
                            value = IPAddress.Any;
                        if (_ipAddress.Equals(value)) return;

                        // The old address text inside the description URL is swapped for the new
                        // one, keeping the URL pointing at the same host. The field is written
                        // directly, so the URL change does not count as a separate change of its
                        // own.
                        Uri descriptionUri;
                        IPAddress descriptionHost;
                        if (!string.IsNullOrEmpty(_descriptionURL)
                            && Uri.TryCreate(_descriptionURL, UriKind.Absolute, out descriptionUri)
                            && IPAddress.TryParse(descriptionUri.DnsSafeHost, out descriptionHost)
                            && descriptionHost.Equals(_ipAddress))
                            _descriptionURL = _descriptionURL.Replace(_ipAddress.ToString(), value.ToString());
                        _ipAddress = value;
                        HasChanges = true;
                    }
            }
        }

        /// <summary>
        /// Gets/sets the allowable name of the device.  The FriendlyName can used as a name to store configuration data
        /// for a client Renvetec site.
        /// </summary>
        public virtual string FriendlyName
        {
            get
            {
                // Name precedence: the SM "friendlyName" attribute, then "SYS_UpnpFriendlyName",
                // then the stored name, then the device's own name, and finally the UDN.
                var value = SmAttributes.Instance.GetAttributeString("friendlyName", UDN);
                if (!string.IsNullOrEmpty(value))
                    return value;

                value = SmAttributes.Instance.GetAttributeString("SYS_UpnpFriendlyName", UDN);
                if (!string.IsNullOrEmpty(value))
                    return value;

                lock (PropertyLock)
                {
                    if (!string.IsNullOrEmpty(_friendlyName))
                        return _friendlyName;
                    if (_device != null)
                        return _device.FriendlyName;
                    return _udn;
                }
            }
            set
            {
                using (GetLock())
                    lock (PropertyLock)
                    {
                        if (_friendlyName == value) return;
                        _friendlyName = value;
                        HasChanges = true;
                    }
            }
        }

        /// <summary>
        /// Gets/sets the device type.
        /// </summary>
        public virtual string DeviceType
        {
            get { lock (PropertyLock) return _deviceType; }
            set
            {
                using (GetLock())
                    lock (PropertyLock)
                    {
                        if (value == null)
                            value = string.Empty;
                        if (_deviceType == value) return;
                        _deviceType = value;
                        HasChanges = true;
                    }
            }
        }

        /// <summary>
        /// Gets/sets the device model.
        /// </summary>
        public virtual string Model
        {
            get { lock (PropertyLock) return _model; }
            set
            {
                using (GetLock())
                    lock (PropertyLock)
                    {
                        if (value == null)
                            value = string.Empty;
                        if (_model == value) return;
                        _model = value;
                        HasChanges = true;
                    }
            }
        }

        /// <summary>
        /// Gets/sets the description url of the device.
        /// </summary>
        public virtual string DescriptionURL
        {
            get { lock (PropertyLock) return _descriptionURL; }
            set
            {
                using (GetLock())
                    lock (PropertyLock)
                    {
                        if (value == null)
                            value = string.Empty;
                        if (_descriptionURL == value) return;
                        _descriptionURL = value;
                        HasChanges = true;
                    }
            }
        }

        /// <summary>
        /// Called when more extended info should be fetched from the Renvetec device.
        /// </summary>
        protected virtual void OnGetExtendedInfo()
        {
            GetIsRegistered();
            GetIsSynced();
            GetVersion();
        }

        /// <summary>
        /// Called when the <see cref="Device"/> is set via a discovery.
        /// </summary>
        protected virtual void OnSetDeviceFromResult(DeviceResult result, IDevice device)
        {
            if (device == null)
                return;

            lock (PropertyLock)
            {
                // The field is set directly, skipping the Device setter and its
                // OnAfterDeviceChanged copy, because the result already supplied those values.
                _device = device;
            }

            Mac = device.GetProperty("MAC");

            // Extended info comes from calls to the device, so it is fetched on a pool thread, and
            // only when the device is online.
            if (device.Root.IsOnline)
                ThreadPool.QueueUserWorkItem(_ => OnGetExtendedInfo());
        }

        /// <summary>
        /// Called when created via from a discovery result.
        /// </summary>
        protected virtual void OnCreatedFromResult(DeviceResult result)
        {
        }

        /// <summary>
        /// Called before the device variable changes.
        /// </summary>
        protected virtual void OnBeforeDeviceChanged(IDevice newDevice)
        {
        }

        /// <summary>
        /// Called after the device variable changes.
        /// </summary>
        protected virtual void OnAfterDeviceChanged(IDevice newDevice)
        {
            if (newDevice != null)
            {
                IsOnline = newDevice.Root.IsOnline;
                Mac = newDevice.GetPropertyOrRoot("MAC");
                UDN = newDevice.UDN;
                Model = newDevice.ModelName;
                DescriptionURL = newDevice.Root.DeviceDescriptionUrl?.ToString();
                IPAddress = newDevice.Root.RemoteEndPoint?.Address;
                FriendlyName = newDevice.FriendlyName;
                DeviceType = newDevice.DeviceType;

                // Extended info is fetched in the background only while the device is online.
                if (IsOnline)
                    ThreadPool.QueueUserWorkItem(_ => OnGetExtendedInfo());
            }
            else
                IsOnline = false;
        }

        /// <summary>
        /// Called when the device is removed.
        /// </summary>
        protected virtual void OnRemoved()
        {
            Removed?.Invoke(this, System.EventArgs.Empty);
        }

        /// <summary>
        /// Called when the state <see cref="IsOnline"/> changes.
        /// </summary>
        protected virtual void OnOnlineStateChanged()
        {
            OnlineStateChanged?.Invoke(this, System.EventArgs.Empty);
        }
    }
}
