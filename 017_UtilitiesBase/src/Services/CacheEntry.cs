using System.Collections.Generic;

namespace UtilitiesBase
{
	/// <summary>
	/// The cached properties of one device, named by its UDN. Setting a property to null removes
	/// it.
	/// </summary>
	public class CacheEntry
	{
		private readonly Dictionary<string, object> _properties = new Dictionary<string, object>();

		public CacheEntry(string udn)
		{
			CachedName = udn;
		}

		public string CachedName { get; private set; }

		public void SetPropertyValue(string key, object value)
		{
			lock (_properties)
			{
				if (value == null)
					_properties.Remove(key);
				else
					_properties[key] = value;
			}
		}

		public object GetPropertyValue(string key)
		{
			object value;
			lock (_properties)
				return _properties.TryGetValue(key, out value) ? value : null;
		}

		public string GetPropertyString(string key)
		{
			var value = GetPropertyValue(key);
			return value == null ? null : value.ToString();
		}

		public bool HasProperty(string key)
		{
			lock (_properties)
				return _properties.ContainsKey(key);
		}
	}
}
