/*
 * Holds one schedule condition as a name, comparator and value, and converts it to and from a
 * "property" element through RecordingXml.
 */
using System.Xml.Linq;

namespace SeldaVio.Renvetec.Recording
{
    /// <summary>
    /// One condition of a schedule event, for example alarmState = 1.
    /// </summary>
    public class Property
    {
        public string Name { get; set; }
        public string Comparator { get; set; }
        public string Value { get; set; }

        /// <summary>
        /// Equal only when all three strings match ordinally; two nulls count as matching.
        /// </summary>
        public override bool Equals(object obj)
        {
            var other = obj as Property;
            return other != null &&
                   string.Equals(Name, other.Name) &&
                   string.Equals(Comparator, other.Comparator) &&
                   string.Equals(Value, other.Value);
        }

        /// <summary>
        /// Hashes the name alone, with null taken as empty; this agrees with Equals because equal
        /// properties always share a name.
        /// </summary>
        public override int GetHashCode()
        {
            return (Name ?? string.Empty).GetHashCode();
        }

        internal XElement ToXElement()
        {
            // A null member yields no child element, and FromXElement reads a missing child back
            // as null, so nulls round-trip.
            return new XElement("property",
                RecordingXml.Element("name", Name),
                RecordingXml.Element("comparator", Comparator),
                RecordingXml.Element("value", Value));
        }

        internal static Property FromXElement(XElement element)
        {
            return new Property
            {
                Name = RecordingXml.Text(element, "name"),
                Comparator = RecordingXml.Text(element, "comparator"),
                Value = RecordingXml.Text(element, "value")
            };
        }
    }
}
