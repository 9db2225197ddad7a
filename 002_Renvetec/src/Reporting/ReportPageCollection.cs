using System;
using System.Collections;
using System.Collections.Generic;

namespace Renvetec.Reporting {

	/// <summary>
	/// The pages of a report, in the order they were added.
	/// </summary>
	public class ReportPageCollection : IEnumerable<ReportPage> {
		readonly List<ReportPage> _pages = new List<ReportPage> ();

		public int Count {
			get { return _pages.Count; }
		}

		public void Add (ReportPage page)
		{
			if (page == null)
				throw new ArgumentNullException ("page");
			_pages.Add (page);
		}

		public IEnumerator<ReportPage> GetEnumerator ()
		{
			return _pages.GetEnumerator ();
		}

		IEnumerator IEnumerable.GetEnumerator ()
		{
			return GetEnumerator ();
		}
	}
}
