using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Threading;
using System.IO.Pipes;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Security.Principal;
using System.Text;

namespace Renvetec.Core
{
	/// <summary>
	/// Null-safe access, stream reading, timing, tree walking, IP ranges, epoch conversion, locking
	/// and sequence helpers.
	/// </summary>
	public static class Extensions
	{
		/// <summary>
		/// Does a null-safe cast and execution of an object.
		/// </summary>
		/// <returns>The result of the expression on the object, or <c>null</c> if <paramref name="o"/> is <c>null</c>.</returns>
		/// <typeparam name="TObject">Type of the object.</typeparam>
		/// <typeparam name="TResult">Type of the result of the expression.</typeparam>
		/// <param name="o">The object to run the expression on.</param>
		/// <param name="action">The expression to run on <paramref name="o"/>.</param>
		public static TResult Try<TObject, TResult>(this TObject o, Func<TObject, TResult> action)
			where TObject : class
			where TResult : class
		{
			// The action is never called for a null object.
			return o == null ? null : action(o);
		}
		
		/// <summary>
		/// Does a null-safe cast and execution of an object.
		/// </summary>
		/// <returns>The result of the expression on the object, or <c>null</c> if <paramref name="o"/> is <c>null</c>.</returns>
		/// <typeparam name="TObject">Type of the object.</typeparam>
		/// <typeparam name="TResult">Type of the result of the expression.</typeparam>
		/// <param name="o">The object to run the expression on.</param>
		/// <param name="action">The expression to run on <paramref name="o"/>.</param>
		public static TResult? Try2<TObject, TResult>(this TObject o, Func<TObject, TResult> action)
			where TObject : class
			where TResult : struct
		{
			return o == null ? null : (TResult?)action(o);
		}
		
		/// <summary>
		/// Convenience method for casting shortly before using it
		/// </summary>
		/// <typeparam name="T">The type to cast into.</typeparam>
		/// <param name="o">The object to be typecasted.</param>
		public static T Cast<T>(this object o)
		{
			// A mismatched type throws InvalidCastException, and a null into a value type throws
			// NullReferenceException.
			return (T)o;
		}
		
		/// <summary>
		/// Reads data from a TextReader until a certain condition is met.
		/// </summary>
		/// <param name="reader">The TextReader reading the stream.</param>
		/// <param name="predicate">Returns true when reading shall stop, or receives -1 when no more data is available. Excludes this character.</param>
		/// <returns>The string built from reading data until the end condition is met.</returns>
		public static string ReadUntil(this TextReader reader, Predicate<int> predicate)
		{
			StringBuilder sb = new StringBuilder();
			while (true) {
				// The predicate runs before the end check, so it must accept -1; the stopping
				// character is peeked, never consumed.
				int c = reader.Peek();
				if (predicate(c) || c == -1)
					return sb.ToString();
				sb.Append((char)reader.Read());
			}
		}
		
		/// <summary>
		/// Increase the reader's position by one and returns the next character.
		/// </summary>
		/// <returns>The current character at the new position</returns>
		/// <param name="reader">The TextReader reading the stream.</param>
		public static int ReadAndPeek(this TextReader reader)
		{
			// The current character is discarded; the returned one stays unread and is -1 at the
			// end.
			reader.Read();
			return reader.Peek();
		}
		
		/// <summary>
		/// Reads data from a TextReader for as long as a certain condition is met.
		/// </summary>
		/// <param name="reader">The TextReader reading the stream.</param>
		/// <param name="predicate">Returns true when data should be read, returns false and stops reading when reading should stop. Reading also stops when no more data is available. Excludes this character.</param>
		/// <returns>The string built from reading data until the end condition is met.</returns>
		public static string ReadWhile(this TextReader reader, Predicate<char> predicate)
		{
			StringBuilder sb = new StringBuilder();
			while (true) {
				int i = reader.Peek();
				// End of data is checked before the cast, so the predicate never sees -1.
				if (i == -1)
					return sb.ToString();
				char c = (char)i;
				if (predicate(c))
					sb.Append((char)reader.Read());
				else
					return sb.ToString();
			}
		}
		
		/// <summary>
		/// Skips the data in the reader until a certain condition is met.
		/// </summary>
		/// <param name="reader">The TextReader reading the stream.</param>
		/// <param name="predicate">Returns false when skipping shall stop. Skipping also stops when no more data is available. Excludes this character.</param>
		public static void SkipWhile(this TextReader reader, Predicate<int> predicate)
		{
			while (true) {
				int c = reader.Peek();
				
				if (c == -1) return;
				// The first rejected character is left in the reader.
				if (predicate(c)) reader.Read(); else return;
			}
		}

