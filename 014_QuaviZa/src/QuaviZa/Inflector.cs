using System.Linq;
using System.Text.RegularExpressions;

namespace QuaviZa
{
	/// <summary>
	/// Turns names into display titles.
	/// </summary>
	internal static class Inflector
	{
		// A word: a capital run not followed by a lower-case letter (an acronym), or an optional
		// capital with the lower-case letters or digits after it.
		private static readonly Regex Words = new Regex(@"\p{Lu}+(?!\p{Ll})|\p{Lu}?[\p{Ll}\d]+");

		/// <summary>
		/// The words of text, each capitalised, joined by spaces: "MonitorLiveVideo" and
		/// "monitor live_video" give "Monitor Live Video"; "PTZ" stays "PTZ".
		/// </summary>
		public static string Titleize(this string text)
		{
			if (string.IsNullOrEmpty(text)) return text;
			return string.Join(" ", Words.Matches(text).Cast<Match>().Select(m => char.ToUpperInvariant(m.Value[0]) + m.Value.Substring(1)));
		}
	}
}
