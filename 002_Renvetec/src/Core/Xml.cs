/*
 * Static helpers that turn collections and dictionaries into XML and back, plus string utilities
 * for encoding, decoding, pretty-printing and picking values out of XML text. The write methods
 * nest: GetXml and GetInnerXml create an XmlStringWriter, WriteXml wraps WriteInnerXml in a
 * collection element, and the Type overloads pass each value through Convert.ChangeType before
 * ToString. The read methods expect the reader on the collection element and advance until a node
 * with that name closes it. XmlStringReader and XmlStringWriter own the string reader or writer
 * beneath them, and XmlEncode reuses one shared writer under a lock.
 */
namespace Renvetec.Core {
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;
    using System.Xml;
    using System.Xml.Serialization;
    
    public static class Xml {
        #region XML Writing
        
        /// <summary>
        /// Each item writes itself through IXmlSerializable.WriteXml inside one collection element;
        /// the foreach cast throws InvalidCastException for an item of any other type, and a null
        /// item fails on the call.
        /// </summary>
        public static void WriteXml(XmlTextWriter writer, ICollection c, String collection)
        {
            writer.WriteStartElement(collection);
            foreach (IXmlSerializable xml in c)
            {
                xml.WriteXml(writer);
            }
            writer.WriteEndElement();
        }
        #endregion
        #region XML Reading
        
        /// <summary>
        /// Builds one prototype of t with its parameterless constructor and has ArgHelper check
        /// that it implements IXmlSerializable. Each list item is then a clone of it, made by the
        /// type's own Clone if it is ICloneable and otherwise by GenericCloneable.
        /// </summary>
        public static ICollection ReadXml(XmlTextReader reader, Type t, String value)
        {
            object o = Activator.CreateInstance(t);
            ArgHelper.AssertThat(o is IXmlSerializable);
            if (o is ICloneable) return ReadXml(reader, (ICloneable)o, value);
            return ReadXml(reader, new GenericCloneable(o), value);
        }
        
        /// <summary>
        /// Collects items from the children of the current element. Each node named value gets a
        /// fresh clone that reads itself, and other nodes are skipped. If the reader is on an end
        /// tag or a self-closing start tag, the list comes back empty.
        /// </summary>
        public static ICollection ReadXml(XmlTextReader reader, ICloneable instance, String value)
        {
            ArrayList list = new ArrayList();
            String element = reader.LocalName;
            if (reader.NodeType != XmlNodeType.EndElement && !reader.IsEmptyElement)
            {
                while (reader.Read())
                {
                    // Any node with the collection's name stops reading. Normally this is its end
                    // tag, but a nested element of that name ends reading as well.
                    if (reader.LocalName == element) { //EndElement using Read
                        break;
                    }
                    else { 

                        if (reader.LocalName != value) continue;
                    
                        // Clone supplies the object for this item; where its ReadXml leaves the
                        // reader decides what the next Read sees.
                        IXmlSerializable item = (IXmlSerializable)instance.Clone();
                        item.ReadXml(reader);
                        list.Add(item);
                    }
                }
            }
            return list;
        }
        #endregion
        #region ICollection Writing
        #region XML String
        
        /// <summary>
        /// Returns the collection as XML text: a collection element holding one value element per
        /// item, filled from ToString, with null written as empty. Example: {1, null} with "list"
        /// and "v" gives a list element holding a v with 1 and an empty v.
        /// </summary>
        public static string GetXml(ICollection c, String collection, String value)
        {
            using (XmlStringWriter writer = new XmlStringWriter())
            {
                Xml.WriteXml(writer, c, collection, value);
                return writer.ToString();
            }
        }
        
        /// <summary>
        /// Same items without the surrounding element, so the result can hold several sibling
        /// elements.
        /// </summary>
        public static string GetInnerXml(ICollection c, String value)
        {
            
            using (XmlStringWriter writer = new XmlStringWriter())
            {
                Xml.WriteInnerXml(writer, c, value);
                return writer.ToString();
            }
        }
        #endregion
        #region Collection
        
