/*
 * Collects each <page> element of a paged response as its raw outer XML string and hands the
 * <pageResp> element to the base class's ReadPageHeader. Pages are kept in arrival order and can
 * be read as an array copy or by enumeration.
 */
using System.Collections;
using System.Collections.Generic;
using System.Xml;

using Renvetec.UPnP;

namespace SeldaVio.Renvetec
{
	public class GenericPagedResults : PagedResults, IEnumerable<string>
	{
		//--------------------------------------------------------------------------------
		//	Properties
		//--------------------------------------------------------------------------------
		public string[] Pages
		{
			// Returns a copy, so changes to the array do not affect the stored pages.
			get { return _pages.ToArray(); }
		}

		//--------------------------------------------------------------------------------
		//	GetEnumerator
		//--------------------------------------------------------------------------------
		public IEnumerator<string> GetEnumerator()
		{
			return _pages.GetEnumerator();
		}
		IEnumerator IEnumerable.GetEnumerator()
		{
			return _pages.GetEnumerator();
		}

		//--------------------------------------------------------------------------------
		//	ReadNextResult
		//--------------------------------------------------------------------------------
		protected override void ReadNextResult(XmlTextReader reader)
		{
			// MoveToContent skips any declaration or whitespace so the loop starts on the first
			// element.
			reader.MoveToContent();

			while ( !reader.EOF )
			{
				switch ( reader.LocalName )
				{
					case "page":
					{
						// ReadOuterXml already moves past the page, to the node after it.
						_pages.Add( reader.ReadOuterXml() );
						// Skipping the Read below keeps the node right after the page, such as an
						// adjacent page, from being passed over.
						continue;
					}
					case "pageResp":
					{
						ReadPageHeader( reader );
						break;
					}
				}
				// Moves past the page header and any other node, so unknown elements are ignored.
				reader.Read();
			}
		}


		//--------------------------------------------------------------------------------
		//	Fields
		//--------------------------------------------------------------------------------
		private readonly List<string>	_pages				= new List<string>();
	}
}
