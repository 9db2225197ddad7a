/*
 * Static helpers for lenient parsing of numbers, addresses, enums and UTC times, plus collection,
 * text, subnet, file and process helpers. Each ref TryParse overwrites its result only on success,
 * so the caller's value stays as the fallback. The default-returning overloads pass their default
 * as that ref. StartProcess chooses its route from IsWindows, which is read once when the type
 * loads.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;

namespace Renvetec.Core
{
	/// <summary>
	/// The library's half of Utilities (IsMono stands in the launcher's file): lenient parsing,
	/// collection and text helpers, and starting outside programs.
	/// </summary>
	public sealed partial class Utilities
	{
		/// <summary>
		/// The quoted T and Z are literals, so the output has ISO-8601 shape with a trailing Z
		/// marking UTC.
		/// </summary>
		private const string UtcFormat = "yyyy-MM-dd'T'HH:mm:ss'Z'";

		public static readonly bool IsWindows = Environment.OSVersion.Platform == PlatformID.Win32NT;

		public static bool TryParse(string value, ref int result)
		{
			int parsed;
			// Null becomes empty and surrounding spaces are dropped, so " 42 " parses to 42. Null
			// or "4.2" returns false and leaves result untouched.
			if (!int.TryParse((value ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed)) return false;
			result = parsed;
			return true;
		}

		public static bool TryParse(string value, ref long result)
		{
			long parsed;
			if (!long.TryParse((value ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed)) return false;
			result = parsed;
			return true;
		}

		public static bool TryParse(string value, ref IPAddress result)
		{
			IPAddress parsed;
			if (!IPAddress.TryParse((value ?? "").Trim(), out parsed)) return false;
			result = parsed;
			return true;
		}

		/// <summary>
		/// Parses an enum member's name or number into its integer value.
		/// </summary>
		public static bool TryParse(string value, Type enumType, ref int result)
		{
			// Passing null as the default makes a failed enum parse come back as null, which
			// serves as the failure signal here.
			object parsed = TryParse(value, enumType, null);
			if (parsed == null) return false;
			result = Convert.ToInt32(parsed, CultureInfo.InvariantCulture);
			return true;
		}

		public static object TryParse(string value, Type enumType, object defaultValue)
		{
			try
			{
				if (string.IsNullOrEmpty(value)) return defaultValue;
				// Case is ignored. Unknown text or a non-enum type makes Enum.Parse throw
				// ArgumentException, which is turned into the default.
				return Enum.Parse(enumType, value.Trim(), true);
			}
			catch (ArgumentException)
			{
				return defaultValue;
			}
		}

		public static int TryParse(string value, int defaultValue)
		{
			// The default itself is the ref target, so it comes back unchanged when parsing fails.
			TryParse(value, ref defaultValue);
			return defaultValue;
		}

		public static bool TryParseUtcDateTime(string value, ref DateTime result)
		{
			DateTime parsed;
			// Text without a zone is taken as UTC, and any parsed time is converted to UTC.
			if (!DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out parsed)) return false;
			result = parsed;
			return true;
		}

		public static DateTime TryParseUtcDateTime(string value, DateTime defaultValue)
		{
			TryParseUtcDateTime(value, ref defaultValue);
			return defaultValue;
		}

		public static string ToUtcString(DateTime value)
		{
			return value.ToUniversalTime().ToString(UtcFormat, CultureInfo.InvariantCulture);
		}

		public static Array ToArray(ICollection collection, Type elementType)
		{
			var array = Array.CreateInstance(elementType, collection.Count);
			collection.CopyTo(array, 0);
			return array;
		}

		public static T[] ToArray<T>(ICollection collection)
		{
			return (T[])ToArray(collection, typeof(T));
		}

		/// <summary>
		/// Joins the values with the separator, an empty or null value standing as the given text.
		/// </summary>
		public static string Join(string separator, string empty, params object[] values)
		{
			return string.Join(separator, values.Select(v => v == null || v.ToString().Length == 0 ? empty : v.ToString()));
		}

		public static string Join(string separator, IEnumerable values)
		{
			return string.Join(separator, Enumerable.Cast<object>(values));
		}

		public static IPAddress GetNetworkAddress(IPAddress address, IPAddress subnetMask)
		{
			var bytes = address.GetAddressBytes();
			var mask = subnetMask.GetAddressBytes();
			return new IPAddress(bytes.Select((b, i) => (byte)(b & mask[i])).ToArray());
		}

		public static IPAddress GetBroadcastAddress(IPAddress address, IPAddress subnetMask)
		{
			var bytes = address.GetAddressBytes();
			var mask = subnetMask.GetAddressBytes();
			return new IPAddress(bytes.Select((b, i) => (byte)(b | ~mask[i])).ToArray());
		}

		public static string ConvertLineBreaks(string text)
		{
			return Regex.Replace(text ?? string.Empty, "\r\n|\r|\n", Environment.NewLine);
		}

		public static string RegexReplace(string input, string pattern, string replacement)
		{
			return Regex.Replace(input, pattern, replacement);
		}

		public static void WriteStringToFile(string text, string fileName)
		{
			File.WriteAllText(fileName, text);
		}

		public static void WriteStreamToFile(Stream stream, string fileName)
		{
			using (var file = File.Create(fileName))
				stream.CopyTo(file);
		}

		public static bool IsValidFileName(string name)
		{
			return !string.IsNullOrEmpty(name) && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
		}

		/// <summary>
		/// Opens a document, folder or address with the desktop's handler, or runs a command line
		/// (through the shell where not on Windows).
		/// </summary>
		public static Process StartProcess(string target)
		{
			if (IsWindows) return Process.Start(target);
			Uri uri;
			// Existing paths and absolute non-file URIs go to xdg-open in quotes; anything else is
			// run as a shell command line.
			if (Directory.Exists(target) || File.Exists(target) || (Uri.TryCreate(target, UriKind.Absolute, out uri) && !uri.IsFile))
				return StartProcess("xdg-open", "\"" + target + "\"");
			// Backslashes are doubled before double quotes are escaped, so the backslashes added
			// for quotes are not doubled again.
			return StartProcess("/bin/sh", "-c \"" + target.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"");
		}

		public static Process StartProcess(string fileName, string arguments)
		{
			// The shell is used to start the file only on Windows; elsewhere the file is started
			// directly.
			return Process.Start(new ProcessStartInfo(fileName, arguments) { UseShellExecute = IsWindows });
		}
	}
}
