using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace SeldaVio
{
	/// <summary>
	/// A licence read from a signed licence file. Only a file signed with the private half of the
	/// verification key passes, so without the maker's key nothing passes and the program runs
	/// unlicensed. The file is XML with an enveloped XML-DSig signature over the whole document:
	/// <code>
	/// &lt;license&gt;
	///   &lt;product&gt;{GUID of the program's entry assembly}&lt;/product&gt;
	///   &lt;type&gt;Normal | Site | Trial&lt;/type&gt;
	///   &lt;expires&gt;2030-01-01T00:00:00Z&lt;/expires&gt;   (optional; a Trial licence needs it)
	///   &lt;features&gt;&lt;feature&gt;Layer3&lt;/feature&gt;...&lt;/features&gt;
	///   &lt;Signature xmlns="http://www.w3.org/2000/09/xmldsig#"&gt;...&lt;/Signature&gt;
	/// &lt;/license&gt;
	/// </code>
	/// </summary>
	public sealed class License
	{
		/// <summary>
		/// The key licence files are checked against, as RSA key XML. The maker's real public key
		/// is not known here, so this is a placeholder that no one holds the private half of: its
		/// modulus is the SHA-512 hashes of "QuaviZa Utilities licence placeholder key, part 0" to
		/// "..., part 3" (UTF-8) put together, top and lowest bits set. No one knows the factors of
		/// that number, so no one can sign for it. Putting the maker's public key here is the only
		/// change that lets their licences pass.
		/// </summary>
		private const string VerificationKey =
			"<RSAKeyValue><Modulus>" +
			"m0HauXP8n4AER9qY/3Ly54FbWrsH1j+bwycYXfCSoDgody4CLgHf4tK1Pu4ZlpLIBOyKE3KWu2XprUVnTh0OIRE7hm4w" +
			"EosSDMAw9Psov4i0QJ7/no2J5qnojU/vAqc2sZstY6KghuUNlWJ2c0yqiooLf/rqn6SJSrHTnNI/ci8ebBIZe88YEUXX" +
			"3PWnxxgqI6DPFz13Va4LzsKYj5Dv7LF2fTlh42D0ltwap8vTMkxhCyA4rjFEboemoGg1PEpP5gOr+rqVJcPkgrjgwVhb" +
			"E2DheuSkE2QZvmNGFxaTLE/kOm/g+W5Guf+iz7wnyrnQz/X0e4RU6vLHre4EVyO2gw==" +
			"</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

		private readonly HashSet<LicenseFeature> _features;
		private readonly DateTime? _expires;

		private License(DateTime? expires, IEnumerable<LicenseFeature> features)
		{
			_expires = expires;
			_features = new HashSet<LicenseFeature>(features);
		}

		/// <summary>
		/// True from the expiry time (UTC) on; a licence without one never expires.
		/// </summary>
		public bool IsExpired
		{
			get { return _expires.HasValue && DateTime.UtcNow >= _expires.Value; }
		}

		internal bool Grants(LicenseFeature feature)
		{
			return !IsExpired && _features.Contains(feature);
		}

		/// <summary>
		/// The licence in file if it is signed with the private half of the verification key and
		/// made for the program whose entry assembly has assemblyGuid; otherwise null.
		/// </summary>
		/// <exception cref="LicenseException">The file cannot be read or is not a licence file.</exception>
		public static License Load(string assemblyGuid, string file)
		{
			return Load(VerificationKey, assemblyGuid, file);
		}

		/// <summary>
		/// As <see cref="Load(string, string)"/>, checked against key (RSA key XML). A null or
		/// empty key passes nothing.
		/// </summary>
		public static License Load(string key, string assemblyGuid, string file)
		{
			if (string.IsNullOrEmpty(key)) return null;
			if (file == null) throw new ArgumentNullException("file");

			XmlDocument document = ReadDocument(file);
			if (!HasValidSignature(document, key))
			{
				Trace.TraceWarning("License: the signature of '{0}' does not match the licence key.", file);
				return null;
			}

			return Read(document, assemblyGuid);
		}

		/// <summary>
		/// There is no trial key: null, which <see cref="Load(string, string, string)"/> takes as
		/// passing nothing.
		/// </summary>
		public static string GetTrialKey()
		{
			return null;
		}

		private static XmlDocument ReadDocument(string file)
		{
			try
			{
				XmlReaderSettings settings = new XmlReaderSettings();
				settings.DtdProcessing = DtdProcessing.Prohibit;
				settings.XmlResolver = null;

				XmlDocument document = new XmlDocument();
				document.PreserveWhitespace = true;
				document.XmlResolver = null;
				using (XmlReader reader = XmlReader.Create(file, settings))
					document.Load(reader);

				if (document.DocumentElement == null || document.DocumentElement.LocalName != "license" ||
					document.DocumentElement.NamespaceURI.Length != 0)
					throw new LicenseException("The file '" + file + "' is not a licence file.");

				return document;
			}
			catch (XmlException ex)
			{
				throw new LicenseException("The licence file '" + file + "' cannot be read: " + ex.Message);
			}
			catch (IOException ex)
			{
				throw new LicenseException("The licence file '" + file + "' cannot be read: " + ex.Message);
			}
			catch (UnauthorizedAccessException ex)
			{
				throw new LicenseException("The licence file '" + file + "' cannot be read: " + ex.Message);
			}
		}

		/// <summary>
		/// One enveloped signature, a child of the root, whose one reference is the whole document
		/// (URI ""), checked against key alone (any key the file carries is ignored).
		/// </summary>
		private static bool HasValidSignature(XmlDocument document, string key)
		{
			XmlNodeList signatures = document.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl);
			if (signatures.Count != 1 || signatures[0].ParentNode != document.DocumentElement) return false;

			try
			{
				SignedXml signed = new SignedXml(document);
				signed.LoadXml((XmlElement)signatures[0]);

				if (signed.SignedInfo.References.Count != 1) return false;
				Reference reference = (Reference)signed.SignedInfo.References[0];
				if (reference.Uri != string.Empty) return false;

				using (RSA rsa = RSA.Create())
				{
					rsa.FromXmlString(key);
					return signed.CheckSignature(rsa);
				}
			}
			catch (CryptographicException ex)
			{
				Trace.TraceWarning("License: the signature cannot be checked: {0}", ex.Message);
				return false;
			}
		}

		/// <summary>
		/// The licence the verified document holds, or null when it is for another program.
		/// </summary>
		private static License Read(XmlDocument document, string assemblyGuid)
		{
			XmlElement root = document.DocumentElement;

			Guid product, expected;
			if (!Guid.TryParse(GetText(root, "product"), out product) || !Guid.TryParse(assemblyGuid, out expected) || product != expected)
				return null;

			LicenseType type;
			string typeText = GetText(root, "type");
			if (typeText == null || !Enum.TryParse(typeText, true, out type) || !Enum.IsDefined(typeof(LicenseType), type))
				throw new LicenseException("The licence type is not valid.");

			DateTime? expires = null;
			string expiresText = GetText(root, "expires");
			if (expiresText != null)
			{
				try
				{
					expires = XmlConvert.ToDateTime(expiresText, XmlDateTimeSerializationMode.Utc);
				}
				catch (FormatException)
				{
					throw new LicenseException("The licence expiry date is not valid.");
				}
			}
			if (type == LicenseType.Trial && !expires.HasValue)
				throw new LicenseException("A trial licence needs an expiry date.");

			// Names this build does not know (features of later versions) are passed over.
			List<LicenseFeature> features = new List<LicenseFeature>();
			XmlElement list = root["features"];
			if (list != null)
			{
				foreach (XmlNode node in list.ChildNodes)
				{
					LicenseFeature feature;
					if (node.NodeType == XmlNodeType.Element && node.LocalName == "feature" &&
						Enum.TryParse(node.InnerText.Trim(), false, out feature) && Enum.IsDefined(typeof(LicenseFeature), feature))
						features.Add(feature);
				}
			}

			return new License(expires, features);
		}

		private static string GetText(XmlElement parent, string name)
		{
			XmlElement element = parent[name];
			return element == null ? null : element.InnerText.Trim();
		}
	}

	public static class LicenseExtensions
	{
		/// <summary>
		/// False for no licence (null) or an expired one, so what a licence unlocks stays off
		/// when the program runs unlicensed.
		/// </summary>
		public static bool HasFeature(this License license, LicenseFeature feature)
		{
			return license != null && license.Grants(feature);
		}
	}
}
