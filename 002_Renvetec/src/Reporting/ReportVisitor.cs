namespace Renvetec.Reporting {

	/// <summary>
	/// Base of the report writers. Each element's Accept calls the matching Visit; the default
	/// Visit methods carry the walk on (report, pages, then per page header, rows, footer, and
	/// their cells), so a writer overrides what it renders and calls base to keep walking.
	/// </summary>
	public abstract class ReportVisitor {

		public virtual void Visit (Report report)
		{
			if (report.Pages == null)
				return;
			foreach (var page in report.Pages)
				page.Accept (this);
		}

		public virtual void Visit (ReportPage page)
		{
			if (page.Header != null)
				page.Header.Accept (this);
			if (page.Rows != null) {
				foreach (var row in page.Rows)
					row.Accept (this);
			}
			if (page.Footer != null)
				page.Footer.Accept (this);
		}

		public virtual void Visit (ReportPageHeader header)
		{
			VisitCells (header);
		}

		public virtual void Visit (ReportPageRow row)
		{
			VisitCells (row);
		}

		public virtual void Visit (ReportPageFooter footer)
		{
			VisitCells (footer);
		}

		public virtual void Visit (ReportPageCell cell)
		{
		}

		void VisitCells (ReportPageSection section)
		{
			if (section.Columns == null)
				return;
			foreach (var cell in section.Columns)
				cell.Accept (this);
		}
	}
}
