using System;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;

namespace SeldaVio
{
	/// <summary>
	/// Builds Uris whose escaped dots and slashes stay escaped. The NSM REST paths carry UDNs and
	/// service ids with '/' sent as "%2f" (".../devices/uuid:x%2f1/attributes/record"); .NET 4.0
	/// unescapes "%2f" and "%2e" in the path and then compresses "./" and "../" segments, which
	/// sends the request to another resource. .NET 4.5 and later and Mono keep "%2f" as it is.
	/// </summary>
	public static class UriHacks
	{
		private static readonly string[] EscapedDotsAndSlashes = { "%2f", "%5c", "%2e" };

		/// <summary>
		/// A Uri for url that sends the path and query as written. Where the framework's Uri
		/// already does so it is returned unchanged; otherwise the Uri is told that its path and
		/// query are canonical already (its private flags), so they are not unescaped. If that
		/// cannot be done the plain Uri is returned.
		/// </summary>
		public static Uri GetUnescapedDotsAndSlashesUri(string url)
		{
			Uri uri = new Uri(url);
			if (KeepsEscapes(uri)) return uri;

			try
			{
				FieldInfo flagsField = typeof(Uri).GetField("m_Flags", BindingFlags.Instance | BindingFlags.NonPublic);
				if (flagsField == null || !flagsField.FieldType.IsEnum) return uri;

				ulong notCanonical = GetFlag(flagsField.FieldType, "PathNotCanonical") | GetFlag(flagsField.FieldType, "QueryNotCanonical");
				if (notCanonical == 0) return uri;

				// KeepsEscapes has read PathAndQuery, so the Uri has parsed itself and its flags
				// are set before they are changed.
				ulong flags = Convert.ToUInt64(flagsField.GetValue(uri), CultureInfo.InvariantCulture);
				flagsField.SetValue(uri, Enum.ToObject(flagsField.FieldType, flags & ~notCanonical));

				if (!KeepsEscapes(uri))
					Trace.TraceWarning("UriHacks: '{0}' is still sent as '{1}'.", url, uri.PathAndQuery);
			}
			catch (Exception ex)
			{
				if (ex is OutOfMemoryException) throw;
				Trace.TraceWarning("UriHacks: cannot keep the escapes of '{0}': {1}", url, ex.Message);
			}

			return uri;
		}

		private static ulong GetFlag(Type flagsType, string name)
		{
			if (!Enum.IsDefined(flagsType, name)) return 0;
			return Convert.ToUInt64(Enum.Parse(flagsType, name), CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// True when the Uri sends as many escaped dots and slashes as the text it was made from.
		/// PathAndQuery is built anew on each read (AbsoluteUri is cached), so it shows the flags
		/// in force now.
		/// </summary>
		private static bool KeepsEscapes(Uri uri)
		{
			foreach (string escape in EscapedDotsAndSlashes)
			{
				if (Count(uri.OriginalString, escape) != Count(uri.PathAndQuery, escape)) return false;
			}
			return true;
		}

		private static int Count(string text, string value)
		{
			int count = 0;
			int index = 0;
			while ((index = text.IndexOf(value, index, StringComparison.OrdinalIgnoreCase)) >= 0)
			{
				count++;
				index += value.Length;
			}
			return count;
		}
	}
}
