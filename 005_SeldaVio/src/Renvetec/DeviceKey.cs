using System;
using System.Collections;
using System.Xml;
using Renvetec.UPnP;

namespace SeldaVio.Renvetec
{
	/// <summary>
	/// One key the SM holds: item{udn, accepted (1/0 or true/false)}.
	/// </summary>
	public class DeviceKey
	{
		public DeviceKey(string udn)
		{
			Udn = udn;
		}

		public string Udn { get; private set; }

		public bool Accepted { get; private set; }

		/// <summary>
		/// The reader must sit on an "item" start element; it returns on the item's end tag.
		/// </summary>
		public void ReadResult(XmlTextReader reader)
		{
			if (reader.LocalName != "item")
				throw new ArgumentException("Expected reader positioned to 'item' element.", "reader");
			if (reader.IsEmptyElement)
				return;

			while (reader.Read())
			{
				switch (reader.LocalName)
				{
					case "udn":
						Udn = reader.ReadString();
						continue;

					case "accepted":
						var value = reader.ReadString().Trim();
						Accepted = value == "1" || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
						continue;

					case "item":
						return;
				}
			}
		}
	}

	/// <summary>
	/// The pages of the DeviceRegistry GetKeys action: items and pageResp in "page".
	/// </summary>
	public class DeviceKeyResults : PagedResults, IEnumerable
	{
		private readonly ArrayList _results = new ArrayList();

		public DeviceKeyResults(IAction pageAction)
			: base(pageAction, Common.UpnpTimeout)
		{
		}

		public DeviceKey this[int index]
		{
			get { return (DeviceKey) _results[index]; }
		}

		public int Count
		{
			get { return _results.Count; }
		}

		public IEnumerator GetEnumerator()
		{
			return _results.GetEnumerator();
		}

		protected override void ReadNextResult(XmlTextReader reader)
		{
			reader.MoveToContent();
			do
			{
				switch (reader.LocalName)
				{
					case "item":
						if (reader.NodeType != XmlNodeType.Element)
							continue;
						var key = new DeviceKey(string.Empty);
						key.ReadResult(reader);
						if (!string.IsNullOrEmpty(key.Udn))
							_results.Add(key);
						continue;

					case "pageResp":
						ReadPageHeader(reader);
						continue;
				}
			} while (reader.Read());
		}
	}
}
