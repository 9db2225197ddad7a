namespace Renvetec.Reporting {

	/// <summary>
	/// What a header, a footer and a row share: cells looked up by column name.
	/// </summary>
	public abstract class ReportPageSection : IReportElement {
		ReportPageCellCollection _columns = new ReportPageCellCollection ();

		public ReportPageCellCollection Columns {
			get { return _columns; }
			set { _columns = value; }
		}

		/// <summary>
		/// The cell of the named column (case-insensitive), or null when there is none.
		/// </summary>
		public ReportPageCell this [string column] {
			get { return _columns == null ? null : _columns [column]; }
		}

		public abstract void Accept (ReportVisitor visitor);
	}
}
