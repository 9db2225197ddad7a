using System;
using System.Collections;
using System.Collections.Generic;

namespace Renvetec.Reporting {

	/// <summary>
	/// Rows in the order added, also found by key. The key is the text of the row's key column;
	/// a key column such as "username|role" names several columns, and the key is then their
	/// texts joined by '|' (e.g. "bob|Admin"). Keys are exact (case-sensitive) and are taken when
	/// the row is added, so editing a key cell afterwards does not re-key the row.
	/// </summary>
	public class ReportPageRowCollection : IEnumerable<ReportPageRow> {
		readonly string _keyColumn;
		readonly string[] _keyColumns;
		readonly List<ReportPageRow> _rows = new List<ReportPageRow> ();
		readonly Dictionary<string, ReportPageRow> _byKey = new Dictionary<string, ReportPageRow> (StringComparer.Ordinal);

		public ReportPageRowCollection (string keyColumn)
		{
			if (string.IsNullOrEmpty (keyColumn))
				throw new ArgumentException ("A key column is required.", "keyColumn");
			_keyColumn = keyColumn;
			_keyColumns = keyColumn.Split ('|');
		}

		internal string KeyColumn {
			get { return _keyColumn; }
		}

		public int Count {
			get { return _rows.Count; }
		}

		/// <summary>
		/// The row with this key; throws KeyNotFoundException when there is none (check with
		/// <see cref="Contains"/>).
		/// </summary>
		public ReportPageRow this [string key] {
			get {
				ReportPageRow row;
				if (key == null || !_byKey.TryGetValue (key, out row))
					throw new KeyNotFoundException (string.Format ("No row has the {0} '{1}'.", _keyColumn, key));
				return row;
			}
		}

		public bool Contains (string key)
		{
			return key != null && _byKey.ContainsKey (key);
		}

		/// <summary>
		/// Adds a row under the text of its key column(s). Throws KeyNotFoundException when the
		/// row has no such column, and ArgumentException when a key cell is blank or another row
		/// already has the key; the collection is left unchanged.
		/// </summary>
		public void Add (ReportPageRow row)
		{
			if (row == null)
				throw new ArgumentNullException ("row");
			var key = GetKey (row);
			if (_byKey.ContainsKey (key))
				throw new ArgumentException (string.Format ("Another row already has the {0} '{1}'.", _keyColumn, key), "row");
			_byKey.Add (key, row);
			_rows.Add (row);
		}

		string GetKey (ReportPageRow row)
		{
			var parts = new string [_keyColumns.Length];
			for (int i = 0; i < parts.Length; i++) {
				var cell = row [_keyColumns [i]];
				if (cell == null)
					throw new KeyNotFoundException (string.Format ("The row has no '{0}' column to key it by.", _keyColumns [i]));
				if (string.IsNullOrWhiteSpace (cell.Text))
					throw new ArgumentException (string.Format ("The row's '{0}' column is blank, so it has no key.", _keyColumns [i]), "row");
				parts [i] = cell.Text;
			}
			return string.Join ("|", parts);
		}

		public IEnumerator<ReportPageRow> GetEnumerator ()
		{
			return _rows.GetEnumerator ();
		}

		IEnumerator IEnumerable.GetEnumerator ()
		{
			return GetEnumerator ();
		}
	}
}
