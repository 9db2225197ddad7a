using System.IO;
using System.Xml;
using Renvetec.Core;
using Renvetec.UPnP;
using SeldaVio.Renvetec;

namespace SeldaVio
{
	/// <summary>
	/// The program's own settings: the SM locator found on the network, and the key pair it
	/// registers with the SM, kept in ConfigPath.
	/// </summary>
	public sealed partial class Configuration
	{
		private static readonly System.Lazy<Configuration> _instance = new System.Lazy<Configuration>(() => new Configuration());

		private readonly object _lock = new object();
		private PrivateKey _privateKey;

		private Configuration()
		{
		}

		public static Configuration Instance
		{
			get { return _instance.Value; }
		}

		public IDevice SMLocator { get; set; }

		/// <summary>
		/// Read from ConfigPath; made and saved there when it holds none.
		/// </summary>
		public PrivateKey PrivateKey
		{
			get
			{
				lock (_lock)
				{
					if (_privateKey == null)
						_privateKey = LoadPrivateKey();
					return _privateKey;
				}
			}
			set
			{
				lock (_lock)
					_privateKey = value;
			}
		}

		private static PrivateKey LoadPrivateKey()
		{
			try
			{
				if (File.Exists(ConfigPath))
				{
					var key = new PrivateKey();
					key.Clear();
					using (var reader = new XmlTextReader(ConfigPath) { XmlResolver = null })
						key.ReadXml(reader);
					if (!key.IsEmpty)
						return key;
				}
			}
			catch (XmlException ex)
			{
				ErrorLog.WriteEntry(ex);
			}

			var newKey = new PrivateKey();
			try
			{
				Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
				using (var writer = new XmlTextWriter(ConfigPath, new System.Text.UTF8Encoding(false)) { Formatting = Formatting.Indented })
				{
					writer.WriteStartElement("Configuration");
					newKey.WriteXml(writer);
					writer.WriteEndElement();
				}
			}
			catch (IOException ex)
			{
				ErrorLog.WriteEntry(ex);
			}
			catch (System.UnauthorizedAccessException ex)
			{
				ErrorLog.WriteEntry(ex);
			}
			return newKey;
		}
	}
}
