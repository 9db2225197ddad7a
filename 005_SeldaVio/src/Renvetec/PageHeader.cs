/*
 * Holds the paging state of a Video Out query, read from a pageResp or pageHeader element; values
 * absent from a response keep their previous ones.
 */
using System;
using System.Xml;
using Renvetec.Core;
using static Renvetec.Core.Xml;

namespace SeldaVio.Renvetec
{
	/// <summary>
	/// Page headers encapsulate the logic of cross-page Video Out queries.
	/// </summary>
	public class PageHeader
	{
		public PageHeader()
		{
			// Setup initial state.
			NextResult = 0;
			Total = 0;
			QueryId = string.Empty;
			Url = string.Empty;
		}

		public int NextResult { get; private set; }
		public int Total { get; private set; }
		public string QueryId { get; private set; }
		public string Url { get; private set; }

		public void ClearNext()
		{
			NextResult = 0;
		}

		public void ReadPageHeader(string xml)
		{
			using (var reader = new XmlStringReader(xml))
				ReadPageHeader(reader);
		}

		public void ReadPageHeader(XmlTextReader reader)
		{
			ArgHelper.AssertValues(reader.LocalName, "reader.LocalName", "pageResp", "pageHeader");

			// Accepts next or nextEntry and total or totalEntries. Stops at the first pageResp or
			// pageHeader node, normally the end tag. Convert.ToInt32 throws on empty or
			// non-numeric text.
			while (reader.Read())
				switch (reader.LocalName)
				{
					case "pageResp":
					case "pageHeader":
						return;

					case "next":
					case "nextEntry":
						NextResult = Convert.ToInt32(reader.ReadString());
						break;

					case "total":
					case "totalEntries":
						Total = Convert.ToInt32(reader.ReadString());
						break;

					case "url":
						Url = reader.ReadString();
						break;

					case "queryId":
						QueryId = reader.ReadString();
						break;
				}
		}
	}
}
