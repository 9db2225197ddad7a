using System;
using System.Collections;
using System.Collections.Generic;

namespace Renvetec.Reporting {

	/// <summary>
	/// Cells in the order added, also found by column name. Names are case-insensitive
	/// ("udn" finds "UDN"), must be unique, and may be empty (a column without a caption).
	/// </summary>
	public class ReportPageCellCollection : IEnumerable<ReportPageCell> {
		readonly List<ReportPageCell> _cells = new List<ReportPageCell> ();
		readonly Dictionary<string, ReportPageCell> _byName = new Dictionary<string, ReportPageCell> (StringComparer.OrdinalIgnoreCase);

		public int Count {
			get { return _cells.Count; }
		}

		public ReportPageCell this [int index] {
			get { return _cells [index]; }
		}

		/// <summary>
		/// The cell of the named column, or null when there is none.
		/// </summary>
		public ReportPageCell this [string name] {
			get {
				ReportPageCell cell;
				return name != null && _byName.TryGetValue (name, out cell) ? cell : null;
			}
		}

		public bool Contains (string name)
		{
			return name != null && _byName.ContainsKey (name);
		}

		public void Add (string name, string text)
		{
			if (name == null)
				throw new ArgumentNullException ("name");
			if (_byName.ContainsKey (name))
				throw new ArgumentException (string.Format ("There is already a '{0}' column.", name), "name");
			var cell = new ReportPageCell (name, text);
			_byName.Add (name, cell);
			_cells.Add (cell);
		}

		public IEnumerator<ReportPageCell> GetEnumerator ()
		{
			return _cells.GetEnumerator ();
		}

		IEnumerator IEnumerable.GetEnumerator ()
		{
			return GetEnumerator ();
		}
	}
}
