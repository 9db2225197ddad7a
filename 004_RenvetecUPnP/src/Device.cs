/*
 * Models one UPnP device node: description properties keyed by element name, plus child services,
 * icons and nested child devices that form a tree under a shared IRoot. ReadXml fills the node
 * from a device element and creates children through the factory, so nested devices parse
 * themselves the same way. WriteXml emits that shape back. Lookups such as GetDevice,
 * HasAnyServices and ReadServiceDescriptions walk the tree depth-first through each child's own
 * methods. Several getters read Root or the root device, so Root must be set before they are used.
 */
#region

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using Renvetec.Collections;
using Renvetec.Core;

#endregion

namespace Renvetec.UPnP
{
    internal class Device : IDevice, IXmlSerializable
    {
        /// <summary>
        /// Kept so ReadXml can create child devices, services and icons through the same factory; a
        /// factory that overrides NewDevice thereby supplies the type of every nested device read
        /// from XML.
        /// </summary>
        private readonly IUpnpFactory _factory;
        private readonly CustomActionCollection<IDevice> _childDevices;
        /// <summary>
        /// Guards _childDevices: lookups, snapshots and recursion into children take the read lock,
        /// while parsing and Root propagation take the write lock. Services are guarded by a plain
        /// lock on their own collection instead.
        /// </summary>
        private readonly ReaderWriterLockSlim _childDevicesLock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);
        private readonly CustomActionCollection<IService> _childServices;
        private IRoot _root;

        public Device(IUpnpFactory factory)
        {
            _factory = factory;
            Properties = new Dictionary<string, string>();
            // Each collection is given a pair of callbacks: the first links an item to this device
            // and the second clears that link.
            Icons = new CustomActionCollection<IIcon>(icon => icon.Device = this, icon => icon.Device = null);
            _childDevices = new CustomActionCollection<IDevice>(device =>
            {
                device.ParentDevice = this;
                // The child takes this device's Root as it is at that moment; if Root is still
                // null, the child gets null and is updated later by the Root setter's propagation.
                device.Root = Root;
            }, device =>
            {
                device.ParentDevice = null;
                device.Root = null;
            });
            _childServices = new CustomActionCollection<IService>(service => service.Device = this, service => service.Device = null);
        }

        /// <summary>
        /// Recurses through the tree: the services of this device read their own descriptions, then
        /// each child device repeats the whole walk, each level holding its own lock while it
        /// iterates.
        /// </summary>
        public void ReadServiceDescriptions()
        {
            lock (_childServices)
            {
                foreach (var service in _childServices)
                {
                    service.ReadServiceDescription();
                }
            }

            using (_childDevicesLock.GetReadLock())
            {
                foreach (var device in _childDevices)
                {
                    device.ReadServiceDescriptions();
                }
            }
        }

        public bool CheckIfOnline()
        {
            return CheckIfOnline(Net.Http.HttpRequestTimeout);
        }

        public bool CheckIfOnline(int timeout)
        {
            // Sends an HTTP HEAD request to the root's description URL and returns what
            // Net.Http.Head reports; requires Root and its DeviceDescriptionUrl to be set.
            return Net.Http.Head(Root.DeviceDescriptionUrl.ToString(), timeout);
        }

        public override string ToString()
        {
            // Example: modelName "X", friendlyName "Y" and UDN "uuid:1" give "X: Y/uuid:1".
            // ModelName falls back to the root device's value.
            return string.Format("{0}: {1}/{2}", ModelName, FriendlyName, UDN);
        }

        public IService GetService(string serviceType)
        {
            lock (_childServices)
            {
                // Exact string match on ServiceType, searching only this device's services;
                // returns null when none match.
                return _childServices.FirstOrDefault(service => service.ServiceType == serviceType);
            }
        }

        public IService GetService(int index)
        {
            lock (_childServices)
            {
                return _childServices[index];
            }
        }

        public Dictionary<string, string> Properties { get; private set; }

        public bool IsRoot
        {
            get { return Root.RootDevice == this; }
        }


        public ICollection<IIcon> Icons { get; private set; }


        public void AddService(IService service)
        {
            lock (_childServices)
            {
                _childServices.Add(service);
            }
        }

