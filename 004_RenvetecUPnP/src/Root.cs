using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Xml;
using System.Xml.Schema;
using Renvetec.Core;

namespace Renvetec.UPnP
{
    /// <summary>
    /// A device description document: &lt;root&gt; with specVersion, an optional URLBase and the root
    /// device. Without a URLBase, relative URLs resolve against the description's own URL.
    /// </summary>
    internal class Root : IRoot
    {
        public const string DeviceNamespace = "urn:schemas-upnp-org:device-1-0";

        private readonly IUpnpFactory _factory;
        private IDevice _rootDevice;
        private Uri _urlBase;

        public Root(IUpnpFactory factory)
        {
            _factory = factory;
            UpnpMajorVersion = 1;
            UpnpMinorVersion = 0;
        }

        public int UpnpMajorVersion { get; set; }

        public int UpnpMinorVersion { get; set; }

        public int ConfigurationId { get; set; }

        public Uri DeviceDescriptionUrl { get; set; }

        /// <summary>
        /// The URLBase given in the description, or else the description URL.
        /// </summary>
        public Uri UrlBase
        {
            get { return _urlBase ?? DeviceDescriptionUrl; }
            set { _urlBase = value; }
        }

        /// <summary>
        /// Setting the device also points its Root (and so its subtree's) at this description.
        /// </summary>
        public IDevice RootDevice
        {
            get { return _rootDevice; }
            set
            {
                _rootDevice = value;
                if (value != null) value.Root = this;
            }
        }

        public ICredentials Credentials { get; set; }

        /// <summary>
        /// Host and port the description was fetched from (or the URLBase when there is no
        /// description URL); null when neither is known or the host cannot be resolved.
        /// </summary>
        public IPEndPoint RemoteEndPoint
        {
            get
            {
                var url = DeviceDescriptionUrl ?? _urlBase;
                if (url == null || !url.IsAbsoluteUri) return null;
                IPAddress address;
                if (!IPAddress.TryParse(url.Host.Trim('[', ']'), out address))
                {
                    try
                    {
                        address = Dns.GetHostAddresses(url.Host).FirstOrDefault();
                    }
                    catch (SocketException)
                    {
                        address = null;
                    }
                    if (address == null) return null;
                }
                return new IPEndPoint(address, url.Port);
            }
        }

        public bool IsOnline { get; set; }

        public void ReadServiceDescriptions()
        {
            if (RootDevice != null) RootDevice.ReadServiceDescriptions();
        }

        public string ToXml()
        {
            using (var text = new Xml.Utf8StringWriter())
            {
                using (var writer = XmlWriter.Create(text, new XmlWriterSettings { Indent = true }))
                {
                    writer.WriteStartDocument();
                    WriteXml(writer);
                    writer.WriteEndDocument();
                }
                return text.ToString();
            }
        }

        public XmlSchema GetSchema()
        {
            return null;
        }

        /// <summary>
        /// The reader may be on the root element or before it. A document without one is no device
        /// description and throws XmlException, which the factory turns into a null result.
        /// </summary>
        public void ReadXml(XmlReader reader)
        {
            if (reader.ReadState == ReadState.Initial) reader.MoveToContent();
            if (reader.NodeType != XmlNodeType.Element || reader.LocalName != "root")
                if (!reader.ReadToFollowing("root")) throw new XmlException("No root element in device description.");

            ConfigurationId = Utilities.TryParse(reader.GetAttribute("configId"), ConfigurationId);

            reader.ParseXml(new Dictionary<string, System.Action>
            {
                {
                    "specVersion", () => reader.ParseXml(new Dictionary<string, System.Action>
                    {
                        {"major", () => UpnpMajorVersion = Utilities.TryParse(reader.ReadString(), UpnpMajorVersion)},
                        {"minor", () => UpnpMinorVersion = Utilities.TryParse(reader.ReadString(), UpnpMinorVersion)}
                    })
                },
                {
                    "URLBase", () =>
                    {
                        Uri urlBase;
                        if (Uri.TryCreate(reader.ReadString().Trim(), UriKind.Absolute, out urlBase))
                            _urlBase = urlBase;
                    }
                },
                {
                    "device", () =>
                    {
                        // Root is set before the device reads itself, so embedded devices pick it
                        // up as they are added.
                        var device = _factory.NewDevice();
                        RootDevice = device;
                        device.ReadXml(reader);
                    }
                }
            });
        }

        public void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("root", DeviceNamespace);
            if (ConfigurationId != 0)
                writer.WriteAttributeString("configId", ConfigurationId.ToString(CultureInfo.InvariantCulture));
            writer.WriteStartElement("specVersion");
            writer.WriteElementString("major", UpnpMajorVersion.ToString(CultureInfo.InvariantCulture));
            writer.WriteElementString("minor", UpnpMinorVersion.ToString(CultureInfo.InvariantCulture));
            writer.WriteEndElement();
            if (_urlBase != null) writer.WriteElementString("URLBase", _urlBase.ToString());
            if (RootDevice != null) RootDevice.WriteXml(writer);
            writer.WriteEndElement();
        }

        public override string ToString()
        {
            return string.Format("Root[{0}]", DeviceDescriptionUrl);
        }
    }
}
