namespace Renvetec.Reporting {

	/// <summary>
	/// A named report made of pages, in the order they were added.
	/// </summary>
	public class Report : IReportElement {
		ReportPageCollection _pages = new ReportPageCollection ();

		public string Name { get; set; }

		public ReportPageCollection Pages {
			get { return _pages; }
			set { _pages = value; }
		}

		public void Accept (ReportVisitor visitor)
		{
			visitor.Visit (this);
		}
	}
}
