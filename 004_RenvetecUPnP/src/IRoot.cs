using System.Net;

namespace Renvetec.UPnP
{
    using System;
    using System.Xml.Serialization;

    // http://upnp.org/.../-DeviceArchitecture-v1.1.pdf section A.1.

    /// <summary>
    /// A UPnP device description document.
    /// </summary>
    public interface IRoot : IXmlSerializable
    {
        #region Properties

        /// <summary>
        /// Gets or sets the major version of the UPnP device framework that the devices in this description are designed to support.
        /// </summary>
        int UpnpMajorVersion { get; set; }

        /// <summary>
        /// Gets or sets the minor version of the UPnP device framework that the devices in this description are designed to support.
        /// </summary>
        int UpnpMinorVersion { get; set; }

        /// <summary>
        /// Gets or sets the unsigned integer configuration ID for the device description.
        /// </summary>
        int ConfigurationId { get; set; }

        /// <summary>
        /// Gets or sets the URI where the device description XML document was retreived from.
        /// </summary>
        Uri DeviceDescriptionUrl { get; set; }

        /// <summary>
        /// Gets or sets the the URI where the UPnP device is hosted.
        /// </summary>
        Uri UrlBase { get; set; }

        /// <summary>
        /// Gets or sets the root device. This includes embedded devices.
        /// </summary>
        IDevice RootDevice { get; set; }

        /// <summary>
        /// Gets or sets the credentials used for authentication of requests made with this device.
        /// </summary>
        ICredentials Credentials { get; set; }

        /// <summary>
        /// Gets the remote end of the connection.
        /// </summary>
        IPEndPoint RemoteEndPoint { get; }

        /// <summary>
        /// Gets or sets whether the device is online or not.
        /// </summary>
        bool IsOnline { get; set; }

        #endregion

        #region Methods

        /// <summary>
        /// Reads all service descriptions.
        /// </summary>
        void ReadServiceDescriptions();

        /// <summary>
        /// Serializes the object using XmlSerialization.
        /// </summary>
        /// <returns>a string of xml representing what was written.</returns>
        string ToXml();

        #endregion
    }
}
