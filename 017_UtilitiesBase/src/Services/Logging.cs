namespace UtilitiesBase
{
	/// <summary>
	/// Where the program's logs go: the local log, the local copy of the System Manager log, and
	/// the URL and path of that log on the System Manager. AppConfig.Init sets them at start.
	/// </summary>
	public static class Logging
	{
		public static string LogPath { get; set; }

		public static string SmLogPath { get; set; }

		public static string SmLogUrl { get; set; }

		public static string SmLogRemotePath { get; set; }
	}
}
