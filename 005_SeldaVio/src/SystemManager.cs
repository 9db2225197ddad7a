using System.Collections;
using Renvetec.UPnP;
using SeldaVio.Renvetec;
using static Renvetec.Core.Xml;

namespace SeldaVio
{
	/// <summary>
	/// Calls on the System Manager found by DeviceRegistration, all on its
	/// urn:schemas-dranetia-com:service:DeviceRegistry:1:
	/// GetPage (in devQuery, pageReq; out page, seqNum), GetKeys (in keyQuery, pageReq; out page),
	/// SetDeviceAttributeValue (in deviceUdn, attrName, attrValue, create),
	/// DeleteDeviceAttribute (in deviceUdn, attrName), DeleteDevice (in deviceUdn).
	/// A page holds items and a pageResp{next,total,queryId[,url]}; a url names the whole list
	/// (with its own final pageResp) to fetch over HTTP instead.
	/// Without an SM (or its DeviceRegistry service) they throw a SoapException.
	/// </summary>
	public static class SystemManager
	{
		public const string DeviceRegistryService = "urn:schemas-dranetia-com:service:DeviceRegistry:1";

		/// <summary>
		/// The root device of the System Manager, null until one is found.
		/// </summary>
		public static IDevice Device
		{
			get { return DeviceRegistration.SystemManager; }
		}

		public static DeviceResults SmGetDevices(DeviceQuery query)
		{
			var action = CreateAction("GetPage");
			action.AddArgument("devQuery", query.ToXml());
			var results = new DeviceResults(action);
			results.GetAllPages();
			return results;
		}

		/// <summary>
		/// The keys the SM holds; allKeys asks for pending keys as well as accepted ones.
		/// </summary>
		public static DeviceKeyResults SmGetKeys(GetKeysFlags flags, bool allKeys)
		{
			return GetKeys(flags, allKeys, null);
		}

		/// <summary>
		/// The key of one device; a device the SM has no key for gives a key that is not accepted.
		/// </summary>
		public static DeviceKey SmGetKey(GetKeysFlags flags, string udn)
		{
			foreach (DeviceKey key in GetKeys(flags, true, udn))
				if (key.Udn == udn)
					return key;

			return new DeviceKey(udn);
		}

		public static void SetDeviceAttributeValue(string udn, string name, string value, bool create)
		{
			Invoke("SetDeviceAttributeValue", "deviceUdn", udn, "attrName", name, "attrValue", value ?? string.Empty,
			       "create", create ? "1" : "0");
		}

		public static bool DeleteDeviceAttribute(string udn, string name)
		{
			Invoke("DeleteDeviceAttribute", "deviceUdn", udn, "attrName", name);
			return true;
		}

		/// <summary>
		/// Deletes the device's own entry.
		/// </summary>
		public static bool DeleteDevice(IDevice device)
		{
			Invoke("DeleteDevice", "deviceUdn", device.UDN);
			return true;
		}

		/// <summary>
		/// Deletes the entries of the device and all its embedded devices, the embedded ones first.
		/// </summary>
		public static void DeleteDevices(IDevice device)
		{
			var udns = new ArrayList();
			Common.GetDeviceUdns(udns, device);
			for (int i = udns.Count - 1; i >= 0; i--)
				Invoke("DeleteDevice", "deviceUdn", (string) udns[i]);
		}

		private static DeviceKeyResults GetKeys(GetKeysFlags flags, bool allKeys, string udn)
		{
			var action = CreateAction("GetKeys");
			action.AddArgument("keyQuery", "<keyQuery><flags>" + (int) flags + "</flags><allKeys>" + (allKeys ? 1 : 0) +
			                               "</allKeys>" + (udn == null ? string.Empty : "<udn>" + udn.XmlEncode() + "</udn>") +
			                               "</keyQuery>");
			var results = new DeviceKeyResults(action);
			results.GetAllPages();
			return results;
		}

		private static void Invoke(string actionName, params string[] arguments)
		{
			var action = CreateAction(actionName);
			for (int i = 0; i + 1 < arguments.Length; i += 2)
				action.AddArgument(arguments[i], arguments[i + 1]);
			action.InvokeAndClear();
		}

		private static IAction CreateAction(string actionName)
		{
			var sm = Device;
			var registry = sm == null ? null : Common.GetService(sm, DeviceRegistryService);
			if (registry == null)
				throw new SoapException("A System Manager with a DeviceRegistry service has not been found.");
			return registry.AddAction(actionName);
		}
	}
}
