using System;
using System.Reactive;
using Renvetec.UPnP;
using SeldaVio.Renvetec;

namespace SeldaVio
{
	/// <summary>
	/// The SM attributes of the devices (friendly names, numbers, groups, locations, NVR
	/// associations, state, key acceptance), cached by attribute name and UDN.
	/// </summary>
	public interface ISmAttributes
	{
		/// <summary>
		/// Raised when a fetch started by StartGetSmAttributes has finished.
		/// </summary>
		event EventHandler SmAttributesObtained;

		/// <summary>
		/// SmAttributesObtained as an observable.
		/// </summary>
		IObservable<Unit> AttributesObtained { get; }

		/// <summary>
		/// Makes an attribute one that is fetched, for devices of the given types (all devices when
		/// none are given).
		/// </summary>
		void RegisterAttribute(string name, params string[] deviceTypes);

		/// <summary>
		/// The accessor of a registered attribute, null when it is not registered.
		/// </summary>
		SmAttributeAccessor GetAttribute(string name);

		/// <summary>
		/// Fetches one attribute for all its devices now; false when the SM could not be asked.
		/// </summary>
		bool GetSmAttribute(string name);

		/// <summary>
		/// Fetches one attribute for the device and its embedded devices now.
		/// </summary>
		bool GetSmAttribute(RenvetecDevice device, string name);

		/// <summary>
		/// Starts fetching every registered attribute in the background.
		/// </summary>
		void StartGetSmAttributes();

		/// <summary>
		/// Null when no value is known.
		/// </summary>
		string GetAttributeString(string name, string udn);

		/// <summary>
		/// The default when no (or an empty) value is known.
		/// </summary>
		string GetAttributeStringOrDefault(string name, string udn, string defaultValue);

		/// <summary>
		/// Sets the cached value only (the SM is written through SystemManager); null removes it.
		/// </summary>
		void SetAttributeValue(string name, string udn, object value);

		/// <summary>
		/// The SM "friendlyName", else "SYS_UpnpFriendlyName", else the device's own name.
		/// </summary>
		string GetFriendlyName(IDevice device);
	}
}