        public static void WriteXml(XmlTextWriter writer, ICollection c, String collection, String value)
        {
            writer.WriteStartElement(collection);
            Xml.WriteInnerXml(writer, c,value);
            writer.WriteEndElement();
        }
        #endregion
        #region Collection with item
        
        /// <summary>
        /// Adds a level: each item becomes an item element that wraps its value element.
        /// </summary>
        public static void WriteXml(XmlTextWriter writer, ICollection c, String collection, String item, String value)
        {
            writer.WriteStartElement(collection);
            Xml.WriteInnerXml(writer, c, item, value);
            writer.WriteEndElement();
        }
        #endregion
        #region Inner 
        
        /// <summary>
        /// Null and an empty string produce the same empty element, so they cannot be told apart
        /// when read back.
        /// </summary>
        public static void WriteInnerXml(XmlTextWriter writer, ICollection c, String value)
        {
            foreach (object o in c)
                writer.WriteElementString(value, o != null ? o.ToString() : string.Empty);
        }
        
        public static void WriteInnerXml(XmlTextWriter writer, ICollection c, String item, String value)
        {
            foreach (object o in c) {
                writer.WriteStartElement(item);
                writer.WriteElementString(value, o != null ? o.ToString() : string.Empty);
                writer.WriteEndElement();
            }
        }
        #endregion
        #endregion
        #region ICollection Writing
        #region XML String
        
        /// <summary>
        /// Works like the untyped overloads, except that each non-null item first goes through
        /// Convert.ChangeType to t; for example, 2.0 with typeof(int) writes 2. An item that cannot
        /// be converted throws. Numbers format with the current culture, because no provider is
        /// passed.
        /// </summary>
        public static string GetXml(ICollection c, Type t, String collection, String value)
        {            
            using (XmlStringWriter writer = new XmlStringWriter())
            {
                Xml.WriteXml(writer, c, t, collection, value);
                return writer.ToString();
            }
        }
        
        public static string GetInnerXml(ICollection c, Type t, String value)
        {
            using (XmlStringWriter writer = new XmlStringWriter())
            {
                Xml.WriteInnerXml(writer, c, t, value);
                return writer.ToString();
            }
        }
        #endregion
        #region Collection
        
        public static void WriteXml(XmlTextWriter writer, ICollection c, Type t, String collection, String value)
        {
            writer.WriteStartElement(collection);
            Xml.WriteInnerXml(writer, c,t, value);
            writer.WriteEndElement();
        }
        
        public static void WriteInnerXml(XmlTextWriter writer, ICollection c, Type t, String value)
        {
            foreach (object o in c)
                writer.WriteElementString(value, o != null ? System.Convert.ChangeType(o, t).ToString() : string.Empty);
        }
        #endregion
        #endregion
        #region IList Reading
        #region Collection
        
        /// <summary>
        /// ArgHelper checks that the reader starts on the name element. From there the text of
        /// every value element is appended to list as a string until the end tag of name. The
        /// do-while tests the current node first, so a self-closing name element returns at once.
        /// </summary>
        public static void ReadXml(XmlTextReader reader, IList list, String name, String value)
        {
            ArgHelper.AssertEquals(reader.LocalName, name, "reader.LocalName");
            do
            {
                if ((reader.LocalName == name) && (reader.NodeType == XmlNodeType.EndElement || reader.IsEmptyElement)) return;
                if (reader.LocalName == value) list.Add(reader.ReadString());
            } while (reader.Read());
        }
        #endregion
        #endregion
        #region IDictionary Writing
        #region XML String
        
        /// <summary>
        /// Writes each entry as a pair element holding a name element with the key and a value
        /// element with the value, both from ToString, with null written as empty. Example: {"a":
        /// 1} with map, p, k, v gives map holding p, which holds k with a and v with 1.
        /// </summary>
        public static string GetXml(IDictionary d, String collection, String pair, String name, String value)
        {
            
            using (XmlStringWriter writer = new XmlStringWriter())
            {
                Xml.WriteXml(writer, d, collection, pair, name, value);
                return writer.ToString();
            }
        }
        
