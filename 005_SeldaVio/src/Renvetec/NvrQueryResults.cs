/*
 * Pages through the results of a Query action on a device's VideoOutput service and collects each
 * streamParameters element as a StreamParameters. GetNextPage sends the request, and
 * ReadNextResult parses the response, adding entries and reading its page header and sourceURI.
 */
using System.Collections;
using System.Xml;
using Renvetec.Core;
using static Renvetec.Core.Xml;
using Renvetec.UPnP;
using static Renvetec.UPnP.Common;

namespace SeldaVio.Renvetec
{
	/// <summary>
	/// NVRQueryResults are classes that handle the retrieval, processing, 
  /// and retrieval of a query from a NVR's VideoOutput service.
	/// </summary>
	public class NvrQueryResults : PagedResults, IEnumerable
	{
		public NvrQueryResults() : this(null, Common.UpnpTimeout)
		{ }

		public NvrQueryResults(IDevice device) : this(null, Common.UpnpTimeout)
		{
			// With no device or no VideoOutput service, PageAction stays null, and GetNextPage
			// fails its assertion.
			if (device == null) return;
			var svc = Common.GetService(device, "urn:schemas-dranetia-com:service:VideoOutput:1");
			if (svc != null) PageAction = svc.AddAction("Query");
		}

		public NvrQueryResults(IAction pageAction) : this(pageAction, Common.UpnpTimeout)
		{ }

    #region Repetitive Stress Injury of the Fingers!
		private readonly ArrayList _results = new ArrayList();
		
		public NvrQueryResults(IAction pageAction, int timeout) : base(pageAction, timeout)
		{
		}

    protected override void ReadNextResult(XmlTextReader reader)
    {
      reader.MoveToContent();
      do
      {
        switch (reader.LocalName)
        {
          case "streamParameters":
            var sp = new StreamParameters();
					sp.ReadXml(reader);
            // Entries from every parsed page go into the same list; nothing here clears it.
            _results.Add(sp);
            break;

          case "sourceURI":
            SourceUri = reader.ReadString();
            break;

          case "pageResp":
          case "pageHeader":
            ReadPageHeader(reader);
            break;
        }
      } while (reader.Read());
    }

    protected override string GetNextPage()
    {
      ArgHelper.AssertNotNull(PageAction, "PageAction");
      
      try
			{
				// While Total is 0, as in a new PageHeader, the request carries no streamQuery;
				// with QueryId "q7" and NextResult 20 it sends
				// <pageHeader><queryId>q7</queryId><nextEntry>20</nextEntry></pageHeader>.
				if (PageHeader.Total > 0)
					PageAction.AddArgument(new Argument("streamQuery",
						"<pageHeader><queryId>" + PageHeader.QueryId.XmlEncode() + "</queryId>" +
						"<nextEntry>" + PageHeader.NextResult + "</nextEntry></pageHeader>"));
      	PageAction.Invoke(RequestTimeout);
				return PageAction.GetArgumentValue("streamCatalog");
      }
      finally
      {
				// Runs even when Invoke throws, so this page's arguments never carry into the next
				// request.
				PageAction.ClearArgumentValues();
      }
    }
    #endregion

    public IEnumerator GetEnumerator()
    {
      return _results.GetEnumerator();
    }

    public StreamParameters this[int index]
    {
      get
      {
        return (StreamParameters) _results[index];
      }
    }

    public int Count
    {
      get { return _results.Count; }
    }

		public string SourceUri { get; private set; }
  }
}
