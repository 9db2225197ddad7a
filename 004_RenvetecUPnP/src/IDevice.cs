using System.Collections.Generic;

namespace Renvetec.UPnP
{
    using System;
    using System.Xml.Serialization;

    /// <summary>
    /// A UPnP Device
    /// </summary>
    public interface IDevice : IXmlSerializable
    {
        #region Properties

        /// <summary>
        /// Gets whether this device is the root device
        /// </summary>
        bool IsRoot { get; }

        /// <summary>
        /// Gets the list of child devices
        /// </summary>
        IDevice[] Devices { get; }

        /// <summary>
        /// Gets the count of child devices
        /// </summary>
        int DeviceCount { get; }

        /// <summary>
        /// Gets the list of services offered by the device.
        /// </summary>
        IService[] Services { get; }

        /// <summary>
        /// Gets the count of the services offered by the device.
        /// </summary>
        int ServiceCount { get; }

        /// <summary>
        /// Get or sets the root device of this device
        /// </summary>
        IRoot Root { get; set; }

        /// <summary>
        /// Gets or sets the parent device of this device. This property may be null if the device is a top level device.
        /// </summary>
        IDevice ParentDevice { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the device is disabled.
        /// </summary>
        bool Disabled { get; set; }

        /// <summary>
        /// Gets or sets the type of device.
        /// </summary>
        string DeviceType { get; set; }

        /// <summary>
        /// Gets or sets the user friendly device name.
        /// </summary>
        string FriendlyName { get; set; }

        /// <summary>
        /// Gets or sets the manufacturer of the device.
        /// </summary>
        string Manufacturer { get; set; }

        /// <summary>
        /// Gets or sets the fully qualified url of the manufacturer's site.
        /// </summary>
        string ManufacturerURL { get; set; }

        /// <summary>
        /// Gets or sets a text based model description for the device.
        /// </summary>
        string ModelDescription { get; set; }

        /// <summary>
        /// Gets or sets a model name for the device.
        /// </summary>
        string ModelName { get; set; }

        /// <summary>
        /// Gets or sets the model number for this device.
        /// </summary>
        string ModelNumber { get; set; }

        /// <summary>
        /// Gets or sets a fully qualifed url for the device's model.
        /// </summary>
        string ModelURL { get; set; }

        /// <summary>
        /// Gets or sets the serial number of the device.
        /// </summary>
        string SerialNumber { get; set; }

        /// <summary>
        /// Gets or sets the device's target unique identifier.
        /// </summary>
        string UDN { get; set; }

        /// <summary>
        /// Gets or sets the UPC code, which if present should be 12 digits.
        /// </summary>
        string UPC { get; set; }

        /// <summary>
        /// Gets or sets a fully qualified url to the device's presentation page.
        /// </summary>
        string PresentationURL { get; set; }

        /// <summary>
        /// Gets the dictionary of additional properties
        /// </summary>
        Dictionary<string, string> Properties { get; }

        #endregion

        #region Methods

        /// <summary>
        /// Adds a service to the device.
        /// </summary>
        /// <param name="service">Service to add to this device.</param>
        void AddService(IService service);

        /// <summary>
        /// Gets a service by its service type. If the service is not found, a null reference is returned.
        /// </summary>
        /// <param name="serviceUrn">Service urn to find (not including service- prefix).</param>
        /// <returns>Service or null.</returns>
        IService GetService(string serviceUrn);

        /// <summary>
        /// Returns true if this device has any services.
        /// </summary>
        /// <returns></returns>
        bool HasAnyServices();

        /// <summary>
        /// Reads the service descriptions for all this device and all sub devices.
        /// </summary>
        void ReadServiceDescriptions();

        /// <summary>
        /// Gets a device by index.
        /// </summary>
        /// <param name="index">Index of device.</param>
        /// <returns>Device at index.</returns>
        IDevice GetDevice(int index);

        /// <summary>
        /// Gets a device by device type.
        /// </summary>
        /// <param name="deviceType">Type to find.</param>
        /// <returns>Device with the deviceType.</returns>
        IDevice GetDevice(string deviceType);

        /// <summary>
        /// Adds a device to the device.
        /// </summary>
        /// <param name="device">Device to add to the device.</param>
        void AddDevice(IDevice device);

        /// <summary>
        /// Reports whether the device still answers on the network; whether it also updates the
        /// root's IsOnline flag depends on the implementation.
        /// </summary>
        bool CheckIfOnline();

        /// <summary>
        /// Looks up a named property on this device and falls back to the root device when this
        /// device has none, so embedded devices can share values declared once at the root.
        /// </summary>
        string GetPropertyOrRoot(string property);

        /// <summary>
        /// Looks up a property by name on this device only; the Properties dictionary holds the
        /// values that have no dedicated member.
        /// </summary>
        string GetProperty(string name);

        #endregion
    }
}
