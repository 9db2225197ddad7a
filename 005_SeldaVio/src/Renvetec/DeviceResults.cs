/*
 * Turns device registry pages into DeviceResult objects and fetches further pages through a UPnP
 * page action. DeviceResults builds on PagedResults. GetNextPage invokes the action and returns
 * its "page" argument. ReadResults first tries to download a fuller result from a "url" element
 * inside the page and falls back to the page text itself. ReadNextResult then walks that XML,
 * reading page headers and keeping one DeviceResult for each "item" that has a UDN. DeviceResult
 * reads one item's udn, state, type and attribute list, and exposes attribute values under fixed
 * keys.
 */
using System;
using System.Collections;
using System.Net;
using System.Xml;
using Renvetec.Core;
using Renvetec.Net;
using Renvetec.UPnP;

namespace SeldaVio.Renvetec
{
	public class DeviceResult
	{
		/// <summary>
		/// Reads the child elements of one item until it meets a node named "item", normally that
		/// item's end tag. Unknown elements, text and whitespace are passed over by the next Read.
		/// </summary>
		public void ReadResult(XmlTextReader reader)
		{
			// Precondition: the reader must already sit on the item start tag, or
			// ArgumentException is thrown.
			if (reader.LocalName != "item")
				throw new ArgumentException("Expected reader positioned to 'item' element.", "reader");

			while (reader.Read())
			{
				switch (reader.LocalName)
				{
					case "udn":
						_udn = reader.ReadString();
						continue;

					case "state":
						// Enum.Parse takes a member name or a numeric string and throws
						// ArgumentException for anything else; that exception leaves ReadResult
						// uncaught.
						_deviceState = (DeviceState) Enum.Parse(typeof (DeviceState), reader.ReadString());
						continue;

					case "type":
						// Interning shares one string instance for a device type that repeats
						// across many results.
						_deviceType = string.Intern(reader.ReadString());
						continue;

					case "attrs":
						// The attrs subtree holds inner "item" elements, so they must be consumed
						// here; otherwise the first of them would end the loop through the "item"
						// case.
						global::Renvetec.Core.Xml.ReadXml(reader, _attributes, "attrs", "item",
							                     "name", "value");
						// The attribute replaces a type element read earlier, but a type element
						// that comes after attrs would overwrite it again.
						if (_attributes.HasAttribute("SYS_UpnpDeviceType"))
							_deviceType = _attributes["SYS_UpnpDeviceType"];

						continue;

					case "item":
						return;
				}
			}
		}

		public DeviceAttributes DeviceAttributes
		{
			get { return _attributes; }
		}

		public string UDN
		{
			get { return _udn; }
		}

		public DeviceState DeviceState
		{
			get { return _deviceState; }
		}

		public string DeviceType
		{
			get { return _deviceType; }
		}

		/// <summary>
		/// Prefers the "friendlyName" attribute and falls back to the SYS_UpnpFriendlyName
		/// attribute when that is null or empty.
		/// </summary>
		public string DisplayName
		{
			get
			{
				string displayName = SmFriendlyName;
			    return string.IsNullOrEmpty(displayName) ? FriendlyName : displayName;
			}
		}

		public string SmFriendlyName
		{
			get { return _attributes.GetAttribute("friendlyName"); }
		}

		public string FriendlyName
		{
			get { return _attributes.GetAttribute("SYS_UpnpFriendlyName"); }
		}

		public string DeviceDescUrl
		{
			get { return _attributes.GetAttribute("SYS_UpnpDevDescUrl"); }
		}

		public string ModelName
		{
			get { return _attributes.GetAttribute("SYS_UpnpModelName"); }
		}

		public string ModelNumber
		{
			get { return _attributes.GetAttribute("SYS_UpnpModelNumber"); }
		}

		public string ModelDesc
		{
			get { return _attributes.GetAttribute("SYS_UpnpModelDesc"); }
		}

		public string ParentUDN
		{
			get { return _attributes.GetAttribute("SYS_UpnpParentDeviceUdn"); }
		}

		public string DranetiaDeviceUDN
		{
			get { return _attributes.GetAttribute("SYS_UpnpDranetiaDeviceUdn"); }
		}

		public IPAddress IPAddress
		{
			get
			{
				string descUrl = _attributes.GetAttribute("SYS_UpnpDevDescUrl");
				// UriFormatException from a malformed URL derives from FormatException, so it is
				// caught here as well.
				try
				{
					if (!string.IsNullOrEmpty(descUrl))
					{
						Uri uri = new Uri(descUrl);
						if (uri.HostNameType == UriHostNameType.IPv4 || uri.HostNameType == UriHostNameType.IPv6)
							return IPAddress.Parse(uri.Host);
					}
				}
				catch (FormatException)
				{
					// ignore
				}

				return IPAddress.Any;
			}
		}

	    /// <summary>
	    /// Until ReadResult runs, the state is None and the type and UDN are empty strings, not
	    /// null.
	    /// </summary>
	    private readonly DeviceAttributes _attributes = new DeviceAttributes();
		private DeviceState _deviceState = DeviceState.None;
		private string _deviceType = string.Empty;
		private string _udn = string.Empty;
	}

	public class DeviceResults : PagedResults, IEnumerable
	{
		/// <summary>
		/// With no action, PageAction stays null until something assigns it.
		/// </summary>
		public DeviceResults()
			: this(null, 0, Common.UpnpTimeout)
		{
		}

