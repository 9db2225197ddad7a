using System;
using Renvetec.Reporting;
using SeldaVio.Renvetec;
using UtilitiesBase;
using UtilitiesBase.Reporting;

namespace QuaviZa
{
	/// <summary>
	/// Base of the report generators that read a device's PostgreSQL database: each query runs
	/// the device's psql in a root shell the update agent opens on it.
	/// </summary>
	internal abstract class DatabaseReportBase : ReportBase
	{
		private readonly IUpdateAgent _updateAgent;
		private readonly string _database;

		protected DatabaseReportBase(IUpdateAgent updateAgent, string database)
		{
			_updateAgent = updateAgent;
			_database = database;
		}

		/// <summary>
		/// Runs sql on the device and gives its result as a page titled pageTitle, with a column
		/// per result column (named in lower case, as PostgreSQL names them) and rows keyed by
		/// rowKey. Throws when no shell can be opened or psql fails.
		/// </summary>
		protected ReportPage Query(RenvetecDevice device, string pageTitle, string sql, string rowKey)
		{
			using (var shell = _updateAgent.CreateShell(device))
			{
				if (!shell.Connected)
					throw new InvalidOperationException(string.Format("Could not open an SSH shell on {0}.", device.IPAddress));
				return DatabaseReportHelper.Query(shell, pageTitle, sql, rowKey, _database);
			}
		}
	}
}
