/*
 * Holds one notification property whose name and value are taken straight from an XML element.
 * ReadXml keeps the element's local name and its inner XML as text, and WriteXml writes them back
 * as an element of that name with the value inserted unescaped.
 */
using System.Xml;
using System.Xml.Schema;

namespace SeldaVio.Renvetec
{
	public class GenericNotificationProperty : NotificationProperty
	{
		//--------------------------------------------------------------------------------
		//	Constructor
		//--------------------------------------------------------------------------------
		public GenericNotificationProperty()
		{
		}

		//--------------------------------------------------------------------------------
		//	PropertyName
		//--------------------------------------------------------------------------------
		public override string PropertyName
		{
			// Unlike DmNotificationProperty, the name here is whatever element ReadXml last read.
			get { return _propertyName; }
			protected set { _propertyName = value; }
		}

		//--------------------------------------------------------------------------------
		//	PropertyValue
		//--------------------------------------------------------------------------------
		public override string PropertyValue
		{
			get { return _propertyValue; }
			protected set { _propertyValue = value; }
		}
		
		//--------------------------------------------------------------------------------
		//	Clone
		//--------------------------------------------------------------------------------
		public override object Clone()
		{
			// A shallow copy is enough because the only fields are strings, which are immutable.
			object result = MemberwiseClone();
			return result;
		}

		//--------------------------------------------------------------------------------
		//	GetSchema
		//--------------------------------------------------------------------------------
		public override XmlSchema GetSchema()
		{
			// Returning null follows the IXmlSerializable convention of having no schema.
			return null;
		}

		//--------------------------------------------------------------------------------
		//	ReadXml
		//--------------------------------------------------------------------------------
		public override void ReadXml(XmlReader reader)
		{
			// The name must be taken before ReadInnerXml, which moves the reader past the element.
			PropertyName  = reader.LocalName;
			// For <Volume>42</Volume> this gives PropertyName "Volume" and PropertyValue "42";
			// child elements are kept as markup text.
			PropertyValue = reader.ReadInnerXml();
		}

		//--------------------------------------------------------------------------------
		//	WriteXml
		//--------------------------------------------------------------------------------
		public override void WriteXml(XmlWriter writer)
		{
			writer.WriteStartElement( PropertyName );
			// WriteRaw writes the value unescaped, so inner XML read by ReadXml comes back as
			// elements.
			writer.WriteRaw( PropertyValue );
			writer.WriteEndElement();
		}

		//--------------------------------------------------------------------------------
		//	Fields
		//--------------------------------------------------------------------------------
		private string				_propertyName			= string.Empty;
		private string				_propertyValue			= string.Empty;
	}
}