		/// <summary>
		/// Writes your string and the elapsed milliseconds to <see cref="Trace"/>, then restarts the stopwatch.
		/// </summary>
		/// <param name="sw">The Stopwatch unit.</param>
		/// <param name="s">The string to be written alongside diagnostics info</param>
		public static void Trace(this Stopwatch sw, string s)
		{
			System.Diagnostics.Trace.WriteLine(string.Format("'{0}' took {1}ms", s, sw.ElapsedMilliseconds));
			// Reset and Start, so each call reports the time since the previous call.
			sw.Reset(); sw.Start();
		}
		
		/// <summary>
		/// Recursively enumerates an item and returns all of its descendant items.
		/// </summary>
		/// <param name="tree">The item where to start the leveling process.</param>
		/// <param name="selector">Delegate returning all child item from an item who also have child items.</param>
		public static IEnumerable<TItem> RecursiveTreeEnumerator<TItem>(this TItem tree, Func<TItem, IEnumerable<TItem>> selector)
		{
			// Depth-first pre-order. The parent enumerator is pushed before descending so it
			// resumes after the child's subtree. The starting item itself is never yielded, and
			// the selector must return an empty sequence, not null, for leaves.
			var stack = new Stack<IEnumerator<TItem>>();
			stack.Push(selector(tree).GetEnumerator());
			IEnumerator<TItem> treeEnum;
			do {
				treeEnum = stack.Pop();
				while (treeEnum.MoveNext()) {
					yield return treeEnum.Current;
					stack.Push(treeEnum);
					treeEnum = selector(treeEnum.Current).GetEnumerator();
				}
			} while (stack.Count > 0);
		}
		
		/// <summary>
		/// Finds an item in the list that matches the predicate.
		/// Creates a new item by calling the <paramref name="activator"/> if one couldn't be found.
		/// </summary>
		/// <param name="list">The list to search.</param>
		/// <param name="where">Will be called to see if an item matches the criteria.</param>
		/// <param name="activator">Will be called to create a new item if none matches the predicate.</param>
		public static T FindOrInsert<T>(this IList<T> list, Func<T, bool> where, Func<T> activator)
		{
			T val = list.FirstOrDefault(where);
			// Only a non-null result counts as found; a matching element equal to null is treated
			// as absent and a new item is appended.
			if (!Equals(val, null))
				return val;

			val = activator();
			list.Add(val);
			return val;
		}

		/// <summary>
		/// Limits a value to a certain range by using <paramref name="min"/> and <paramref name="max"/>.
		/// If <paramref name="value"/> is between the two, it returns <paramref name="value"/>, otherwise <paramref name="min"/> or <paramref name="max"/>, depending on whether value is smaller than that.
		/// NOTE: There's no check whether min is actually smaller than max.
		/// </summary>
		/// <param name="value">The value to limit.</param>
		/// <param name="min">The minimum value.</param>
		/// <param name="max">The maximum value.</param>
		public static int LimitToRange(this int value, int min, int max)
		{
			// If min > max, min wins. Examples: (5, 0, 3) gives 3 and (-2, 0, 3) gives 0.
			return Math.Max(min, Math.Min(max, value));
		}
		
		/// <summary>
		/// See other LimitToRange
		/// </summary>
		public static long LimitToRange(this long value, long min, long max)
		{
			return Math.Max(min, Math.Min(max, value));
		}

		/// <summary>
		/// Returns all IP addresses between start and end (inclusive).
		/// </summary>
		public static IEnumerable<IPAddress> To(this IPAddress start, IPAddress end)
		{
			var startBytes = start.GetAddressBytes();
			var endBytes = end.GetAddressBytes();

			int len = startBytes.Length;

			// An IPv4 start with an IPv6 end yields nothing.
			if (len != endBytes.Length)
				yield break;

			yield return start;

			while (true)
			{
				int i = len - 1;
				while (startBytes[i] == 0xFF)
				{
					startBytes[i] = 0; // this will overflow
					i -= 1;
					if (i == -1) yield break; // that was the last one
				}
				startBytes[i] += 1; // add to the last byte

				// start + 1 may reach further. abort if we did reach further
				for (i = 0; i < len && startBytes[i] == endBytes[i]; i++);
				if (i == len)
				{
					// Reaching end exactly yields it, making the range inclusive.
					yield return new IPAddress(startBytes);
					yield break;
				}
				if (startBytes[i] > endBytes[i]) yield break;

				yield return new IPAddress(startBytes);
			}
		}
		