        public static string GetInnerXml(IDictionary d, String pair, String name, String value)
        {
            
            using (XmlStringWriter writer = new XmlStringWriter())
            {
                Xml.WriteInnerXml(writer, d, pair, name, value);
                return writer.ToString();
            }
        }
        #endregion
        #region Collection
        
        public static void WriteXml(XmlTextWriter writer, IDictionary d, String collection, String pair, String name, String value)
        {
            writer.WriteStartElement(collection);
            Xml.WriteInnerXml(writer, d, pair, name, value);
            writer.WriteEndElement();
        }
        #endregion
        #region Inner
        
        public static void WriteInnerXml(XmlTextWriter writer, IDictionary d, String pair, String name, String value)
        {
            object l;
            foreach (object o in d.Keys)
            {
                l = d[o];
                writer.WriteStartElement(pair);
                writer.WriteElementString(name, o != null ? o.ToString() : string.Empty);
                writer.WriteElementString(value, l != null ? l.ToString() : string.Empty);
                writer.WriteEndElement();
            }
        }
        #endregion
        #endregion
        #region IDictionary Reading
        #region Collection
        
        /// <summary>
        /// Reads pair elements into d until the next node named collection; a self-closing
        /// collection leaves d untouched. Entries are set through the indexer, so existing keys are
        /// overwritten and nothing is removed first.
        /// </summary>
        public static void ReadXml(XmlTextReader reader, IDictionary d, String collection, String pair, String name, String value)
        {
            ArgHelper.AssertEquals(reader.LocalName, collection, "reader.LocalName");
            if (reader.IsEmptyElement) return;
            while (reader.Read())
            {
                if (reader.LocalName == pair) Xml.ReadXmlPair(reader, d, pair, name, value);
                else if (reader.LocalName == collection) return;
            }
        }
        
        /// <summary>
        /// Reads one pair up to the next node named pair, keeping the last text seen for the name
        /// and value elements. Values stay strings, and a missing value becomes an empty string. A
        /// pair whose key is empty is dropped, and with duplicate keys the later pair wins.
        /// </summary>
        public static void ReadXmlPair(XmlTextReader reader, IDictionary d, String pair, String nameElement, String valueElement)
        {
            ArgHelper.AssertEquals(reader.LocalName, pair, "reader.LocalName");
            string name = string.Empty;
            string value = string.Empty;
            while (reader.Read()) {
                if (reader.LocalName == nameElement) name = reader.ReadString();
                else if (reader.LocalName == valueElement) value = reader.ReadString();
                else if (reader.LocalName == pair) break;
            }
            if (!string.IsNullOrEmpty(name)) d[name] = value;
        }
        #endregion
        #endregion
        #region IDictionary Writing
        #region XML String
        
        /// <summary>
        /// Typed counterparts of the dictionary writers: keys use ToString, while values go through
        /// Convert.ChangeType to t first.
        /// </summary>
        public static string GetXml(IDictionary d, Type t, String collection, String pair, String name, String value)
        {
            using (XmlStringWriter writer = new XmlStringWriter())
            {
                Xml.WriteXml(writer, d, t, collection, pair, name, value);
                return writer.ToString();
            }
        }
        
        public static string GetInnerXml(IDictionary d, Type t, String pair, String name, String value)
        {
            using (XmlStringWriter writer = new XmlStringWriter())
            {
                Xml.WriteInnerXml(writer, d, t, pair, name, value);
                return writer.ToString();
            }
        }
        #endregion
        #region Collection
        
        public static void WriteXml(XmlTextWriter writer, IDictionary d, Type t, String collection, String pair, String name, String value)
        {
            writer.WriteStartElement(collection);
            Xml.WriteInnerXml(writer, d, t, pair, name, value);
            writer.WriteEndElement();
        }
        #endregion
        #region Inner
        
