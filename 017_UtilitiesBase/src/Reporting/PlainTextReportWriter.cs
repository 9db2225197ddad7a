using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Renvetec.Reporting;

namespace UtilitiesBase.Reporting
{
	/// <summary>
	/// Writes a report as UTF-8 text: the report name underlined with '=', then per page its title
	/// underlined with '-' and a table whose columns are padded to line up, with a dashed rule under
	/// the header and over the footer. Line breaks and tabs inside a cell become spaces so each row
	/// stays on one line. Disposing flushes; the stream stays open for its owner to close.
	/// </summary>
	public class PlainTextReportWriter : ReportVisitor, IDisposable
	{
		const string ColumnGap = "  ";

		TextWriter _writer;
		List<string> _cells;
		string[] _header;
		string[] _footer;
		List<string[]> _rows;

		public PlainTextReportWriter(Stream stream)
		{
			_writer = new StreamWriter(stream, new UTF8Encoding(false), 4096, true);
		}

		public override void Visit(Report report)
		{
			if (!string.IsNullOrEmpty(report.Name))
			{
				WriteUnderlined(report.Name, '=');
				_writer.WriteLine();
			}
			base.Visit(report);
			_writer.Flush();
		}

		/// <summary>
		/// The page is gathered first, since every row must be seen before the column widths are
		/// known.
		/// </summary>
		public override void Visit(ReportPage page)
		{
			_header = null;
			_footer = null;
			_rows = new List<string[]>();
			base.Visit(page);

			if (!string.IsNullOrEmpty(page.Title))
				WriteUnderlined(page.Title, '-');

			var lines = new List<string[]>(_rows);
			if (_header != null)
				lines.Add(_header);
			if (_footer != null)
				lines.Add(_footer);
			var widths = new int[lines.Count == 0 ? 0 : lines.Max(l => l.Length)];
			foreach (var line in lines)
			{
				for (int i = 0; i < line.Length; i++)
					widths[i] = Math.Max(widths[i], line[i].Length);
			}

			if (_header != null)
			{
				WriteLine(_header, widths);
				WriteRule(widths);
			}
			foreach (var row in _rows)
				WriteLine(row, widths);
			if (_footer != null)
			{
				WriteRule(widths);
				WriteLine(_footer, widths);
			}
			_writer.WriteLine();
			_rows = null;
		}

		public override void Visit(ReportPageHeader header)
		{
			_header = GetCells(() => base.Visit(header));
		}

		public override void Visit(ReportPageRow row)
		{
			var cells = GetCells(() => base.Visit(row));
			if (cells != null)
				_rows.Add(cells);
		}

		public override void Visit(ReportPageFooter footer)
		{
			_footer = GetCells(() => base.Visit(footer));
		}

		public override void Visit(ReportPageCell cell)
		{
			var text = cell.Text ?? string.Empty;
			_cells.Add(text.Replace("\r\n", " ").Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' '));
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
		/// Null for a section without cells, so it adds no line.
		/// </summary>
		string[] GetCells(Action visitCells)
		{
			_cells = new List<string>();
			visitCells();
			var cells = _cells.ToArray();
			_cells = null;
			return cells.Length == 0 ? null : cells;
		}

		void WriteLine(string[] cells, int[] widths)
		{
			var sb = new StringBuilder();
			for (int i = 0; i < cells.Length; i++)
			{
				if (i > 0)
					sb.Append(ColumnGap);
				// The last column is not padded, so lines carry no trailing blanks.
				sb.Append(i == cells.Length - 1 ? cells[i] : cells[i].PadRight(widths[i]));
			}
			_writer.WriteLine(sb.ToString().TrimEnd());
		}

		void WriteRule(int[] widths)
		{
			_writer.WriteLine(string.Join(ColumnGap, widths.Select(w => new string('-', Math.Max(w, 1)))));
		}

		void WriteUnderlined(string text, char underline)
		{
			_writer.WriteLine(text);
			_writer.WriteLine(new string(underline, text.Length));
		}
	}
}
