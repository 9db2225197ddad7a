using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;

namespace Renvetec.Core
{
	/// <summary>
	/// Walks the child elements of the element the reader is on, calling the handler named after
	/// each one ("@default" for the rest; elements without a handler are skipped).
	/// </summary>
	public static class XmlHelper
	{
		public static void ParseXml(this XmlReader reader, IDictionary<string, Action> handlers, string endElement = null)
		{
			if (reader.ReadState == ReadState.Initial) reader.MoveToContent();
			if (reader.NodeType != XmlNodeType.Element || reader.IsEmptyElement) return;

			var depth = reader.Depth;
			var lineInfo = reader as IXmlLineInfo;
			reader.Read();
			while (!reader.EOF)
			{
				if (reader.NodeType == XmlNodeType.EndElement && (reader.Depth <= depth || reader.LocalName == endElement))
					return;
				if (reader.NodeType != XmlNodeType.Element || reader.Depth != depth + 1)
				{
					reader.Read();
					continue;
				}

				Action handler;
				var name = reader.LocalName;
				if (!handlers.TryGetValue(name, out handler) && !handlers.TryGetValue("@default", out handler))
				{
					reader.Skip();
					continue;
				}

				var line = lineInfo != null ? lineInfo.LineNumber : 0;
				var position = lineInfo != null ? lineInfo.LinePosition : 0;
				handler();
				var unmoved = reader.NodeType == XmlNodeType.Element && reader.Depth == depth + 1 && reader.LocalName == name
					&& (lineInfo == null || !lineInfo.HasLineInfo() || (lineInfo.LineNumber == line && lineInfo.LinePosition == position));
				if (unmoved)
					reader.Skip();
				else if (reader.NodeType == XmlNodeType.EndElement && reader.Depth == depth + 1)
					reader.Read();
			}
		}

		/// <summary>
		/// Reads each itemElement child of the current element into a new item from the factory
		/// (the item reads itself as IXmlSerializable) and adds it to the collection.
		/// </summary>
		public static void ParseXmlCollection<T>(this XmlReader reader, ICollection<T> collection, string itemElement, Func<T> factory)
		{
			reader.ParseXml(new Dictionary<string, Action>
			{
				{
					itemElement, () =>
					{
						var item = factory();
						((IXmlSerializable)item).ReadXml(reader);
						collection.Add(item);
					}
				}
			});
		}
	}
}