        public static void WriteInnerXml(XmlTextWriter writer, IDictionary d, Type t, String pair, String name, String value)
        {
            object l;
            foreach (object o in d.Keys)
            {
                l = d[o];
                writer.WriteStartElement(pair);
                writer.WriteElementString(name, o != null ? o.ToString() : string.Empty);
                writer.WriteElementString(value, l != null ? System.Convert.ChangeType(l, t).ToString() : string.Empty);
                writer.WriteEndElement();
            }
        }
        #endregion
        #endregion
        #region IDictionary Reading
        #region Collection
        
        public static void ReadXml(XmlTextReader reader, IDictionary d, Type t, String collection, String pair, String name, String value)
        {
            ArgHelper.AssertEquals(reader.LocalName, collection, "reader.LocalName");
            if (reader.IsEmptyElement) return;
            while (reader.Read())
            {
                if (reader.LocalName == pair) Xml.ReadXmlPair(reader, d, t, pair, name, value);
                else if (reader.LocalName == collection) return;
            }
        }
        
        /// <summary>
        /// Works like the untyped pair reader, except that value text is converted to t with
        /// Convert.ChangeType under the current culture. Empty text stores null unless t is string,
        /// since converting an empty string to a number would throw; a missing value element stores
        /// null for any t. For example, with t as int, the text 42 becomes a boxed 42.
        /// </summary>
        public static void ReadXmlPair(XmlTextReader reader, IDictionary d, Type t, String pair, String nameElement, String valueElement)
        {
            ArgHelper.AssertEquals(reader.LocalName, pair, "reader.LocalName");
            string name = string.Empty;
            object value = null;
            while (reader.Read()) {
                if (reader.LocalName == nameElement) name = reader.ReadString();
                else if (reader.LocalName == valueElement) { string s = reader.ReadString(); value = (s.Length == 0 && t != typeof(string)) ? null : System.Convert.ChangeType(s, t); }
                else if (reader.LocalName == pair) break;
            }
            if (!string.IsNullOrEmpty(name)) d[name] = value;
        }
        #endregion
        #endregion
        #region Node handling
        
        /// <summary>
        /// Replaces the text of the first node matching the XPath path; if nothing matches, the
        /// document is left unchanged.
        /// </summary>
        public static void SetNodeInnerText(this XmlDocument doc, string path, string value){
            XmlNode node = doc.SelectSingleNode(path);
            if(node != null) node.InnerText = value;
        }
        
        /// <summary>
        /// Returns an empty string when nothing matches, the same result as for a node that exists
        /// but holds no text.
        /// </summary>
        public static string GetNodeInnerText(this XmlDocument doc, string path){
            XmlNode node = doc.SelectSingleNode(path);
            if(node != null) return node.InnerText;
            return string.Empty;
        }
        
        /// <summary>
        /// Reads forward until the current node has that local name, whether start or end tag, and
        /// returns whether it got there before the stream ended. A reader already on such a node
        /// does not move.
        /// </summary>
        public static bool ReadToElement(this XmlReader reader, string element){
            while(reader.LocalName != element) {
                if(!reader.Read()) break;
            }
            return reader.LocalName == element;
        }
        #endregion
        #region Encoding
        
        /// <summary>
        /// Pretty-prints an XML fragment. Wrapping value in a temporary root lets several top-level
        /// elements or loose text parse, and only the root's content is written back, indented.
        /// Null or empty input gives an empty string, and text that is not well-formed comes back
        /// unchanged through the XmlException catch.
        /// </summary>
        public static String XmlFormat(String value)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;
            XmlDocument xml = new XmlDocument();
            try
            {
                using (XmlStringWriter writer = new XmlStringWriter())
                {
                    writer.Formatting = Formatting.Indented;
                    xml.LoadXml("<root>" + value + "</root>");
                    xml.GetElementsByTagName("root")[0].WriteContentTo(writer);
                    writer.Flush();
                    return writer.ToString();
                }
            }
            catch (XmlException)
            {
                return value;
            }
        }
        