		/// <summary>
		/// Looks up the DeviceRegistry service and adds its GetPage action. A null device or a
		/// missing service leaves PageAction null.
		/// </summary>
		public DeviceResults(IDevice device, int sequenceNumber)
			: this(null, sequenceNumber, Common.UpnpTimeout)
		{
			if (device == null)
				return;

			IService service = Common.GetService(device, "urn:schemas-dranetia-com:service:DeviceRegistry:1");
			if (service != null)
				PageAction = service.AddAction("GetPage");
		}

		public DeviceResults(IAction pageAction)
			: this(pageAction, 0)
		{
		}

		public DeviceResults(IAction pageAction, int sequenceNumber)
			: this(pageAction, sequenceNumber, Common.UpnpTimeout)
		{
		}

		/// <summary>
		/// Every constructor ends here, where the sequence number starts at the given value.
		/// </summary>
		public DeviceResults(IAction pageAction, int sequenceNumber, int timeout)
			: base(pageAction, timeout)
		{
			SequenceNumber = sequenceNumber;
		}

		/// <summary>
		/// Scans linearly and returns the first result whose UDN is exactly equal, or null when
		/// none matches.
		/// </summary>
		public DeviceResult GetResultByUdn(string udn)
		{
			foreach (DeviceResult result in _results)
				if (result.UDN == udn)
					return result;

			return null;
		}

		public override void ReadResults(string results)
		{
			string fullResults = TryFetchFullResults(results);
			
			if (string.IsNullOrEmpty(fullResults))
				base.ReadResults(results); // use partial results
			else
				base.ReadResults(fullResults); // we got the full results
		}

		/// <summary>
		/// Returns null when there is no url or when the download throws WebException, and
		/// ReadResults then parses the original page. Other exceptions propagate.
		/// </summary>
		private string TryFetchFullResults(string results)
		{
			string uri = GetUri(results);
			if (string.IsNullOrEmpty(uri))
				return null;

			try
			{
				return Http.GetResponseString(uri);
			}
			catch (System.Net.WebException ex)
			{
				System.Diagnostics.Trace.WriteLine(ex.ToString());
			}

			return null;
		}

		private string GetUri(string results)
		{
			Uri urlBase = PageAction.Service.Root.UrlBase;
			if (urlBase == null)
				return null;

			string url = GetUrl(results);
			if (string.IsNullOrEmpty(url))
				return null;

			// fix anomaly
			if (url.StartsWith("/Public"))
				url = url.Substring("/Public".Length);
			
			return new Uri(urlBase, url).ToString();
		}

		/// <summary>
		/// Returns the text of the first "url" element anywhere in the page, or null.
		/// </summary>
		private static string GetUrl(string results)
		{
			using (XmlTextReader reader = CreateReader(results))
				while (reader.Read())
					if (reader.NodeType == XmlNodeType.Element && reader.LocalName == "url")
						return reader.ReadString();

			return null;
		}
		
		/// <summary>
		/// Visits every node from the document element onward. A "pageResp" header updates the
		/// paging state, and each item without a UDN is discarded.
		/// </summary>
		protected override void ReadNextResult(XmlTextReader reader)
		{
			reader.MoveToContent();
			do
			{
				switch (reader.LocalName)
				{
					case "item":
						DeviceResult result = new DeviceResult();
						result.ReadResult(reader);
						if (!string.IsNullOrEmpty(result.UDN))
							_results.Add(result);
						continue;

					case "pageResp":
						ReadPageHeader(reader);
						continue;
				}
			} while (reader.Read());
		}

		/// <summary>
		/// On the first call Total is still 0, so no pageReq is sent. Later calls ask for the page
		/// after NextResult; for example, QueryId "q1" and NextResult 50 send
		/// "&lt;queryId&gt;q1&lt;/queryId&gt;&lt;next&gt;50&lt;/next&gt;".
		/// </summary>
		protected override string GetNextPage()
		{
            ArgHelper.AssertNotNull(PageAction, "PageAction");

			try
			{
				if (PageHeader.Total > 0)
					PageAction.AddArgument(new Argument("pageReq",
						"<queryId>" + global::Renvetec.Core.Xml.XmlEncode(PageHeader.QueryId) +
						"</queryId><next>" + PageHeader.NextResult + "</next>"));

				PageAction.Invoke(RequestTimeout);

				Argument sequenceNumber = PageAction.GetArgument("seqNum");
				if (sequenceNumber != null)
					SequenceNumber = Utilities.TryParse(sequenceNumber.Value, SequenceNumber);

				return PageAction.GetArgumentValue("page");
			}
			finally
			{
				// Clearing in finally gives the next invocation clean arguments even when Invoke
				// throws.
				PageAction.ClearArgumentValues();
			}
		}

		public DeviceResult this[int index]
		{
			get { return (DeviceResult) _results[index]; }
		}

		public int Count
		{
			get { return _results.Count; }
		}

	    public int SequenceNumber { get; private set; }

		public IEnumerator GetEnumerator()
		{
			return _results.GetEnumerator();
		}

		/// <summary>
		/// Results build up across all pages read and are not cleared anywhere in this class.
		/// </summary>
		private readonly ArrayList _results = new ArrayList();
	}
}
