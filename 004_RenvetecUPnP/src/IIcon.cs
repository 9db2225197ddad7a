namespace Renvetec.UPnP
{
    using System;
    using System.Xml.Serialization;

    /// <summary>
    /// UPnP device icon.
    /// </summary>
    public interface IIcon : IXmlSerializable
    {
        #region Properties

        /// <summary>
        /// Gets the root.
        /// </summary>
        IRoot Root { get; }

        /// <summary>
        /// Gets or sets the device.
        /// </summary>
        IDevice Device { get; set; }

        /// <summary>
        /// Gets or sets the relative URL of this icon file.
        /// </summary>
        string RelativeUrl { get; set; }

        /// <summary>
        /// Gets the icon's url.
        /// </summary>
        Uri Url { get; }

        /// <summary>
        /// Gets or sets the mime type of the icon file.
        /// </summary>
        string MimeType { get; set; }

        /// <summary>
        /// Gets or sets the width of the icon file.
        /// </summary>
        int Width { get; set; }

        /// <summary>
        /// Gets or sets the height of the icon file.
        /// </summary>
        int Height { get; set; }

        /// <summary>
        /// Gets or sets the color depth of the icon.
        /// </summary>
        int Depth { get; set; }

        #endregion
    }
}
