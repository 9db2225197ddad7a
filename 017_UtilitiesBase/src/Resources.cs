using System.IO;
using System.Resources;

namespace UtilitiesBase
{
	/// <summary>
	/// Scripts and configuration templates embedded in this assembly, looked up by a name relative
	/// to the assembly name ("Scripts.ResetBoth.txt" is the resource "UtilitiesBase.Scripts.ResetBoth.txt").
	/// </summary>
	internal static class Resources
	{
		/// <summary>
		/// Throws MissingManifestResourceException naming the resource when it was not built in,
		/// rather than returning null.
		/// </summary>
		public static Stream GetEmbeddedStream(string resourceName)
		{
			var asm = typeof(Resources).Assembly;
			var fullName = asm.GetName().Name + "." + resourceName;
			var stream = asm.GetManifestResourceStream(fullName);
			if (stream == null)
				throw new MissingManifestResourceException(string.Format("The resource '{0}' is not embedded in {1}.", fullName, asm.GetName().Name));
			return stream;
		}

		/// <summary>
		/// Every text here is run or written on a Linux device, so line ends are made LF whatever
		/// the file had.
		/// </summary>
		public static string GetEmbeddedText(string resourceName)
		{
			using (var reader = new StreamReader(GetEmbeddedStream(resourceName)))
			{
				return reader.ReadToEnd().Replace("\r\n", "\n");
			}
		}

		/// <summary>
		/// /etc/sysconfig/network-scripts/ifcfg-eth0 for a fixed address. A format string:
		/// {0} address, {1} mask, {2} network, {3} gateway, {4} broadcast.
		/// </summary>
		public static string GetIfcfgStaticTemplate()
		{
			return GetEmbeddedText("Templates.IfcfgStatic.txt");
		}

		/// <summary>
		/// /etc/sysconfig/network-scripts/ifcfg-eth0 for DHCP; written as is.
		/// </summary>
		public static string GetIfcfgDhcpTemplate()
		{
			return GetEmbeddedText("Templates.IfcfgDhcp.txt");
		}

		/// <summary>
		/// /etc/network/interfaces for a fixed address; the same placeholders as
		/// <see cref="GetIfcfgStaticTemplate"/>.
		/// </summary>
		public static string GetInterfacesStaticTemplate()
		{
			return GetEmbeddedText("Templates.InterfacesStatic.txt");
		}

		/// <summary>
		/// /etc/network/interfaces for DHCP; written as is.
		/// </summary>
		public static string GetInterfacesDhcpTemplate()
		{
			return GetEmbeddedText("Templates.InterfacesDhcp.txt");
		}
	}
}
