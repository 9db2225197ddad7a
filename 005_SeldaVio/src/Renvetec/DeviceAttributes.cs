using System.Collections;

namespace SeldaVio.Renvetec
{
	/// <summary>
	/// The SM attributes of one registry item, by name.
	/// </summary>
	public class DeviceAttributes : Hashtable
	{
		public bool HasAttribute(string name)
		{
			return ContainsKey(name);
		}

		/// <summary>
		/// Null when the item has no such attribute.
		/// </summary>
		public string GetAttribute(string name)
		{
			return (string) base[name];
		}

		public string this[string name]
		{
			get { return GetAttribute(name); }
		}
	}
}
