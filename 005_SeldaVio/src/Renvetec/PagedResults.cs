using System.Collections.Specialized;
using System.Text;
using System.Xml;
using Renvetec.Core;
using Renvetec.UPnP;

namespace SeldaVio.Renvetec
{
	/// <summary>
	/// Base of the results of a paged SOAP query. The first request carries the query the caller
	/// put on PageAction; later requests add "pageReq" (queryId and next index of the last
	/// header) until the header's next index reaches its total.
	/// </summary>
	public abstract class PagedResults
	{
		protected PagedResults()
			: this(null, Common.UpnpTimeout)
		{
		}

		protected PagedResults(IAction pageAction, int timeout)
		{
			PageAction = pageAction;
			RequestTimeout = timeout;
			PageHeader = new PageHeader();
		}

		public IAction PageAction { get; protected set; }

		public int RequestTimeout { get; protected set; }

		public PageHeader PageHeader { get; private set; }

		/// <summary>
		/// Reads one page: the items and the page header, from the reader's current node to its end.
		/// </summary>
		protected abstract void ReadNextResult(XmlTextReader reader);

		/// <summary>
		/// Invokes PageAction once and gives its output arguments as one document, each under its
		/// own name, e.g. "&lt;GetSystemConfigResponse&gt;&lt;page&gt;..&lt;/page&gt;&lt;pageResp&gt;..&lt;/pageResp&gt;&lt;/..&gt;".
		/// </summary>
		protected virtual string GetNextPage()
		{
			ArgHelper.AssertNotNull(PageAction, "PageAction");

			try
			{
				if (PageHeader.Total > 0)
					PageAction.AddArgument(new Argument("pageReq",
						"<queryId>" + global::Renvetec.Core.Xml.XmlEncode(PageHeader.QueryId) +
						"</queryId><next>" + PageHeader.NextResult + "</next>"));

				PageAction.Invoke(RequestTimeout);

				NameValueCollection outputs = PageAction.GetArguments(ArgumentType.Out);
				StringBuilder page = new StringBuilder();
				page.Append('<').Append(PageAction.Name).Append("Response>");
				foreach (string name in outputs)
				{
					string value = outputs[name] ?? string.Empty;
					page.Append('<').Append(name).Append('>');
					// A value that is markup (nested elements, or XML sent as text) is kept as
					// markup so its items can be read; plain text is encoded.
					page.Append(IsMarkup(value) ? StripDeclaration(value) : global::Renvetec.Core.Xml.XmlEncode(value));
					page.Append("</").Append(name).Append('>');
				}
				page.Append("</").Append(PageAction.Name).Append("Response>");
				return page.ToString();
			}
			finally
			{
				PageAction.ClearArgumentValues();
			}
		}

		/// <summary>
		/// Reads one page; the text may be a document or a fragment of several elements.
		/// </summary>
		public virtual void ReadResults(string results)
		{
			if (string.IsNullOrEmpty(results))
				return;

			using (XmlTextReader reader = CreateReader(results))
				ReadNextResult(reader);
		}

		protected void ReadPageHeader(XmlTextReader reader)
		{
			PageHeader.ReadPageHeader(reader);
		}

		/// <summary>
		/// Requests and reads pages until the header's next index reaches its total, or a page
		/// does not move it on.
		/// </summary>
		public void GetAllPages()
		{
			int next;
			do
			{
				next = PageHeader.NextResult;
				ReadResults(GetNextPage());
			} while (PageHeader.NextResult < PageHeader.Total && PageHeader.NextResult > next);
		}

		protected static XmlTextReader CreateReader(string xml)
		{
			XmlTextReader reader = new XmlTextReader(StripDeclaration(xml), XmlNodeType.Element, null);
			reader.XmlResolver = null;
			return reader;
		}

		private static string StripDeclaration(string xml)
		{
			xml = xml.Trim();
			if (xml.StartsWith("<?xml"))
			{
				int end = xml.IndexOf("?>");
				if (end >= 0)
					xml = xml.Substring(end + 2);
			}
			return xml;
		}

		private static bool IsMarkup(string value)
		{
			if (value.IndexOf('<') < 0)
				return false;

			try
			{
				using (XmlTextReader reader = CreateReader(value))
					while (reader.Read())
					{
					}
				return true;
			}
			catch (XmlException)
			{
				return false;
			}
		}
	}
}
