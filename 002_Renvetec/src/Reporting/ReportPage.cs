using System;

namespace Renvetec.Reporting {

	/// <summary>
	/// One titled table of a report: an optional header and footer, and rows keyed by the page's
	/// key column (see <see cref="ReportPageRowCollection"/>).
	/// </summary>
	public class ReportPage : IReportElement {
		readonly string _rowKey;
		ReportPageRowCollection _rows;

		public ReportPage (string rowKey)
		{
			_rows = new ReportPageRowCollection (rowKey);
			_rowKey = rowKey;
		}

		public string Title { get; set; }

		public ReportPageHeader Header { get; set; }

		public ReportPageFooter Footer { get; set; }

		/// <summary>
		/// Starts empty. A collection set here must be keyed by the same column(s) as the page.
		/// </summary>
		public ReportPageRowCollection Rows {
			get { return _rows; }
			set {
				if (value != null && !string.Equals (value.KeyColumn, _rowKey, StringComparison.OrdinalIgnoreCase))
					throw new ArgumentException (string.Format ("The rows are keyed by '{0}' but the page by '{1}'.", value.KeyColumn, _rowKey), "value");
				_rows = value;
			}
		}

		public void Accept (ReportVisitor visitor)
		{
			visitor.Visit (this);
		}
	}
}
