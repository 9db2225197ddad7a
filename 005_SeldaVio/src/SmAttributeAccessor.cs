using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Renvetec.Core;
using Renvetec.UPnP;
using SeldaVio.Renvetec;

namespace SeldaVio
{
	/// <summary>
	/// The values of one SM attribute, by UDN, for the devices of the given types (all devices
	/// when none are given), read from the SM registry.
	/// </summary>
	public class SmAttributeAccessor
	{
		private readonly Hashtable _values = new Hashtable();
		private readonly List<string> _deviceTypes = new List<string>();
		private bool _allTypes;

		public SmAttributeAccessor(string attr, string[] deviceTypes)
		{
			Name = attr;
			AddDeviceTypes(deviceTypes);
		}

		public string Name { get; private set; }

		/// <summary>
		/// What the registry query asks of each device.
		/// </summary>
		public virtual GetDevicesFlags Flags
		{
			get { return GetDevicesFlags.Attributes; }
		}

		protected object SyncRoot
		{
			get { return _values.SyncRoot; }
		}

		/// <summary>
		/// Widens the device types; no types (here or before) means all devices.
		/// </summary>
		public void AddDeviceTypes(string[] deviceTypes)
		{
			lock (SyncRoot)
			{
				if (deviceTypes == null || deviceTypes.Length == 0)
				{
					_allTypes = true;
					_deviceTypes.Clear();
				}
				else if (!_allTypes)
					_deviceTypes.AddRange(deviceTypes.Where(type => !_deviceTypes.Contains(type)));
			}
		}

		/// <summary>
		/// Replaces all values with those the SM holds; false when the SM could not be asked.
		/// </summary>
		public virtual bool GetAttributes()
		{
			try
			{
				string[] types;
				lock (SyncRoot)
					types = _deviceTypes.ToArray();
				var results = SystemManager.SmGetDevices(CreateQuery(DeviceQuery.CreateDeviceTypeSearch(types)));

				lock (SyncRoot)
				{
					ClearValuesInternal();
					ParseResults(results);
				}
			}
			catch (SoapException ex)
			{
				ErrorLog.WriteEntry(ex);
				return false;
			}

			return true;
		}

		/// <summary>
		/// Reads the values of the device and its embedded devices of the accessor's types.
		/// </summary>
		public virtual bool GetAttributes(RenvetecDevice device)
		{
			var udns = new ArrayList();
			if (device.Device != null)
			{
				string[] types;
				lock (SyncRoot)
					types = _deviceTypes.ToArray();
				Common.GetDeviceUdns(udns, device.Device, types);
			}
			else
				udns.Add(device.UDN);

			if (udns.Count == 0)
				return true;

			try
			{
				var results = SystemManager.SmGetDevices(CreateQuery(DeviceQuery.CreateUDNSearch(udns.Cast<string>().ToArray())));

				lock (SyncRoot)
					ParseResults(results);
			}
			catch (SoapException ex)
			{
				ErrorLog.WriteEntry(ex);
				return false;
			}

			return true;
		}

		/// <summary>
		/// Takes the accessor's attribute from each result that has it.
		/// </summary>
		public virtual void ParseResults(DeviceResults results)
		{
			foreach (DeviceResult result in results)
				if (result.DeviceAttributes.HasAttribute(Name))
					SetValueInternal(result.UDN, result.DeviceAttributes[Name]);
		}

		public object GetValue(string udn)
		{
			lock (SyncRoot)
				return udn == null ? null : _values[udn];
		}

		/// <summary>
		/// The UDNs whose value, as text, equals the given one.
		/// </summary>
		public IEnumerable<string> GetUdnsWithValue(string value)
		{
			lock (SyncRoot)
				return _values.Cast<DictionaryEntry>()
				              .Where(entry => entry.Value != null && entry.Value.ToString() == value)
				              .Select(entry => (string) entry.Key)
				              .ToList();
		}

		/// <summary>
		/// Sets the local value only; a null value removes it.
		/// </summary>
		public void SetValue(string udn, object value)
		{
			lock (SyncRoot)
				SetValueInternal(udn, value);
		}

		protected void SetValueInternal(string udn, object value)
		{
			if (string.IsNullOrEmpty(udn))
				return;

			if (value == null)
				_values.Remove(udn);
			else
				_values[udn] = value;
		}

		protected void ClearValuesInternal()
		{
			_values.Clear();
		}

		private DeviceQuery CreateQuery(DeviceQuery query)
		{
			query.Flags = Flags;
			if ((Flags & GetDevicesFlags.Attributes) != 0)
				query.AddDeviceAttribute(Name);
			return query;
		}
	}
}