        public void AddDevice(IDevice child)
        {
            // Only a direct self-add is refused.
            if (child == this) return;
            using (_childDevicesLock.GetWriteLock())
            {
                _childDevices.Add(child);
            }
        }

        public bool HasDevice(Device child)
        {
            using (_childDevicesLock.GetReadLock())
            {
                return _childDevices.Contains(child);
            }
        }

        public IDevice GetDevice(string deviceType)
        {
            IDevice result;
            // Depth-first, pre-order: this device wins if its own type matches, otherwise each
            // child's GetDevice is tried in turn and the first non-null result is returned. The
            // result is null when nothing in the subtree matches.
            if (DeviceType == deviceType) result = this;
            else
            {
                using (_childDevicesLock.GetReadLock())
                {
                    result =
                        _childDevices.Select(x => x.GetDevice(deviceType)).FirstOrDefault(x => x != null);
                }
            }
            return result;
        }

        public IDevice GetDevice(int index)
        {
            using (_childDevicesLock.GetReadLock())
            {
                return _childDevices[index];
            }
        }

        public bool HasAnyServices()
        {
            bool result;
            // True as soon as this device has a service; otherwise each descendant is checked
            // recursively, and Any stops at the first hit.
            if (ServiceCount > 0) result = true;
            else
            {
                using (_childDevicesLock.GetReadLock())
                {
                    result = _childDevices.Any(device => device.HasAnyServices());
                }
            }
            return result;
        }

        public IDevice[] Devices
        {
            get
            {
                using (_childDevicesLock.GetReadLock())
                {
                    // Returns a new array copied under the read lock, so callers iterate it
                    // without holding the lock.
                    return _childDevices.ToArray();
                }
            }
        }

        public int DeviceCount
        {
            get
            {
                using (_childDevicesLock.GetReadLock())
                {
                    return _childDevices.Count;
                }
            }
        }

        public IService[] Services
        {
            get
            {
                lock (_childServices)
                {
                    return _childServices.ToArray();
                }
            }
        }

        public int ServiceCount
        {
            get
            {
                lock (_childServices)
                {
                    return _childServices.Count;
                }
            }
        }


        public IRoot Root
        {
            get { return _root; }
            set
            {
                // An unchanged value returns early. Otherwise the new root is pushed into every
                // child, whose own setter pushes it further down, so setting Root on one device
                // updates its whole subtree.
                if (_root == value) return;
                _root = value;
                using (_childDevicesLock.GetWriteLock())
                {
                    foreach (var child in _childDevices)
                    {
                        child.Root = value;
                    }
                }
            }
        }


        public IDevice ParentDevice { get; set; }

        public bool Disabled { get; set; }


        public string DeviceType
        {
            // DeviceType, FriendlyName and UDN read only this device's own entry; the other
            // description getters use GetPropertyOrRoot and fall back to the root device.
            get { return GetProperty("deviceType"); }
            set { Properties["deviceType"] = value; }
        }


        public string FriendlyName
        {
            get { return GetProperty("friendlyName"); }
            set { Properties["friendlyName"] = value; }
        }

        public string Manufacturer
        {
            get { return GetPropertyOrRoot("manufacturer"); }
            set { Properties["manufacturer"] = value; }
        }

        public string ManufacturerURL
        {
            get { return GetPropertyOrRoot("manufacturerURL"); }
            set { Properties["manufacturerURL"] = value; }
        }

        public string ModelDescription
        {
            get { return GetPropertyOrRoot("modelDescription"); }
            set { Properties["modelDescription"] = value; }
        }

        public string ModelName
        {
            get { return GetPropertyOrRoot("modelName"); }
            set { Properties["modelName"] = value; }
        }

        public string ModelNumber
        {
            get { return GetPropertyOrRoot("modelNumber"); }
            set { Properties["modelNumber"] = value; }
        }

        public string ModelURL
        {
            get { return GetPropertyOrRoot("modelURL"); }
            set { Properties["modelURL"] = value; }
        }

        public string SerialNumber
        {
            get { return GetPropertyOrRoot("serialNumber"); }
            set { Properties["serialNumber"] = value; }
        }

