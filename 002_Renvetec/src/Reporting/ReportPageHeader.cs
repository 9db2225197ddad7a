namespace Renvetec.Reporting {

	/// <summary>
	/// Column captions of a page: each cell is keyed by the column name the rows use, and its
	/// text is the caption shown.
	/// </summary>
	public class ReportPageHeader : ReportPageSection {
		public override void Accept (ReportVisitor visitor)
		{
			visitor.Visit (this);
		}
	}
}