        /// <summary>
        /// One StringWriter and XmlTextWriter pair is shared by every XmlEncode call; they keep
        /// state between calls, so any use must hold Lock.
        /// </summary>
        internal class XmlEncoder 
        {
            //this is static for performance of encoding a string repeatedly.
            internal static StringWriter StringWriter = new StringWriter();
            internal static XmlTextWriter XmlTextWriter = new XmlTextWriter(StringWriter);
            internal static object Lock = new object();
        }
        
        /// <summary>
        /// Escapes text for element content by writing it as a text node on the shared writer; for
        /// example, a&lt;b &amp; c becomes a&amp;lt;b &amp;amp; c.
        /// </summary>
        public static string XmlEncode(this string value)
        {

            lock (XmlEncoder.Lock)
            {
                try
                {
                    XmlEncoder.XmlTextWriter.WriteString(value);
                    return XmlEncoder.StringWriter.ToString();
                }
                finally
                {
                    // Emptying the buffer keeps one call's output out of the next. A writer left
                    // in the Error state by a failed write is replaced, so later calls can still
                    // write.
                    XmlEncoder.StringWriter.GetStringBuilder().Length = 0;
                    if (XmlEncoder.XmlTextWriter.WriteState == WriteState.Error) XmlEncoder.XmlTextWriter = new XmlTextWriter(XmlEncoder.StringWriter);
                }
            }
        }
        
        /// <summary>
        /// Turns escaped text back into plain text: the value is written raw inside a root element,
        /// parsed, and the root's text is read back, so a&amp;lt;b gives a&lt;b. Text that does not
        /// parse as element content makes the reader throw XmlException.
        /// </summary>
        public static string XmlDecode(string value)
        {
            using (XmlStringWriter writer = new XmlStringWriter())
            {
                
                writer.WriteStartElement("root");
                writer.WriteRaw(value);
                writer.WriteEndElement();
                using (XmlStringReader reader = new XmlStringReader(writer.ToString()))
                {
                    reader.MoveToContent();
                    return reader.ReadString();
                }
            }
        }
        #endregion
        #region Helpers
        
        /// <summary>
        /// Returns the text of the first node with that name found by reading forward after the
        /// root's start tag. An empty xml or no match gives an empty string, while malformed XML
        /// throws from the reader. Example: r holding v with 5, searched for "v", gives 5.
        /// </summary>
        public static string GetXmlValue(string xml, string element)
        {
            ArgHelper.AssertNotNull(xml, "xml");;
            ArgHelper.AssertNotNull(element, "element");
            if (string.IsNullOrEmpty(xml)) return string.Empty;
            
            using (XmlStringReader reader = new XmlStringReader(xml))
            {
                reader.MoveToContent();
                while (reader.Read()) if (reader.LocalName == element) return reader.ReadString();
            }
            return string.Empty;
        }
        
        /// <summary>
        /// Uses the same search, but returns the markup inside the match through ReadInnerXml
        /// rather than its text; empty xml is not short-circuited here.
        /// </summary>
        public static string GetInnerXml(string xml, string element)
        {
            ArgHelper.AssertNotNull(xml, "xml");
            ArgHelper.AssertNotNull(element, "element");
            using (XmlStringReader reader = new XmlStringReader(xml))
            {
                reader.MoveToContent();
                while (reader.Read()) if (reader.LocalName == element) return reader.ReadInnerXml();
            }
            return string.Empty;
        }
        
        public static List<string> GetXmlCollection(this string xmlData, string collectionElement, string itemElement)
        {
            return GetXmlCollection(xmlData, collectionElement, itemElement, reader => reader.ReadString());
        }
        
