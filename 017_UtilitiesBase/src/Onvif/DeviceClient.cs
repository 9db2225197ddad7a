using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Security;
using System.Text;
using System.Xml;
using Renvetec.Core;
using Renvetec.Net;

namespace Renvetec.Onvif.DeviceManagement
{
	/// <summary>
	/// Calls the ONVIF device management service as plain SOAP 1.2 over HTTP, each request signed
	/// with a WS-Security UsernameToken (password digest). An HTTP error answer (a SOAP fault)
	/// throws WebException, whose status is ProtocolError.
	/// </summary>
	public class DeviceClient
	{
		public const string DeviceNamespace = "http://www.onvif.org/ver10/device/wsdl";
		public const string SchemaNamespace = "http://www.onvif.org/ver10/schema";
		private const string SecurityNamespace = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";
		private const string UtilityNamespace = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd";
		private const string TokenProfile = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-username-token-profile-1.0";

		private readonly string _username;
		private readonly string _password;

		public DeviceClient(Uri serviceUri, string username, string password)
		{
			ArgHelper.AssertNotNull(serviceUri, "serviceUri");
			ServiceUri = serviceUri;
			_username = username ?? string.Empty;
			_password = password ?? string.Empty;
		}

		public Uri ServiceUri { get; private set; }

		/// <summary>
		/// The tokens of the device's network interfaces, in the order the device lists them.
		/// </summary>
		public string[] GetNetworkInterfaces()
		{
			var response = Invoke("GetNetworkInterfaces", string.Empty);
			var namespaces = Namespaces(response);
			var nodes = response.SelectNodes("//tds:GetNetworkInterfacesResponse/tds:NetworkInterfaces", namespaces);
			var tokens = new string[nodes.Count];
			for (var i = 0; i < nodes.Count; i++)
				tokens[i] = ((XmlElement) nodes[i]).GetAttribute("token");
			return tokens;
		}

		/// <summary>
		/// Sets the IPv4 settings of one interface: a fixed address and prefix length, or DHCP
		/// when address is null. Returns whether the device must reboot to apply them.
		/// </summary>
		public bool SetNetworkInterfaces(string interfaceToken, IPAddress address, int prefixLength)
		{
			var ipv4 = address == null
				? "<tt:DHCP>true</tt:DHCP>"
				: "<tt:Manual><tt:Address>" + address + "</tt:Address><tt:PrefixLength>" + prefixLength.ToString(CultureInfo.InvariantCulture) +
				  "</tt:PrefixLength></tt:Manual><tt:DHCP>false</tt:DHCP>";
			var body = "<tds:InterfaceToken>" + SecurityElement.Escape(interfaceToken) + "</tds:InterfaceToken>" +
			           "<tds:NetworkInterface><tt:Enabled>true</tt:Enabled><tt:IPv4><tt:Enabled>true</tt:Enabled>" + ipv4 +
			           "</tt:IPv4></tds:NetworkInterface>";

			var response = Invoke("SetNetworkInterfaces", body);
			var rebootNeeded = response.SelectSingleNode("//tds:SetNetworkInterfacesResponse/tds:RebootNeeded", Namespaces(response));
			return rebootNeeded != null && XmlConvert.ToBoolean(rebootNeeded.InnerText.Trim());
		}

		public void SetNetworkDefaultGateway(IPAddress gateway)
		{
			Invoke("SetNetworkDefaultGateway", "<tds:IPv4Address>" + gateway + "</tds:IPv4Address>");
		}

		public void SystemReboot()
		{
			Invoke("SystemReboot", string.Empty);
		}

		/// <summary>
		/// Sends one request, whose body element is tds:action holding content, and gives the
		/// answer's envelope.
		/// </summary>
		private XmlDocument Invoke(string action, string content)
		{
			var envelope =
				"<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
				"<s:Envelope xmlns:s=\"http://www.w3.org/2003/05/soap-envelope\" xmlns:tds=\"" + DeviceNamespace + "\" xmlns:tt=\"" + SchemaNamespace + "\">" +
				"<s:Header>" + SecurityHeader() + "</s:Header>" +
				"<s:Body><tds:" + action + ">" + content + "</tds:" + action + "></s:Body></s:Envelope>";

			var request = Http.PostRequest(ServiceUri, envelope, null, null, r =>
				r.ContentType = "application/soap+xml; charset=utf-8; action=\"" + DeviceNamespace + "/" + action + "\"");
			using (var response = (HttpWebResponse) request.GetResponse())
			using (var stream = response.GetResponseStream())
			{
				var document = new XmlDocument { XmlResolver = null };
				document.Load(stream);
				return document;
			}
		}

		/// <summary>
		/// The digest is Base64(SHA-1(nonce + created + password)). The device checks created
		/// against its own clock, so a device whose time is far off refuses the request.
		/// </summary>
		private string SecurityHeader()
		{
			var nonce = new byte[16];
			using (var random = RandomNumberGenerator.Create())
				random.GetBytes(nonce);
			var created = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);

			byte[] digest;
			using (var sha1 = SHA1.Create())
			{
				var createdAndPassword = Encoding.UTF8.GetBytes(created + _password);
				var input = new byte[nonce.Length + createdAndPassword.Length];
				Buffer.BlockCopy(nonce, 0, input, 0, nonce.Length);
				Buffer.BlockCopy(createdAndPassword, 0, input, nonce.Length, createdAndPassword.Length);
				digest = sha1.ComputeHash(input);
			}

			return "<wsse:Security s:mustUnderstand=\"1\" xmlns:wsse=\"" + SecurityNamespace + "\" xmlns:wsu=\"" + UtilityNamespace + "\">" +
			       "<wsse:UsernameToken>" +
			       "<wsse:Username>" + SecurityElement.Escape(_username) + "</wsse:Username>" +
			       "<wsse:Password Type=\"" + TokenProfile + "#PasswordDigest\">" + Convert.ToBase64String(digest) + "</wsse:Password>" +
			       "<wsse:Nonce EncodingType=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-soap-message-security-1.0#Base64Binary\">" +
			       Convert.ToBase64String(nonce) + "</wsse:Nonce>" +
			       "<wsu:Created>" + created + "</wsu:Created>" +
			       "</wsse:UsernameToken></wsse:Security>";
		}

		private static XmlNamespaceManager Namespaces(XmlDocument document)
		{
			var namespaces = new XmlNamespaceManager(document.NameTable);
			namespaces.AddNamespace("tds", DeviceNamespace);
			namespaces.AddNamespace("tt", SchemaNamespace);
			return namespaces;
		}
	}
}
