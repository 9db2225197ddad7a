namespace Renvetec.Reporting {

	/// <summary>
	/// The text of one column in a header, row or footer.
	/// </summary>
	public class ReportPageCell : IReportElement {
		readonly string _name;

		public ReportPageCell (string name, string text)
		{
			_name = name;
			Text = text;
		}

		/// <summary>
		/// The column name the cell is keyed by.
		/// </summary>
		public string Name {
			get { return _name; }
		}

		public string Text { get; set; }

		public void Accept (ReportVisitor visitor)
		{
			visitor.Visit (this);
		}

		public override string ToString ()
		{
			return Text;
		}

		public static explicit operator string (ReportPageCell cell)
		{
			return cell == null ? null : cell.Text;
		}
	}
}
