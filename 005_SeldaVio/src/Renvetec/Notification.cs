/*
 * Parses a notification XML message. The attributes of the propertyset element set the event
 * fields, and the first child element of each property element becomes a NotificationProperty
 * keyed by that child's name. A static registry, built once by reflection over this assembly, maps
 * element names to prototype property objects. Parsing clones the matching prototype so each
 * notification owns its own instances, and falls back to a generic property for unknown names.
 */
using Renvetec.Core;
using static Renvetec.Core.Xml;
using Renvetec.Gena;
using System;
using System.Collections;
using System.Reflection;
using System.Xml;
using System.Xml.Serialization;

namespace SeldaVio.Renvetec
{
    public class Notification : IXmlSerializable
    {
        /// <summary>
        /// Shared by all instances and guarded by its SyncRoot; it holds prototypes only, since
        /// ReadProperty stores clones.
        /// </summary>
        private static readonly Hashtable _supportedProperties;
        readonly Hashtable _properties = new Hashtable();
        string _deviceType = string.Empty;
        string _eventUri = string.Empty;
        string _osid = string.Empty;
        string _serviceType = string.Empty;
        #region Initialization
        /// <summary>
        /// Runs once before the type is first used, so the registry is filled before any parse. An
        /// exception thrown here surfaces as a TypeInitializationException.
        /// </summary>
        static Notification()
        {
            _supportedProperties = new Hashtable();
            BuildSupportedProperties();
        }
        public void FromXml(string text)
        {
            using (XmlStringReader reader = new XmlStringReader(text))
            {
                ReadXml(reader);
            }
        }
        #endregion
        #region IXmlSerializable Members
        public System.Xml.Schema.XmlSchema GetSchema()
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }
        public void ReadXml(System.Xml.XmlReader reader)
        {
            do
            {
                switch (reader.LocalName)
                {
                    case "propertyset":
                        // An empty or closing propertyset ends the read, so the attributes of an
                        // empty propertyset are never read.
                        if (reader.NodeType != XmlNodeType.EndElement && !reader.IsEmptyElement)
                            ReadPropertySet(reader);
                        else
                            return;
                        break;
                    case "property":
                        if (!reader.IsEmptyElement)
                        {
                            // Steps into the property and skips whitespace, and parses only a
                            // child element. The inner loop then advances to the property end tag
                            // so the outer switch does not scan its contents again.
                            reader.Read();
                            reader.MoveToContent();
                            if (!string.IsNullOrEmpty(reader.LocalName) && reader.LocalName != "property")
                            {
                                ReadProperty(reader);
                                do
                                {
                                    if (reader.LocalName == "property" && reader.NodeType == XmlNodeType.EndElement)
                                        break;
                                } while (reader.Read());
                            }
                        }
                        break;

                }
            } while (reader.Read());
        }
        public void WriteXml(System.Xml.XmlWriter writer)
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }
        protected virtual void ReadPropertySet(XmlReader reader)
        {
            Osid = reader.GetAttribute("osid");
            // A missing or non-numeric attribute falls back to 0, and each flag is true only for
            // the exact text 1.
            Status = Utilities.TryParse(reader.GetAttribute("status"), 0);
            IsCombined = reader.GetAttribute("isCombined") == "1";
            RequireAck = reader.GetAttribute("requireAck") == "1";
            // GetAttribute returns null for an absent attribute, so these string fields can become
            // null despite their empty-string defaults.
            EventUri = reader.GetAttribute("eventURI");
            ServiceType = reader.GetAttribute("serviceType");
            DeviceType = reader.GetAttribute("deviceType");
            EventId = Utilities.TryParse(reader.GetAttribute("eventId"), 0);
            // DateTime.Now is passed as the fallback when the time attribute is missing or
            // unreadable.
            EventTime = Utilities.TryParseUtcDateTime(reader.GetAttribute("utcEventTime"), DateTime.Now);
        }
        protected virtual void ReadProperty(XmlReader reader)
        {
            NotificationProperty prop;
            string name = reader.LocalName;
            lock (_supportedProperties.SyncRoot)
                prop = (NotificationProperty)_supportedProperties[name];
            if (prop != null)
            {
                // Cloning leaves the shared prototype unchanged. A later property with the same
                // name replaces the earlier entry.
                prop = (NotificationProperty)prop.Clone();
                prop.ReadXml(reader);
                _properties[name] = prop;
            }
            else
            {
                // Unknown names are still stored, as generic properties, and only this branch
                // calls Skip afterwards.
                prop = new GenericNotificationProperty();
                prop.ReadXml(reader);
                _properties[name] = prop;
                reader.Skip();
            }
        }
        #endregion
        #region Properties
        public NotificationProperty GetProperty(string name)
        {
            return _properties[name] as NotificationProperty;
        }
        public NotificationProperty GetProperty(Type t)
        {
            // Matches the exact type only, not subclasses. With several matches, which one is
            // returned follows Hashtable order, which is not defined.
            foreach (NotificationProperty p in this._properties.Values) if (p.GetType() == t) return p;
            return null;
        }
        #endregion
        #region Supported Properties
        protected static void BuildSupportedProperties()
        {
            try
            {
                Assembly ass = Assembly.GetExecutingAssembly();
                foreach (Type t in ass.GetTypes())
                {
                    // Only concrete classes deriving from NotificationProperty are instantiated,
                    // each through its public parameterless constructor.
                    if (!typeof(NotificationProperty).IsAssignableFrom(t) || !t.IsClass || t.IsAbstract)
                        continue;
                    NotificationProperty nProp = (NotificationProperty)t.Assembly.CreateInstance(t.FullName);
                    AddSupportedProperty(nProp);
                }
            }
            catch (Exception) { throw; }
        }
        public static void AddSupportedProperty(NotificationProperty property)
        {
            AddSupportedProperty(property.PropertyName, property);
        }
        /// <summary>
        /// The first registration for a name wins; later calls with the same name are ignored.
        /// </summary>
        public static void AddSupportedProperty(string propertyName, NotificationProperty property)
        {
            lock (_supportedProperties.SyncRoot)
                if (!_supportedProperties.ContainsKey(propertyName))
                    _supportedProperties[propertyName] = property;
        }
        #endregion
        #region Other Properties
        public NotificationProperty[] Properties { get { return (NotificationProperty[])Utilities.ToArray(_properties.Values, typeof(NotificationProperty)); } }
        public string[] PropertyKeys { get { return (string[])Utilities.ToArray(_properties.Keys, typeof(string)); } }
        public int PropertyCount { get { return _properties.Count; } }
        public string Osid { get { return _osid; } set { _osid = value; } }
        public int Status { get; set; }
        public bool IsCombined { get; set; }
        public bool RequireAck { get; set; }
        public string EventUri { get { return _eventUri; } set { _eventUri = value; } }
        public string ServiceType { get { return _serviceType; } set { _serviceType = value; } }
        public string DeviceType { get { return _deviceType; } set { _deviceType = value; } }
        public int EventId { get; set; }
        public DateTime EventTime { get; set; }
        public GenaSubscription Subscription { get; set; }
        #endregion
    }
}
