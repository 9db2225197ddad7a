using System.Globalization;
using Renvetec.Core;
using Renvetec.Reporting;

namespace QuaviZa.Diagnostics
{
	/// <summary>
	/// A logger that writes each message as a row of one report page: the diagnostic's name is the
	/// page title and its description the first footer column. Rows are keyed by their line number
	/// and carry a "level" column, which Html5LogWriter turns into the row's class.
	/// </summary>
	public class ReportLogger : ILogger
	{
		private readonly ReportPage _reportPage = new ReportPage("line");

		public ReportLogger(string name, string description)
		{
			_reportPage.Title = name;
			_reportPage.Header = new ReportPageHeader();
			_reportPage.Header.Columns.Add("line", "#");
			_reportPage.Header.Columns.Add("level", "Level");
			_reportPage.Header.Columns.Add("message", "Message");
			_reportPage.Footer = new ReportPageFooter();
			_reportPage.Footer.Columns.Add("description", description);
		}

		public ReportPage ReportPage
		{
			get { return _reportPage; }
		}

		public void Log(string message, Level level = Level.Info)
		{
			var row = new ReportPageRow();
			lock (_reportPage)
			{
				row.Columns.Add("line", (_reportPage.Rows.Count + 1).ToString(CultureInfo.InvariantCulture));
				row.Columns.Add("level", LevelName(level));
				row.Columns.Add("message", message);
				_reportPage.Rows.Add(row);
			}
		}

		public void LogDebug(string message)
		{
			Log(message, Level.Debug);
		}

		public void LogInfo(string message)
		{
			Log(message, Level.Info);
		}

		public void LogWarn(string message)
		{
			Log(message, Level.Warn);
		}

		public void LogError(string message)
		{
			Log(message, Level.Error);
		}

		public void LogFatal(string message)
		{
			Log(message, Level.Fatal);
		}

		public void LogDebugFormat(string message, params object[] args)
		{
			Log(string.Format(message, args), Level.Debug);
		}

		public void LogInfoFormat(string message, params object[] args)
		{
			Log(string.Format(message, args), Level.Info);
		}

		public void LogWarnFormat(string message, params object[] args)
		{
			Log(string.Format(message, args), Level.Warn);
		}

		public void LogErrorFormat(string message, params object[] args)
		{
			Log(string.Format(message, args), Level.Error);
		}

		public void LogFatalFormat(string message, params object[] args)
		{
			Log(string.Format(message, args), Level.Fatal);
		}

		/// <summary>
		/// The names the report's style sheet knows ("warning", "error" colour a row).
		/// </summary>
		private static string LevelName(Level level)
		{
			switch (level)
			{
				case Level.Debug: return "Debug";
				case Level.Info: return "Information";
				case Level.Warn: return "Warning";
				case Level.Error: return "Error";
				default: return "Fatal";
			}
		}
	}
}
