using System.Linq;

namespace UtilitiesBase
{
	internal static class ArrayExtensions
	{
		/// <summary>
		/// A copy without the null and empty items, in the same order.
		/// </summary>
		public static string[] RemoveNullOrEmpty(this string[] items)
		{
			return items.Where(item => !string.IsNullOrEmpty(item)).ToArray();
		}
	}
}
