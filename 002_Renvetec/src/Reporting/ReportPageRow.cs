using System.Linq;

namespace Renvetec.Reporting {

	/// <summary>
	/// One data row of a page; its cells are keyed by the same column names as the header.
	/// </summary>
	public class ReportPageRow : ReportPageSection {
		public override void Accept (ReportVisitor visitor)
		{
			visitor.Visit (this);
		}

		/// <summary>
		/// For logs, e.g. "Name=Lobby, UDN=uuid:1".
		/// </summary>
		public override string ToString ()
		{
			if (Columns == null)
				return string.Empty;
			return string.Join (", ", Columns.Select (c => c.Name + "=" + c.Text));
		}
	}
}
