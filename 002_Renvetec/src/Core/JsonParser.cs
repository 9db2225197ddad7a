using System;
using System.IO;
using System.Web.Script.Serialization;

namespace Renvetec.Core
{
	/// <summary>
	/// Reads JSON text into plain objects, as the framework's JavaScriptSerializer does: an object
	/// becomes a Dictionary&lt;string, object&gt;, an array an object[].
	/// </summary>
	public static class Json
	{
		/// <summary>
		/// Parses one JSON value from reader.
		/// </summary>
		/// <exception cref="InvalidDataException">The text is not valid JSON.</exception>
		public static object Parse(TextReader reader)
		{
			try
			{
				return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(reader.ReadToEnd());
			}
			catch (Exception ex) when (ex is ArgumentException || ex is InvalidOperationException)
			{
				throw new InvalidDataException("The text is not valid JSON: " + ex.Message, ex);
			}
		}
	}
}
