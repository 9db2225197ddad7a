using System;
using System.Globalization;
using System.Linq;
using System.Text;
using Renvetec.Core;
using Renvetec.Reporting;
using Tamir.SharpSsh;

namespace UtilitiesBase.Reporting
{
	/// <summary>
	/// Queries a device's PostgreSQL database with the device's own psql, in a root shell open on
	/// it. psql writes unaligned output with its column names first, fields split by the unit
	/// separator (0x1f) and records by the record separator (0x1e), so text holding '|' or line
	/// breaks (such as XML) comes through whole.
	/// </summary>
	public static class DatabaseReportHelper
	{
		private const string Psql = "/usr/local/pgsql/bin/psql";
		private const string User = "dranetia";
		private const char FieldSeparator = '\x1f';
		private const char RecordSeparator = '\x1e';

		/// <summary>
		/// Runs sql on the database db and gives its result as a page titled title: a header cell
		/// per result column (named in lower case, as PostgreSQL names unquoted columns) and the
		/// rows keyed by rowKey. A row with a blank or repeated key is logged and left out, and a
		/// result without the key columns gives no rows. The page has no header when psql printed
		/// nothing; psql failing throws InvalidOperationException with its message.
		/// </summary>
		public static ReportPage Query(SshShell shell, string title, string sql, string rowKey, string db)
		{
			// No startup file and no pager: the shell is a terminal, where psql would page a long result.
			var command = string.Format("{0} -U{1} {2} -X -A -F $'\\x1f' -R $'\\x1e' -P footer=off -P pager=off -c {3}", Psql, User, db, Quote(sql));
			var output = shell.SendCommand(command);
			int exitCode;
			if (!int.TryParse(shell.SendCommand("echo $?").Trim(), out exitCode) || exitCode != 0)
				throw new InvalidOperationException(string.Format("The query on the {0} database failed: {1}", db, output.Trim()));

			var page = new ReportPage(rowKey) { Title = title };
			if (output.Length == 0) return page;

			var records = output.Split(RecordSeparator);
			var names = records[0].Split(FieldSeparator);
			page.Header = new ReportPageHeader { Columns = Cells(names, names) };
			// Without its key columns no row can be keyed: the page keeps the header alone.
			if (rowKey.Split('|').Any(k => page.Header[k] == null)) return page;
			foreach (var record in records.Skip(1))
			{
				var row = new ReportPageRow { Columns = Cells(names, record.Split(FieldSeparator)) };
				try
				{
					page.Rows.Add(row);
				}
				catch (ArgumentException e)
				{
					ErrorLog.WriteWarning("A database row was left out of the report: " + row, e);
				}
			}
			return page;
		}

		/// <summary>
		/// The whole number in the column of the first row sql gives.
		/// </summary>
		public static int ExecuteScalar(SshShell shell, string sql, string column, string db)
		{
			var row = Query(shell, column, sql, column, db).Rows.FirstOrDefault();
			if (row == null || row[column] == null)
				throw new InvalidOperationException(string.Format("The query on the {0} database gave no {1}.", db, column));
			return int.Parse(row[column].Text, CultureInfo.InvariantCulture);
		}

		private static ReportPageCellCollection Cells(string[] names, string[] texts)
		{
			var cells = new ReportPageCellCollection();
			for (int i = 0; i < names.Length; i++)
				cells.Add(names[i], i < texts.Length ? texts[i] : string.Empty);
			return cells;
		}

		/// <summary>
		/// The text as one bash $'...' word: the shell gets it byte for byte, on one command line
		/// (line breaks, tabs and other control characters are escaped, and '!' too, which an
		/// interactive shell would otherwise take for a history reference).
		/// </summary>
		private static string Quote(string text)
		{
			var sb = new StringBuilder("$'");
			foreach (var c in text)
			{
				switch (c)
				{
					case '\\': sb.Append("\\\\"); break;
					case '\'': sb.Append("\\'"); break;
					case '\n': sb.Append("\\n"); break;
					case '\r': sb.Append("\\r"); break;
					case '\t': sb.Append("\\t"); break;
					default:
						if (c < ' ' || c == '\x7f' || c == '!')
							sb.AppendFormat("\\x{0:x2}", (int)c);
						else
							sb.Append(c);
						break;
				}
			}
			return sb.Append('\'').ToString();
		}
	}
}
