/*
 * Times a piece of work and logs the elapsed time through System.Diagnostics.Trace. The core
 * overloads start a Stopwatch and return a disposable that logs the formatted elapsed value when
 * disposed. The other overloads wrap a delegate in a using block so the timing covers just that
 * call.
 */
using System;
using System.Diagnostics;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Concurrency;
using System.Reactive;
using System.Reactive.Disposables;

namespace Renvetec.Core
{
	public class Helper
	{
		public static IDisposable Trace(string task)
		{
			return Trace(elapsed => string.Format("{0} took {1}ms", task, elapsed));
		}

		public static IDisposable Trace(Func<long , string> elapsedString)
		{
			var sw = new Stopwatch();
			sw.Start();
			// The stopwatch is never stopped, so the logged value is the time elapsed at disposal.
			return Disposable.Create(() => System.Diagnostics.Trace.TraceInformation(elapsedString(sw.ElapsedMilliseconds)));
		}

		public static IDisposable TraceTicks(Func<long, string> elapsedString)
		{
			var sw = new Stopwatch();
			sw.Start();
			// These are raw Stopwatch ticks, scaled by Stopwatch.Frequency, not TimeSpan ticks.
			return Disposable.Create(() => System.Diagnostics.Trace.TraceInformation(elapsedString(sw.ElapsedTicks)));
		}

		public static T Trace<T>(Func<long , string> elapsedString, Func<T> func)
		{
			// The using block disposes in a finally, so the time is logged even if func throws.
			using (Trace(elapsedString))
				return func();
		}
		
		public static void Trace(Func<long, string> elapsedString, Action action)
		{
			using (Trace(elapsedString))
				action();
		}		

		public static T TraceItems<T>(string task, string item, int count, Func<T> func)
		{
			// Example: 500ms over 4 items averages 125ms. A count of zero gives Infinity, or NaN
			// when ms is also zero.
			using (Trace(ms => string.Format("{0} {1} {2} took {3}ms, avg: {4}ms", item, count, task, ms, (double) ms / (double) count)))
				return func();
		}

		public static void TraceItems(string task, string item, int count, Action action)
		{
			using (Trace(ms => string.Format("{0} {1} {2} took {3}ms, avg: {4}ms", item, count, task, ms, (double)ms / (double)count)))
				action();
		}
		
		public static T Trace<T>(string task, Func<T> func)
		{
			using (Trace(task))
				return func();
		}
		
		public static void Trace(string task, Action action)
		{
			using (Trace(task))
				action();
		}	
	}
}
