using System;
using System.Threading;

namespace Renvetec.Threading
{
	public static class ThreadHelper
	{
		/// <summary>
		/// Waits on syncRoot, which the caller holds, until the condition is true; whoever changes
		/// what the condition reads pulses syncRoot.
		/// </summary>
		public static void ConditionalWait(object syncRoot, WaitConditionMethod condition)
		{
			while (!condition())
				Monitor.Wait(syncRoot);
		}

		/// <summary>
		/// As above, giving up after the timeout; returns whether the condition became true.
		/// </summary>
		public static bool ConditionalWait(object syncRoot, WaitConditionMethod condition, TimeSpan timeout)
		{
			var deadline = DateTime.UtcNow + timeout;
			while (!condition())
			{
				var left = deadline - DateTime.UtcNow;
				if (left <= TimeSpan.Zero) return false;
				Monitor.Wait(syncRoot, left);
			}
			return true;
		}
	}
}
