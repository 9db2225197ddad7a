/*
 * Holds one device icon's metadata and its XML form. Url joins the icon's relative path with the
 * base URL reached through Device and that device's Root, so it resolves only once the icon
 * belongs to a device inside a description with a base. ReadXml and WriteXml use the same five
 * child element names.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;
using System.Xml.Schema;
using Renvetec.Core;

namespace Renvetec.UPnP
{
    /// <summary>
    /// One &lt;icon&gt; of a device's iconList. The URL resolves against the root's UrlBase.
    /// </summary>
    internal class Icon : IIcon
    {
        public Icon()
        {
            // Starts empty, so a new icon's Url is null until a URL is read or set.
            RelativeUrl = string.Empty;
            MimeType = string.Empty;
        }

        public IRoot Root
        {
            get { return Device != null ? Device.Root : null; }
        }

        public IDevice Device { get; set; }

        public string RelativeUrl { get; set; }

        /// <summary>Null while the icon has no URL or its device has no base URL.</summary>
        public Uri Url
        {
            get
            {
                var root = Root;
                if (string.IsNullOrEmpty(RelativeUrl) || root == null || root.UrlBase == null) return null;
                return new Uri(root.UrlBase, RelativeUrl);
            }
        }

        public string MimeType { get; set; }

        public int Width { get; set; }

        public int Height { get; set; }

        public int Depth { get; set; }

        public XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            // The reader may sit on the icon element or before it. ReadToDescendant moves down to
            // the first icon, and a reader with none throws InvalidDataException.
            if (reader.LocalName != "icon" && !reader.ReadToDescendant("icon")) throw new InvalidDataException();
            reader.ParseXml(new Dictionary<string, System.Action>
            {
                {"mimetype", () => MimeType = reader.ReadString().Trim()},
                {"width", () => Width = Utilities.TryParse(reader.ReadString(), 0)},
                {"height", () => Height = Utilities.TryParse(reader.ReadString(), 0)},
                {"depth", () => Depth = Utilities.TryParse(reader.ReadString(), 0)},
                {"url", () => RelativeUrl = reader.ReadString().Trim()}
            });
        }

        public void WriteXml(XmlWriter writer)
        {
            // No namespace is given, so the element takes the default namespace in scope, such as
            // the device namespace written by Root.
            writer.WriteStartElement("icon");
            writer.WriteElementString("mimetype", MimeType);
            // Invariant culture keeps the digits plain whatever the machine's locale.
            writer.WriteElementString("width", Width.ToString(CultureInfo.InvariantCulture));
            writer.WriteElementString("height", Height.ToString(CultureInfo.InvariantCulture));
            writer.WriteElementString("depth", Depth.ToString(CultureInfo.InvariantCulture));
            writer.WriteElementString("url", RelativeUrl);
            writer.WriteEndElement();
        }
    }
}
