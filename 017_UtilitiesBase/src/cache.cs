/*
 * Keeps property values per device, keyed by UDN, with each device's values held in one
 * CacheEntry. At most MaxCacheCount devices are kept. Entries stay in insertion order, and the
 * oldest is evicted first when a new device arrives. Every lookup scans the list from the start.
 */
using System.Collections;

namespace UtilitiesBase
{
	public class Cache
	{
		public const int DefaultCacheSize = 1;

		private readonly ArrayList _cachedDevices;
		private int _maxCache;

		public Cache()
		{
			_maxCache = DefaultCacheSize;
			_cachedDevices = new ArrayList();
		}

		public void ClearCache()
		{
			_cachedDevices.Clear();
		}

		public void AddToCache(string udn, string key, object value)
		{
			CacheEntry entry = GetCacheEntry(udn);
			if (entry == null)
			{
				// With a limit of 2 and two devices cached, adding a third removes the oldest, at
				// index 0, first. A limit of zero or less clears everything, so only the newly
				// added device remains.
				if (_maxCache > 0)
				{
					if (_cachedDevices.Count >= _maxCache)
						_cachedDevices.RemoveAt(0);
				}
				else
					_cachedDevices.Clear();

				entry = new CacheEntry(udn);
				_cachedDevices.Add(entry);
			}

			// A device that is already cached keeps its place in the order, so writing to it does
			// not protect it from eviction.
			entry.SetPropertyValue(key, value);
		}

		public void RemoveFromCache(string udn)
		{
			CacheEntry entry = GetCacheEntry(udn);
			if (entry != null)
				_cachedDevices.Remove(entry);
		}

		public void RemoveFromCache(string udn, string key)
		{
			CacheEntry entry = GetCacheEntry(udn);
			if (entry != null)
				entry.SetPropertyValue(key, null);
		}

		public CacheEntry GetCacheEntry(string udn)
		{
			foreach (CacheEntry entry in _cachedDevices)
			{
				if (entry.CachedName == udn)
					return entry;
			}

			return null;
		}

		public bool IsCached(string udn, string key)
		{
			CacheEntry entry = GetCacheEntry(udn);
			return (entry != null && entry.HasProperty(key));
		}

		public object GetCachedValue(string udn, string key)
		{
			CacheEntry entry = GetCacheEntry(udn);
			if (entry != null)
				return entry.GetPropertyValue(key);
			else
				return null;
		}

		public string GetCachedString(string udn, string key)
		{
			CacheEntry entry = GetCacheEntry(udn);
			if (entry != null)
				return entry.GetPropertyString(key);
			else
				return null;
		}

		public CacheEntry[] CachedDevices
		{
			get { return (CacheEntry[])_cachedDevices.ToArray(typeof(CacheEntry)); }
		}

		public int CacheCount
		{
			get { return _cachedDevices.Count; }
		}

		public int MaxCacheCount
		{
			get
			{
				return _maxCache;
			}
			set
			{
				// Lowering the limit evicts the oldest entries until the count fits, and a value
				// of zero or less empties the cache.
				while (_cachedDevices.Count > 0 && _cachedDevices.Count > value)
					_cachedDevices.RemoveAt(0);

				_maxCache = value;
			}
		}
	}
}
