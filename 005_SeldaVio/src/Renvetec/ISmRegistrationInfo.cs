using System.Collections.Generic;
using Renvetec.UPnP;

namespace SeldaVio.Renvetec
{
	/// <summary>
	/// What the SM knows of a device, as shown beside it: its name, state, key acceptance, sync
	/// and locations.
	/// </summary>
	public interface ISmRegistrationInfo
	{
		string GetFriendlyName(RenvetecDevice device);

		/// <summary>
		/// The name the SM gives the (possibly embedded) device; defaultName when it has none.
		/// </summary>
		string GetFriendlyName(IDevice device, string defaultName);

		DeviceState GetDeviceState(RenvetecDevice device);

		bool IsSmRegistered(RenvetecDevice device);

		bool IsSmSynced(RenvetecDevice device);

		/// <summary>
		/// The names in the device's "SYS_PERM_Location" path ("/Site/Floor1/" gives Site, Floor1).
		/// </summary>
		IEnumerable<string> GetLocations(IDevice device);
	}
}
