using System;
using System.Reactive.Concurrency;
using System.Windows.Forms;

namespace System.Reactive.Linq;

/// <summary>
/// Provides a set of extension methods for controls.
/// </summary>
public static class ControlObservable
{
    /// <summary>
    /// Returns an observable sequence where the subscription and unsubscription calls
    /// are scheduled to the current control.
    /// </summary>
    /// <typeparam name="TSource">The type of the elements in the source sequence.</typeparam>
    /// <param name="source">Source sequence to invoke subscription actions on asynchronously.</param>
    /// <param name="control">Scheduler to perform subscription and unsubscription actions on.</param>
    /// <returns>The source sequence whose subscription and unsubscription happen on the specified control.</returns>
    public static IObservable<TSource> SubscribeOn<TSource>(this IObservable<TSource> source, Control control)
    {
        // Null arguments are rejected here, at the call, rather than at subscription time.
        if (source == null)
        {
            throw new ArgumentNullException("source");
        }
        if (control == null)
        {
            throw new ArgumentNullException("control");
        }
        // Subscribe and dispose run on the control's thread through a ControlScheduler; item
        // delivery stays on the source's thread.
        return System.Reactive.Concurrency.Synchronization.SubscribeOn(source, new ControlScheduler(control));
    }

    /// <summary>
    /// Wraps the source sequence in order to run its observer callbacks on the specified control.
    /// </summary>
    /// <typeparam name="TSource">The type of the elements in the source sequence.</typeparam>
    /// <param name="source">Source sequence.</param>
    /// <param name="control">Scheduler to notify observers on.</param>
    /// <returns>The source sequence whose observations happen on the specified control.</returns>
    public static IObservable<TSource> ObserveOn<TSource>(this IObservable<TSource> source, Control control)
    {
        if (source == null)
        {
            throw new ArgumentNullException("source");
        }
        if (control == null)
        {
            throw new ArgumentNullException("control");
        }
        // Each OnNext, OnError and OnCompleted is marshalled to the control's thread, so observers
        // can touch the control directly.
        return System.Reactive.Concurrency.Synchronization.ObserveOn(source, new ControlScheduler(control));
    }
}
