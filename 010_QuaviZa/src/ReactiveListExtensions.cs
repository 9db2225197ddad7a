/*
 * Merges two observables of any element types into one Unit stream that ticks whenever either
 * source emits, discarding the values.
 */
using System;
using System.Reactive;
using System.Reactive.Linq;

namespace QuaviZa
{
    internal static class ReactiveListExtensions
    {
        public static IObservable<Unit> MergeUnit<TDontCare, TDontCare2>(this IObservable<TDontCare> obs, IObservable<TDontCare2> obs2)
        {
            var unitObs = obs.Select(x => Unit.Default);
            var unitObs2 = obs2.Select(x => Unit.Default);
            return unitObs.Merge(unitObs2);
        }
    }
}
