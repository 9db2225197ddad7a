using SeldaVio.Renvetec;

namespace QuaviZa
{
	internal static class DiacapCompliance
	{
		/// <summary>
		/// Whether the device meets DIACAP. Nothing the program reads from a device tells this, so
		/// it is unknown (null), which the system report's caption-less column shows as blank.
		/// </summary>
		public static bool? IsDiacapCompliant(this RenvetecDevice device)
		{
			return null;
		}
	}
}