        public string UDN
        {
            get { return GetProperty("UDN"); }
            set { Properties["UDN"] = value; }
        }

        public string UPC
        {
            get { return GetPropertyOrRoot("UPC"); }
            set { Properties["UPC"] = value; }
        }

        public string PresentationURL
        {
            get { return GetPropertyOrRoot("presentationURL"); }
            set { Properties["presentationURL"] = value; }
        }

        public IDevice RootDevice
        {
            get { return Root.RootDevice; }
        }

        public string GetPropertyOrRoot(string property)
        {
            var result = GetProperty(property);
            // A null or empty own value triggers the fallback to the root device's entry. When
            // this device is itself the root device, the second lookup reads the same dictionary
            // and gives the same result.
            if (!string.IsNullOrEmpty(result)) return result;
            return RootDevice.GetProperty(property);
        }

        public string GetProperty(string property)
        {
            // A missing key gives string.Empty rather than throwing, but a key set to null through
            // a setter still returns null.
            if (Properties.ContainsKey(property)) return Properties[property];
            return string.Empty;
        }

        public XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            // Accepts a reader already on a device element; otherwise it advances to the first
            // descendant named device and throws InvalidDataException if there is none.
            if (reader.LocalName != "device" && !reader.ReadToDescendant("device")) throw new InvalidDataException();
            // Only the exact attribute text "true" disables the device; a missing attribute gives
            // null and so false.
            Disabled = reader.GetAttribute("disabled") == "true";
            reader.ParseXml(new Dictionary<string, System.Action>
                                {
                                    {
                                        "@default", () =>
                                            {
                                                // Stores the element's text under its local name,
                                                // and the first occurrence of a name is kept. Keys
                                                // and values are interned, so names and repeated
                                                // values across many parsed devices share one string
                                                // instance.
                                                if (
                                                    !Properties.ContainsKey(reader.LocalName))
                                                    Properties.Add(string.Intern(reader.LocalName),
                                                                   string.Intern(reader.ReadString()));
                                            }
                                        },
                                    {
                                        "deviceList", () =>
                                            {
                                                // Each device inside deviceList becomes a
                                                // factory-made device parsed into _childDevices
                                                // while the write lock excludes all readers.
                                                using (_childDevicesLock.GetWriteLock())
                                                {
                                                    reader.ParseXmlCollection(_childDevices, "device",
                                                                              () =>
                                                                              _factory.NewDevice());
                                                }
                                            }
                                        },
                                    {
                                        "serviceList", () =>
                                            {
                                                // Same pattern for service entries, guarded by the
                                                // lock on the service collection.
                                                lock (_childServices)
                                                {
                                                    reader.ParseXmlCollection(_childServices, "service",
                                                                              () =>
                                                                              _factory.NewService());
                                                }
                                            }
                                        },
                                    {
                                        "iconList", () => 
                                            reader.ParseXmlCollection(Icons, "icon", () => 
                                                _factory.NewIcon())
                                        }
                                });
        }

        public void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("device");

            // The attribute is written only when true, matching ReadXml, which treats a missing
            // attribute as false.
            if (Disabled) writer.WriteAttributeString("disabled", "true");

            // Every stored property is written back as an element, including unrecognised ones
            // captured on read, so a read followed by a write keeps them.
            foreach (KeyValuePair<string, string> kvp in Properties)
                writer.WriteElementString(kvp.Key, kvp.Value);

            // Lists are written in the order services, icons, devices, and only when non-empty.
            // Each child writes its own device element, so the whole subtree is serialised
            // recursively.
            if (Services.Length > 0)
            {
                writer.WriteStartElement("serviceList");
                foreach (var service in Services)
                    service.WriteXml(writer);
                writer.WriteEndElement();
            }

            if (Icons.Count > 0)
            {
                writer.WriteStartElement("iconList");
                foreach (var icon in Icons)
                    icon.WriteXml(writer);
                writer.WriteEndElement();
            }

            if (Devices.Length > 0)
            {
                writer.WriteStartElement("deviceList");
                foreach (var device in Devices)
                    device.WriteXml(writer);
                writer.WriteEndElement();
            }

            writer.WriteEndElement();
        }
    }
}