        /// <summary>
        /// Finds the first collectionElement, which may be the root, then calls func on each
        /// itemElement node inside it and collects the results until a node with the collection's
        /// name ends the scan. func should leave the reader on or inside the item, as ReadString
        /// does. Malformed XML is swallowed and yields whatever was collected before the error.
        /// Example: root holding list with i elements a and b, searched with list and i, gives [a,
        /// b].
        /// </summary>
        public static List<T> GetXmlCollection<T>(string xmlData, string collectionElement, string itemElement, Func<XmlReader, T> func)
        {
            ArgHelper.AssertNotNull(xmlData, "xmlData");
            ArgHelper.AssertNotNull(collectionElement, "collectionElement");
            ArgHelper.AssertNotNull(itemElement, "itemElement");
            List<T> items = new List<T>();
            try
            {
                using (XmlStringReader reader = new XmlStringReader(xmlData))
                {
                    reader.MoveToContent();
                    while (reader.LocalName != collectionElement && reader.Read()) {}
                    if (reader.LocalName == collectionElement && !reader.IsEmptyElement){
                        while (reader.Read())
                        {
                            if (reader.LocalName == collectionElement) break;
                            // Skips whitespace and other nodes up to the next item or the
                            // collection's closing node.
                            while (reader.LocalName != itemElement && reader.LocalName != collectionElement && reader.Read()) {}
                            if (reader.LocalName == collectionElement) break;
                            if (reader.LocalName == itemElement) items.Add(func(reader));
                        }
                    }
                }
            }
            catch (XmlException)
            {
            }
            return items;
        }
        #endregion
        #region Wrappers
        
        /// <summary>
        /// Fills an existing IXmlSerializable from an XML string and returns it for chaining. For a
        /// struct T the caller's variable is a copy, so use the returned value.
        /// </summary>
        public static T FromXmlString<T>(this T resource, string xml) where T: IXmlSerializable
        {
            using (XmlStringReader reader = new XmlStringReader(xml))
            {
                resource.ReadXml(reader);
            }
            return resource;
        }
        
        /// <summary>
        /// Clone returns a new instance of the wrapped object's runtime type from its parameterless
        /// constructor, not a copy of its state.
        /// </summary>
        private class GenericCloneable : ICloneable
        {
            private readonly object _instance;	
            public GenericCloneable(object instance)
            {
                _instance = instance;
            }
            
            public object Clone()
            {
                return Activator.CreateInstance(_instance.GetType());
            }
        }
        #endregion
        #region Nested type: Utf8StringWriter
        
        /// <summary>
        /// Reports UTF-8 instead of StringWriter's UTF-16, so an XML declaration written through it
        /// names utf-8; the text itself is still a .NET string.
        /// </summary>
        public class Utf8StringWriter : StringWriter
        {
            public override Encoding Encoding
            {
                get
                {
                    return Encoding.UTF8;
                }
            }
        }
        #endregion
        /// <summary>
        /// An XmlTextReader over a string that owns its StringReader; XmlResolver is set to null,
        /// so external resources referenced by the XML are not resolved.
        /// </summary>
        public class XmlStringReader : XmlTextReader
        {
            public XmlStringReader(string text) : this(new StringReader(text))
            {
            }
            
            protected XmlStringReader(StringReader reader) : base(reader)
            {
                Reader = reader;
                XmlResolver = null;
            }

            protected StringReader Reader { get; private set; }
            
            protected override void Dispose(bool disposing)
            {
                if (disposing){
                    if (Reader != null) Reader.Dispose();
                    Reader = null;
                    Close();
                }
                base.Dispose(disposing);
            }
        }
        #region Nested type: XmlStringWriter
        
        /// <summary>
        /// An XmlTextWriter over a Utf8StringWriter whose ToString returns the written XML. Call
        /// ToString before disposal, since Dispose nulls Writer and ToString would then throw
        /// NullReferenceException.
        /// </summary>
        public class XmlStringWriter : XmlTextWriter
        {
            public XmlStringWriter() : this(new Utf8StringWriter())
            {
            }
            
            protected XmlStringWriter(StringWriter writer) : base(writer)
            {
                Writer = writer;
            }
            
            public override string ToString()
            {
                return Writer.ToString();
            }

            protected StringWriter Writer { get; private set; }
            
            protected override void Dispose(bool disposing)
            {
                if (disposing){
                    if (Writer != null) Writer.Dispose();
                    Writer = null;
                    Close();
                }
                base.Dispose(disposing);
            }
        }
        #endregion
    }
}
