using System.IO;
using Renvetec.Reporting;
using UtilitiesBase.Reporting;

namespace QuaviZa.Diagnostics
{
	public class Html5LogWriter : Html5ReportWriter
	{
		public Html5LogWriter(Stream stream)
			: base(stream)
		{
		}

		public Html5LogWriter(TextWriter stream)
			: base(stream)
		{
		}

		protected override void VisitTitle(ReportPage page)
		{
			base.VisitTitle(page);
			// The first footer column, when present, is shown as a subtitle under the title.
			if (page.Footer != null && page.Footer.Columns.Count > 0) WriteTag("h2", page.Footer.Columns[0].Text);
		}

		/// <summary>
		/// The footer's first column is already shown under the title, so the footer is not drawn
		/// again as a table row.
		/// </summary>
		public override void Visit(ReportPageFooter footer)
		{
		}

		public override void Visit(ReportPageRow row)
		{
			// Rows with a "level" column take it, lower-cased, as the row's CSS class so the style
			// sheet colours them by level.
			if (!row.Columns.Contains("level"))
			{
				base.Visit(row);
			}
			else
			{
				using (WriteTag("tr"))
				{
					var level = row["level"].Text.ToLower();
					// The attribute must be written before any cell while the tr start tag is
					// still open.
					Writer.WriteAttributeString("class", level);
					foreach (var column in row.Columns)
					{
						WriteTag("td", column.Text);
					}
				}
			}
		}
	}
}