		/// <summary>
		/// Returns an enumeration that uses a specific level of parallelism when iterated.
		/// </summary>
		/// <param name="maxDegreeOfParallelism">The maximum number of concurrent tasks</param>
		public static ParallelQuery<T> AsParallel<T>(this IEnumerable<T> enumerable, int maxDegreeOfParallelism)
		{
			// The degree must be at least 1, or PLINQ throws.
			return enumerable.AsParallel().WithDegreeOfParallelism(maxDegreeOfParallelism);
		}
		
		public static DateTime FromEpochLocal(this long epoch)
		{
		    return epoch.FromEpoch().ToLocalTime();
		}

		public static DateTime FromEpoch(this long epoch)
		{
		    try
            {
		        // Milliseconds since the Unix epoch in UTC, so 86400000 is one day after it.
		        // Out-of-range values throw ArgumentOutOfRangeException, an ArgumentException, and
		        // are rethrown as InvalidDataException.
		        return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(epoch);
		    }
		    catch (ArgumentException ex)
		    {
		        throw new InvalidDataException("Invalid timestamp", ex);
		    }
		}
		
		public static long ToEpoch(this DateTime time)
		{
			// A time with Unspecified kind is treated as local by ToUniversalTime. The cast
			// truncates toward zero: 1.5 s after the epoch gives 1500.
			return (long)time.ToUniversalTime().Subtract(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
		}
		
		/// <summary>
		/// Converts a DateTime to a unix timestamp (seconds since 1970/01/01) 
		/// </summary>
		/// <param name="time">the date to be converted</param>
		/// <returns>a unix timestamp (seconds since 1970/01/01)</returns>
		public static long ToEpochSeconds(this DateTime time)
		{
			// Truncates: 1999 ms after the epoch gives 1.
			return (long)time.ToUniversalTime().Subtract(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
		}
		
		/// <summary>
		/// Shuffles the elements of a sequence and returns the shuffled sequence.
		/// The shuffled order is random.
		/// </summary>
		public static IEnumerable<T> Shuffle<T>(this IEnumerable<T> source)
		{
			// This method is an iterator, so the null check runs on the first MoveNext, not at the
			// call.
			if (source == null)
				throw new ArgumentNullException("source");
			
			Random rng = new Random();
			
			var ls = source.ToList();
			for (int i = 0; i < ls.Count; i++) {
				// Lazy Fisher-Yates: pick from the unvisited tail, then move the element at i into
				// the picked slot. Example with [a,b,c], i=0, j=2: yields c and leaves [_,b,a].
				var j = rng.Next(i, ls.Count);
				yield return ls[j];
				ls[j] = ls[i];
			}
		}
		
		public static IDisposable GetReadLock(this ReaderWriterLockSlim lockObject)
		{
			lockObject.EnterReadLock();
			// The lock is held until the result is disposed, so use it in a using block.
			// ReaderWriterLockSlim requires the exit on the acquiring thread.
			return Disposable.Create(lockObject.ExitReadLock);
		}
		
		public static IDisposable GetWriteLock(this ReaderWriterLockSlim lockObject)
		{
			lockObject.EnterWriteLock();
			return Disposable.Create(lockObject.ExitWriteLock);
		}

		/// <summary>
		/// Returns a formatted exception with all its InnerExceptions.
		/// </summary>
		/// <param name="message">Additional message to add (if null or empty, nothing will be added)</param>
		public static string GetFormattedException(this Exception ex, string message = null, Func<Exception, string> messageFormatter = null)
		{
			// The default ToString already includes inner exceptions, so those appear inside each
			// entry as well.
			Func<Exception, string> msgFormatter = messageFormatter ?? (exception => exception.ToString());

			var builder = new StringBuilder();
			if (!string.IsNullOrEmpty(message))
			{
				builder.AppendLine(message);
				builder.AppendLine();
			}

			while (true)
			{
				builder.AppendLine(msgFormatter(ex));

				// Insert inner exceptions of AggregateException
				if (ex is AggregateException)
				{
					var aex = ex as AggregateException;

					if (aex.InnerExceptions != null)
					{
						// Every member of an AggregateException is listed, each after a separator.
						foreach (var innerEx in aex.InnerExceptions)
						{
							ex = ex.InnerException ?? ex;
							builder.AppendLine("===========================================");
							builder.AppendLine("Inner Exception: ");
							builder.AppendLine(msgFormatter(innerEx));
						}
					}
				}

				if (ex.InnerException == null)
					break;

				ex = ex.InnerException;
				builder.AppendLine("===========================================");
				builder.AppendLine("Inner Exception: ");
			}

			var str = builder.ToString();

			return str;
		}
		

		/// <summary>
		/// Creates an address string with proper bracketing for specific AddressFamilies.
		/// </summary>
		public static string FormatHostName(this IPAddress addr)
		{
			switch (addr.AddressFamily)
			{
				case AddressFamily.InterNetworkV6:
					return $"[{addr}]";

				case AddressFamily.InterNetwork:
					return addr.ToString();

				default:
					// Only IPv4 and IPv6 are accepted.
					throw new ArgumentException("Unsupported address family: " + addr.AddressFamily);
			}
		}

		/// <summary>
		/// Creates an address string with proper bracketing for specific AddressFamilies including a port.
		/// </summary>
		public static string FormatHostName(this IPEndPoint ep)
		{
			return ep.Address.FormatHostName() + ":" + ep.Port;
		}

		/// <summary>
		/// Returns the minimum value of a given selector function over a sequence of values.
		/// </summary>
		/// <typeparam name="TKey">The type of the values selected upon</typeparam>
		/// <typeparam name="TSource">The type of the values in the source</typeparam>
		/// <param name="source"><see cref="IEnumerable{T}"/> to find the minimum value of</param>
		/// <param name="selector">Function to pick the values to compare with</param>
		/// <returns>The value that has the minimum value when the selector is applied to it. Uses default comparer.</returns>
		public static TSource MinBy<TSource, TKey>(this IEnumerable<TSource> source, Func<TSource, TKey> selector)
		{
			return source.MinBy(selector, Comparer<TKey>.Default);
		}

		/// <summary>
		/// Returns the minimum value of a given selector function over a sequence of values.
		/// </summary>
		/// <typeparam name="TKey">The type of the values selected upon</typeparam>
		/// <typeparam name="TSource">The type of the values in the source</typeparam>
		/// <param name="source"><see cref="IEnumerable{T}"/> to find the minimum value of</param>
		/// <param name="selector">Function to pick the values to compare with</param>
		/// <param name="comparer">Comparer to compare values returned by the <paramref name="selector"/> with</param>
		/// <returns>The value that has the minimum value when the selector is applied to it. Uses the supplied comparer.</returns>
		public static TSource MinBy<TSource, TKey>(this IEnumerable<TSource> source, Func<TSource, TKey> selector, IComparer<TKey> comparer)
		{
			if (source == null) throw new ArgumentNullException("source");
			if (selector == null) throw new ArgumentNullException("selector");
			if (comparer == null) throw new ArgumentNullException("comparer");

			using (IEnumerator<TSource> sourceIterator = source.GetEnumerator())
			{
				if (!sourceIterator.MoveNext())
				{
					// An empty sequence throws, as Enumerable.Min does.
					throw new InvalidOperationException("Sequence contains no elements");
				}
				TSource min = sourceIterator.Current;
				TKey minKey = selector(min);
				while (sourceIterator.MoveNext())
				{
					TSource candidate = sourceIterator.Current;
					TKey candidateProjected = selector(candidate);
					// Strict less-than, so on ties the earliest element is kept.
					if (comparer.Compare(candidateProjected, minKey) < 0)
					{
						min = candidate;
						minKey = candidateProjected;
					}
				}
				return min;
			}
		}

		/// <summary>
		/// Merges elements in a sequence using the equality comparer from <paramref name="ec"/> with <paramref name="merge"/>.
		/// </summary>
		public static IEnumerable<T> MergeIf<T>(this IEnumerable<T> input, IEqualityComparer<T> ec, Func<T, T, T> merge)
			where T : class
		{
			return input.MergeIf(ec.Equals, merge);
		}

		/// <summary>
		/// Merges elements in a sequence using <paramref name="compare"/> and <paramref name="merge"/>.
		/// </summary>
		public static IEnumerable<T> MergeIf<T>(this IEnumerable<T> input, Func<T, T, bool> compare, Func<T, T, T> merge)
			where T : class
		{
			// Only adjacent elements merge. compare sees the accumulated result as its first
			// argument, and equal but non-adjacent elements stay separate.
			T last = null, cur = null;
			using (var enumerator = input.GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					cur = enumerator.Current;
					if (last == null)
						last = cur;
					else if (compare(last, cur))
						last = merge(last, cur);
					else
					{
						yield return last;
						last = cur;
					}
				}
			}

			// An empty input yields nothing.
			if (last != null)
				yield return last;
		}
	}
}
