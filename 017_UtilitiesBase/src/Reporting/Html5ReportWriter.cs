using System;
using System.IO;
using System.Text;
using System.Xml;
using Renvetec.Reporting;

namespace UtilitiesBase.Reporting
{
	/// <summary>
	/// Writes a report as one HTML5 document: the report name is the document title, and each page
	/// is a section with its title as a heading over a table (header row in thead, the rows, the
	/// footer row in tfoot). All text goes through the XmlWriter, so markup in cells is escaped.
	/// Disposing flushes; the stream or text writer given stays open for its owner to close.
	/// </summary>
	public class Html5ReportWriter : ReportVisitor, IDisposable
	{
		// Written raw: style is a raw-text element in HTML, where entities would not be decoded.
		// The level classes colour log rows (see subclasses that set a row's class).
		const string StyleSheet =
			"body{font-family:sans-serif;font-size:10pt}" +
			"table{border-collapse:collapse;margin-bottom:1.5em}" +
			"th,td{border:1px solid #999;padding:2px 6px;text-align:left;vertical-align:top}" +
			"thead th{background:#ddd}tfoot td{font-style:italic}" +
			"tr.error{color:#b00000}tr.warning{color:#a06000}";

		readonly string _charset;
		XmlWriter _writer;
		string _cellTag = "td";

		public Html5ReportWriter(Stream stream)
			: this(XmlWriter.Create(stream, CreateSettings(new UTF8Encoding(false))), "utf-8")
		{
		}

		public Html5ReportWriter(TextWriter stream)
			: this(XmlWriter.Create(stream, CreateSettings(null)), GetCharset(stream))
		{
		}

		Html5ReportWriter(XmlWriter writer, string charset)
		{
			_writer = writer;
			_charset = charset;
		}

		/// <summary>
		/// The output. While a start tag from <see cref="WriteTag(string)"/> has no content yet,
		/// attributes can still be added to it.
		/// </summary>
		protected XmlWriter Writer
		{
			get
			{
				if (_writer == null)
					throw new ObjectDisposedException(GetType().Name);
				return _writer;
			}
		}

		public override void Visit(Report report)
		{
			Writer.WriteDocType("html", null, null, null);
			using (WriteTag("html"))
			{
				using (WriteTag("head"))
				{
					Writer.WriteStartElement("meta");
					Writer.WriteAttributeString("charset", _charset);
					Writer.WriteEndElement();
					WriteTag("title", report.Name);
					Writer.WriteStartElement("style");
					Writer.WriteRaw(StyleSheet);
					Writer.WriteFullEndElement();
				}
				using (WriteTag("body"))
				{
					base.Visit(report);
				}
			}
			Writer.Flush();
		}

		public override void Visit(ReportPage page)
		{
			using (WriteTag("section"))
			{
				VisitTitle(page);
				using (WriteTag("table"))
				{
					base.Visit(page);
				}
			}
		}

		/// <summary>
		/// The page title as the heading over its table; nothing for a page without one.
		/// </summary>
		protected virtual void VisitTitle(ReportPage page)
		{
			if (!string.IsNullOrEmpty(page.Title))
				WriteTag("h1", page.Title);
		}

		public override void Visit(ReportPageHeader header)
		{
			if (header.Columns == null || header.Columns.Count == 0)
				return;
			_cellTag = "th";
			try
			{
				using (WriteTag("thead"))
				using (WriteTag("tr"))
				{
					base.Visit(header);
				}
			}
			finally
			{
				_cellTag = "td";
			}
		}

		public override void Visit(ReportPageRow row)
		{
			using (WriteTag("tr"))
			{
				base.Visit(row);
			}
		}

		public override void Visit(ReportPageFooter footer)
		{
			if (footer.Columns == null || footer.Columns.Count == 0)
				return;
			using (WriteTag("tfoot"))
			using (WriteTag("tr"))
			{
				base.Visit(footer);
			}
		}

		public override void Visit(ReportPageCell cell)
		{
			WriteTag(_cellTag, cell.Text);
		}

		/// <summary>
		/// Opens an element; disposing the result closes it with a full end tag, as HTML needs for
		/// non-void elements (an empty td is written as &lt;td&gt;&lt;/td&gt;).
		/// </summary>
		protected IDisposable WriteTag(string name)
		{
			Writer.WriteStartElement(name);
			return new EndTag(Writer);
		}

		/// <summary>
		/// Writes an element holding the escaped text; null text gives an empty element.
		/// </summary>
		protected void WriteTag(string name, string text)
		{
			Writer.WriteStartElement(name);
			Writer.WriteString(text ?? string.Empty);
			Writer.WriteFullEndElement();
		}

		public void Dispose()
		{
			if (_writer == null)
				return;
			// CloseOutput is off, so closing ends any open elements and flushes but leaves the
			// caller's stream open.
			_writer.Close();
			_writer = null;
		}

		static XmlWriterSettings CreateSettings(Encoding encoding)
		{
			var settings = new XmlWriterSettings
			{
				// Auto: a whole report is a document, while a subclass may write pages alone.
				ConformanceLevel = ConformanceLevel.Auto,
				OmitXmlDeclaration = true,
				Indent = true,
				IndentChars = "\t",
				CloseOutput = false,
				// Device-supplied text may hold control characters that XML forbids; they are
				// written as character references instead of failing the whole report.
				CheckCharacters = false
			};
			if (encoding != null)
				settings.Encoding = encoding;
			return settings;
		}

		static string GetCharset(TextWriter writer)
		{
			var streamWriter = writer as StreamWriter;
			return streamWriter != null ? streamWriter.Encoding.WebName : "utf-8";
		}

		sealed class EndTag : IDisposable
		{
			readonly XmlWriter _writer;

			public EndTag(XmlWriter writer)
			{
				_writer = writer;
			}

			public void Dispose()
			{
				_writer.WriteFullEndElement();
			}
		}
	}
}
