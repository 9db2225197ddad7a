using System.Collections.Generic;
using System.Linq;
using Renvetec.UPnP;

namespace SeldaVio.Renvetec
{
	/// <summary>
	/// ISmRegistrationInfo over the cached SM attributes.
	/// </summary>
	public class SmRegistrationInfo : ISmRegistrationInfo
	{
		private readonly ISmAttributes _smAttributes;

		public SmRegistrationInfo()
			: this(SmAttributes.Instance)
		{
		}

		public SmRegistrationInfo(ISmAttributes smAttributes)
		{
			_smAttributes = smAttributes;
		}

		/// <summary>
		/// The device's own rule: SM names first, then the stored or UPnP name, then the UDN.
		/// </summary>
		public string GetFriendlyName(RenvetecDevice device)
		{
			return device.FriendlyName;
		}

		public string GetFriendlyName(IDevice device, string defaultName)
		{
			var name = _smAttributes.GetFriendlyName(device);
			return string.IsNullOrEmpty(name) ? defaultName : name;
		}

		/// <summary>
		/// None when the SM has given no state for the device.
		/// </summary>
		public DeviceState GetDeviceState(RenvetecDevice device)
		{
			var accessor = _smAttributes.GetAttribute(SmDeviceStateAccessor.DefaultAttribute);
			var state = accessor == null ? null : accessor.GetValue(device.UDN);
			return state is DeviceState ? (DeviceState) state : DeviceState.None;
		}

		public bool IsSmRegistered(RenvetecDevice device)
		{
			return device.IsSmRegistered;
		}

		public bool IsSmSynced(RenvetecDevice device)
		{
			return device.IsSmSynced;
		}

		public IEnumerable<string> GetLocations(IDevice device)
		{
			return _smAttributes.GetAttributeStringOrDefault("SYS_PERM_Location", device.UDN, string.Empty)
			                    .Split('/')
			                    .Where(location => location.Length > 0)
			                    .ToList();
		}
	}
}
