using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Renvetec.Reporting;

namespace UtilitiesBase.Reporting
{
	/// <summary>
	/// Writes a report as comma-separated values (RFC 4180): one record per header, row and
	/// footer, CRLF line ends, and a field quoted when it holds a comma, a quote, a line break or
	/// edge blanks, with inner quotes doubled. A one-page report is a plain table; with several
	/// pages each is preceded by its title as a one-field record and separated by an empty line.
	/// UTF-8 with a byte order mark, so spreadsheets read non-ASCII text right. Disposing flushes;
	/// the stream stays open for its owner to close.
	/// </summary>
	public class CommaSeparatedReportWriter : ReportVisitor, IDisposable
	{
		TextWriter _writer;
		List<string> _fields;
		bool _writeTitles;
		bool _firstPage;

		public CommaSeparatedReportWriter(Stream stream)
		{
			_writer = new StreamWriter(stream, new UTF8Encoding(true), 4096, true) { NewLine = "\r\n" };
		}

		public override void Visit(Report report)
		{
			_writeTitles = report.Pages != null && report.Pages.Count > 1;
			_firstPage = true;
			base.Visit(report);
			_writer.Flush();
		}

		public override void Visit(ReportPage page)
		{
			if (!_firstPage)
				_writer.WriteLine();
			_firstPage = false;
			if (_writeTitles && !string.IsNullOrEmpty(page.Title))
				_writer.WriteLine(Quote(page.Title));
			base.Visit(page);
		}

		public override void Visit(ReportPageHeader header)
		{
			WriteRecord(() => base.Visit(header));
		}

		public override void Visit(ReportPageRow row)
		{
			WriteRecord(() => base.Visit(row));
		}

		public override void Visit(ReportPageFooter footer)
		{
			WriteRecord(() => base.Visit(footer));
		}

		public override void Visit(ReportPageCell cell)
		{
			_fields.Add(Quote(cell.Text));
		}

		public void Dispose()
		{
			if (_writer == null)
				return;
			// The StreamWriter was made with leaveOpen, so this flushes without closing the stream.
			_writer.Dispose();
			_writer = null;
		}

		/// <summary>
		/// A section without cells writes no record.
		/// </summary>
		void WriteRecord(Action visitCells)
		{
			_fields = new List<string>();
			visitCells();
			if (_fields.Count > 0)
				_writer.WriteLine(string.Join(",", _fields));
			_fields = null;
		}

		static string Quote(string text)
		{
			if (string.IsNullOrEmpty(text))
				return string.Empty;
			bool quote = text.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0
				|| char.IsWhiteSpace(text[0]) || char.IsWhiteSpace(text[text.Length - 1]);
			return quote ? "\"" + text.Replace("\"", "\"\"") + "\"" : text;
		}
	}
}
