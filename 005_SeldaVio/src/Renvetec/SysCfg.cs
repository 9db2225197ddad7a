using System;
using Renvetec.UPnP;
using static Renvetec.Core.Xml;

namespace SeldaVio.Renvetec
{
	/// <summary>
	/// The System Manager's system configuration (name/value keys), on its
	/// urn:schemas-dranetia-com:service:DeviceRegistry:1: GetSystemConfig (in sysCfgQuery,
	/// pageReq; out page with item{name,value} and pageResp) and SetSystemConfig (in name, value).
	/// The query: &lt;sysCfgQuery&gt;&lt;name/&gt;&lt;regex/&gt;&lt;caseSensitive/&gt;&lt;/sysCfgQuery&gt;.
	/// </summary>
	public static class SysCfg
	{
		/// <summary>
		/// Reads one key; false (and value unchanged) when the SM does not have it.
		/// </summary>
		public static bool GetValue(IDevice sm, string name, ref string value)
		{
			var found = GetValuesByName(sm, false, true, name)[name];
			if (found == null)
				return false;

			value = found;
			return true;
		}

		public static string GetValueOrDefault(IDevice sm, string name, string defaultValue)
		{
			var value = defaultValue;
			GetValue(sm, name, ref value);
			return value;
		}

		/// <summary>
		/// The keys whose names match the pattern: a regular expression when regex is set, else
		/// the name itself.
		/// </summary>
		public static SysCfgResults GetValuesByName(IDevice sm, bool regex, bool caseSensitive, string pattern)
		{
			var action = GetService(sm).AddAction("GetSystemConfig");
			action.AddArgument("sysCfgQuery", "<sysCfgQuery><name>" + pattern.XmlEncode() + "</name><regex>" + (regex ? 1 : 0) +
			                                  "</regex><caseSensitive>" + (caseSensitive ? 1 : 0) + "</caseSensitive></sysCfgQuery>");
			var results = new SysCfgResults(action);
			results.GetAllPages();
			return results;
		}

		public static void SetValue(IDevice sm, string name, string value)
		{
			var action = GetService(sm).AddAction("SetSystemConfig");
			action.AddArgument("name", name);
			action.AddArgument("value", value ?? string.Empty);
			action.InvokeAndClear();
		}

		private static IService GetService(IDevice sm)
		{
			var service = sm == null ? null : Common.GetService(sm, SystemManager.DeviceRegistryService);
			if (service == null)
				throw new SoapException("A System Manager with a DeviceRegistry service has not been found.");
			return service;
		}
	}
}
