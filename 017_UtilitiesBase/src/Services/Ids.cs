using System.Threading;

namespace UtilitiesBase
{
	/// <summary>
	/// Hands out ids that are unique within the process, counting up from 1.
	/// </summary>
	public static class Ids
	{
		private static long _last;

		public static long Next()
		{
			return Interlocked.Increment(ref _last);
		}
	}
}
