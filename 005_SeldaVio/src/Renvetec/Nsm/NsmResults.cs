/*
 * Provides a list type that reads and writes itself as one wrapper element holding repeated item
 * elements, parsing each item through the item type's own ReadXml. Subclasses fix the two element
 * names in their constructor. Load creates the concrete collection type and fills it from a
 * reader. NsmDeviceResults applies this to devices and device elements and adds lookup by id.
 */
using Renvetec.Core;
using static Renvetec.Core.Xml;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using System.Xml;

namespace SeldaVio.Renvetec.Nsm
{
    public abstract class RestCollection<TCollection, TItem> : List<TItem>, IXmlSerializable where TCollection : IXmlSerializable, new() where TItem : IXmlSerializable, new()
    {
        protected RestCollection(string collectionElement, string itemElement)
        {
            this.CollectionElement = collectionElement;
            this.ItemElement = itemElement;
        }
        public void Add(IEnumerable<TItem> items)
        {
            foreach (TItem item in items) base.Add(item);
        }
        public string CollectionElement { get; private set; }
        public string ItemElement { get; private set; }
        #region IXmlSerializable Members
        public System.Xml.Schema.XmlSchema GetSchema()
        {
            return null;
        }
        public void ReadXml(System.Xml.XmlReader reader)
        {
            // Moves to the wrapper element, which must be present.
            reader.ReadToElement(this.CollectionElement);
            ArgHelper.AssertThat(reader.LocalName == this.CollectionElement);
            do
            {
                if (reader.LocalName == this.CollectionElement)
                {
                    // An empty wrapper or the wrapper's end tag ends the read.
                    if (reader.IsEmptyElement || !reader.IsStartElement())
                        return;
                }
                else if (reader.LocalName == this.ItemElement)
                {
                    TItem item = new TItem();
                    item.ReadXml(reader);
                    // Items are added after any already in the list, so a second ReadXml call
                    // appends to the first.
                    base.Add(item);
                }
            } while (reader.Read());
        }
        public void WriteXml(System.Xml.XmlWriter writer)
        {
            writer.WriteStartElement(this.CollectionElement);
            foreach (TItem item in this)
                item.WriteXml(writer);
            writer.WriteEndElement();
        }
        #endregion
        public static TCollection Load(XmlTextReader reader)
        {
            TCollection instance = new TCollection();
            instance.ReadXml(reader);
            return instance;
        }
    }
    public class NsmDeviceResults : RestCollection<NsmDeviceResults, NsmDeviceResult>
    {
        public NsmDeviceResults()
            : base("devices", "device")
        {
        }
        /// <summary>
        /// Returns the first device with that id, or null when none matches.
        /// </summary>
        public NsmDeviceResult this[string id] { get { return this.FirstOrDefault(result => result.Id == id); } }
    }
}
