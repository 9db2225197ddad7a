namespace Renvetec.Reporting {

	/// <summary>
	/// Closing cells of a page, shown after its rows.
	/// </summary>
	public class ReportPageFooter : ReportPageSection {
		public override void Accept (ReportVisitor visitor)
		{
			visitor.Visit (this);
		}
	}
}
