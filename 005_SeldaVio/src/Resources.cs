using System.IO;
using System.Reflection;

namespace SeldaVio
{
	internal static class Resources
	{
		/// <summary>
		/// Names are relative to the assembly name, e.g. "a.xml" becomes "SeldaVio.a.xml" when the
		/// assembly is SeldaVio.
		/// </summary>
		public static Stream GetEmbeddedStream(string resourceName)
		{
			Assembly asm = Assembly.GetExecutingAssembly();
			string root = asm.GetName().Name;
			return asm.GetManifestResourceStream(root + "." + resourceName);
		}

		public static string GetEmbeddedText(string resourceName)
		{
			// A missing resource yields a null stream, which the StreamReader constructor rejects.
			using (var sr = new StreamReader(GetEmbeddedStream(resourceName)))
			{
				return sr.ReadToEnd();
			}
		}
	}
}
