using Humanizer;

namespace QuaviZa
{
	/// <summary>
	/// Turns names into display titles, through Humanizer.
	/// </summary>
	internal static class Inflector
	{
		/// <summary>
		/// "MonitorLiveVideo" and "monitor live video" give "Monitor Live Video"; "PTZ" stays "PTZ".
		/// </summary>
		public static string Titleize(this string text)
		{
			return string.IsNullOrEmpty(text) ? text : InflectorExtensions.Titleize(text);
		}
	}
}
