/*
 * Reads and writes a configurations XML document holding one Dranetia configuration section.
 * Matching configuration elements go to DranetiaConfigSection, and on write its output is wrapped
 * in a configurations element. The string and reader-only overloads just find the root element and
 * pass it to the three-argument overload, which reads until the root's name appears again.
 */
using System.Xml;
using Renvetec.Core;
using static Renvetec.Core.Xml;
using Renvetec.UPnP;

namespace SeldaVio.Renvetec
{
	/// <summary>	
	/// Represents the root element that DranetiaConfigSection is found in.
	/// </summary>
	public class DranetiaConfig
	{
		private readonly DranetiaConfigSection _dranetiaConfigSection;

		public DranetiaConfig()
		{
			_dranetiaConfigSection = new DranetiaConfigSection();
		}

		public void ReadXml(string xml)
		{
			if (string.IsNullOrEmpty(xml)) return;

			using (var reader = new XmlStringReader(xml))
				ReadXml(reader);
		}

		public void ReadXml(XmlTextReader reader)
		{
			// Before the first Read the reader is on no node and LocalName is empty, so this
			// advances to the first named node and uses it as the root.
			while (string.IsNullOrEmpty(reader.LocalName))
				if (!reader.Read())
					break;

			ReadXml(reader, reader.LocalName);
		}

		public void ReadXml(XmlTextReader reader, string rootElement)
		{
			ArgHelper.AssertNotNull(reader, "reader");
			ArgHelper.AssertEquals(reader.LocalName, rootElement, "reader.LocalName");

			while (reader.Read())
			{
				if (reader.LocalName == rootElement) return;

				switch (reader.LocalName)
				{
					case "configuration":
						var section = reader.GetAttribute("section");
						// The configuration end tag also reaches this case, so the Element check
						// keeps it from starting a second read. A missing or empty section
						// attribute is accepted as Dranetia.
						if (reader.NodeType == XmlNodeType.Element &&
							(string.IsNullOrEmpty(section) || section == "Dranetia"))
							_dranetiaConfigSection.ReadXml(reader, reader.LocalName);
						break;
				}
			}
		}

		public string GetXml()
		{
			return GetXml(Formatting.None);
		}

		public string GetXml(Formatting format)
		{
			using (var writer = new XmlStringWriter())
			{
				writer.Formatting = format;
				GetXml(writer);
				return writer.ToString();
			}
		}

		public void GetXml(XmlTextWriter writer)
		{
			writer.WriteStartElement("configurations");

			_dranetiaConfigSection.GetXml(writer);

			writer.WriteEndElement();
		}

		public DranetiaConfigSection DranetiaConfigSection
		{
			get { return _dranetiaConfigSection; }
		}
	}
}
