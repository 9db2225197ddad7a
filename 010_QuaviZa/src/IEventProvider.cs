using System;
using System.Threading.Tasks;

namespace QuaviZa
{
   /// <summary>
   /// Supplies the events a schedule can be triggered by and pushes notifications when that set
   /// changes.
   /// </summary>
   public interface IEventProvider
   {
      /// <summary>
      /// returns available events, may be empty
      /// </summary>
      Task<EventSource[]> GetEventsAsync();

      /// <summary>
      /// Returns a single event
      /// </summary>
      EventSource GetEventByUri(string eventUri);

      /// <summary>
      /// An event has been added, removed or changed
      /// </summary>
      IObservable<EventSourceNotification> Changed { get; }
   }
}
