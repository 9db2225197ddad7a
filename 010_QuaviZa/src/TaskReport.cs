/*
 * Wraps task outcomes as success-or-error reports and lets them be chained with LINQ query syntax
 * through the SelectMany overloads. A Success carries one result and an empty log; an Error
 * carries only messages. Chaining stops at the first failed single report, while the collection
 * overloads run every item and merge all failure logs into one Unit report.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using Renvetec.Core;

namespace QuaviZa
{
    public static class TaskReport
    {
        public static ITaskReport<T> ToErrorReport<T>(this string errorMessage)
        {
            return new Error<T>(new[] { errorMessage });
        }

        public static ITaskReport<T> ToErrorReport<T>(this IEnumerable<string> errorMessages)
        {
            return new Error<T>(errorMessages);
        }

        /// <summary>
        /// The type's default counts as failure: 0.ToTaskReport("missing {0}", "id") yields an
        /// error logged "missing id", as would a null reference; any other value succeeds.
        /// </summary>
        public static ITaskReport<T> ToTaskReport<T>(this T value, string errorFormat, params object[] args)
        {
            return Equals(value, default(T)) ? (ITaskReport<T>)new Error<T>(new[] { string.Format(errorFormat, args) }) : new Success<T>(value);
        }

        public static ITaskReport<T> ToTaskReport<T>([NotNull] this T value)
        {
            return new Success<T>(value);
        }

        public static ITaskReport<Unit> ToUnitTaskReport<TDontCare>(this ITaskReport<TDontCare> value)
        {
            return value.IsSuccessful ? ToTaskReport(Unit.Default) : new Error<Unit>(value.Log);
        }

        /// <summary>
        /// k is called only on success; a failure is copied into a new error of the target type, so
        /// later steps are skipped.
        /// </summary>
        public static ITaskReport<U> SelectMany<T, U>(this ITaskReport<T> value, Func<T, ITaskReport<U>> k)
        {
            return value.IsSuccessful ? k(value.Result) : value.Log.ToErrorReport<U>();
        }

        /// <summary>
        /// Unlike the single-report bind, a failed item does not stop the rest; resultSelector runs
        /// for every element once the merge enumerates them.
        /// </summary>
        public static ITaskReport<Unit> SelectMany<TSource, TCollection, TResult>(this ITaskReport<TSource> source, Func<TSource, IEnumerable<TCollection>> collectionSelector, Func<TSource, TCollection, ITaskReport<TResult>> resultSelector)
        {
            if (!source.IsSuccessful)
                return source.ToUnitTaskReport();

            var result = source.Result;
            var collection = collectionSelector(result);
            var taskReports = collection.Select(u => resultSelector(result, u));
            return taskReports.ToUnitTaskReport();
        }

        public static ITaskReport<Unit> ToUnitTaskReport<TDontCare>(this IEnumerable<ITaskReport<TDontCare>> taskReports)
        {
            // Succeeds when no report failed, including for an empty sequence; reports whose
            // failures log one and two messages give one error with three messages in order.
            var errorReport = ToTaskReport(Unit.Default);
            var log =
                taskReports.Where(res => !res.IsSuccessful).SelectMany(x => x.Log).ToArray();
            return log.Length == 0 ? errorReport : log.ToErrorReport<Unit>();
        }

        public static ITaskReport<TResult> SelectMany<TSource, U, TResult>(this ITaskReport<TSource> value, Func<TSource, ITaskReport<U>> k, Func<TSource, U, TResult> m)
        {
            // Binds k, then maps the pair through m into a success; a failure of value or of k's
            // report passes its log through.
            return value.SelectMany(t => k(t).SelectMany(u => ToTaskReport(m(t, u))));
        }

        /// <summary>
        /// Same merging as the enumerable ToUnitTaskReport, applied after running selector on each
        /// source item.
        /// </summary>
        public static ITaskReport<Unit> SelectMany<TSource>(this IEnumerable<TSource> source, Func<TSource, ITaskReport<Unit>> selector)
        {
            var errorReport = ToTaskReport(Unit.Default);

            var log =
                source.Select(selector).Where(res => !res.IsSuccessful).SelectMany(x => x.Log).ToArray();

            return log.Length == 0 ? errorReport : log.ToErrorReport<Unit>();
        }

        class Success<T> : ITaskReport<T>, IEnumerable<T>
        {
            public Success(T result)
            {
                Result = result;
            }

            public bool IsSuccessful { get { return true; } }
            public string[] Log { get { return new string[0]; } }

            public T Result { get; private set; }
            /// <summary>
            /// Yields the single result, so a report acts as a one-item sequence; Error yields
            /// nothing.
            /// </summary>
            public IEnumerator<T> GetEnumerator() { yield return Result; }
            IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
        }

        class Error<T> : ITaskReport<T>, IEnumerable<T>
        {
            public Error(IEnumerable<string> errorMessages)
            {
                Log = errorMessages.ToArray();
            }

            public bool IsSuccessful { get { return false; } }
            public string[] Log { get; private set; }

            public T Result
            {
                // Reading the result of a failed report always throws, so callers must check
                // IsSuccessful first.
                get { throw new InvalidOperationException(); }
            }

            public IEnumerator<T> GetEnumerator() { yield break; }
            IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
        }
    }
}
