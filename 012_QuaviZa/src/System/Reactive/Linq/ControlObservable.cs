using System.Reactive.Concurrency;
using System.Windows.Forms;

namespace System.Reactive.Linq
{
    /// <summary>
    ///     Provides set of methods for Subscribing and
    ///     observing under reactive extensions
    /// </summary>
    public static class ControlObservable
    {
        /// <summary>
        ///     Subscribe the source observable on control specified
        /// </summary>
        /// <typeparam name="TSource">Type of source observable</typeparam>
        /// <param name="source">Source observable</param>
        /// <param name="control">Control to which subscribe needs to be done</param>
        /// <returns>Observable</returns>
        public static IObservable<TSource> SubscribeOn<TSource>(this IObservable<TSource> source, Control control)
        {
            if (source == null)
            {
                throw new ArgumentNullException("source");
            }
            if (control == null)
            {
                throw new ArgumentNullException("control");
            }
            // Only subscription and disposal move to the control's thread. Notifications stay on
            // the source's thread.
            return source.SubscribeOn(new ControlScheduler(control));
        }

        /// <summary>
        ///     Observe the source observable on control specified
        /// </summary>
        /// <typeparam name="TSource">Type of source observable</typeparam>
        /// <param name="source">Source observable</param>
        /// <param name="control">Control on which observe needs to be done</param>
        /// <returns>Observable</returns>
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
            // Notifications are delivered on the control's UI thread.
            return source.ObserveOn(new ControlScheduler(control));
        }
    }
}
