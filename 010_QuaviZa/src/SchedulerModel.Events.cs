/*
 * EventProvider turns device-list changes into notifications about individual services, and it
 * also answers queries for them. Each device is flattened, together with the devices nested under
 * it, into one EventSource record per service. Added and Removed devices produce one notification
 * per record. Cleared produces one notification with no source. Notifications go out through a
 * lazily created subject, so nothing is published until some caller has read Changed.
 * GetEventsAsync and GetEventByUri use the same flattening to read the current device list.
 * EventSource compares by value over its four strings.
 */
using System;
using System.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using SeldaVio;
using SeldaVio.Renvetec;
using Renvetec.Core;
using Renvetec.UPnP;

namespace QuaviZa
{
    [UsedImplicitly]
    public class EventProvider : IEventProvider
    {
        private readonly IDeviceList _deviceList;
        /// <summary>
        /// The subject is created on the first read of Changed. Until then the OnNext overloads
        /// drop every notification rather than buffering it, and a Subject does not replay earlier
        /// values to later subscribers.
        /// </summary>
        private readonly Lazy<Subject<EventSourceNotification>> _changed = new Lazy<Subject<EventSourceNotification>>(() => new Subject<EventSourceNotification>());

        public EventProvider(IDeviceList deviceList)
        {
            _deviceList = deviceList;

            _deviceList.Changed.Subscribe(x =>
                                          {
                                              // Actions other than the three cases below produce
                                              // no notification.
                                              switch (x.Action)
                                              {
                                                  case DeviceListNotificationAction.Added:
                                                      OnNextForDevice(x, EventSourceAction.Added);
                                                      break;
                                                  case DeviceListNotificationAction.Removed:
                                                      OnNextForDevice(x, EventSourceAction.Removed);
                                                      break;
                                                  case DeviceListNotificationAction.Cleared:
                                                      // Cleared carries no device, so subscribers receive
                                                      // a single notification whose EventSource is null.
                                                      OnNext(EventSourceAction.Cleared);
                                                      break;
                                              }
                                          });
        }

        private void OnNextForDevice(DeviceListNotificationEventArgs x, EventSourceAction eventSourceAction)
        {
            var renvetecDevice = x.RenvetecDevice;
            // Each service becomes its own notification. For example, a root with two services and
            // a nested device with one service gives three Added notifications.
            var eventSourcesFromDevice = GetEventSourcesFromDevice(renvetecDevice);

            OnNext(eventSourceAction, eventSourcesFromDevice);
        }

        private static System.Collections.Generic.IEnumerable<EventSource> GetEventSourcesFromDevice(RenvetecDevice renvetecDevice)
        {
            var device = renvetecDevice.Device;
            // Walks the tree through Devices, so each record takes the name and UDN of the device
            // that owns the service, not those of the root.
            var eventSources = from d in device.RecursiveTreeEnumerator(x => x.Devices)
                               from s in d.Services
                               select new EventSource
                                      {
                                          Name = d.FriendlyName,
                                          DeviceUdn = d.UDN,
                                          ServiceId = s.ServiceId,
                                          ServiceType = s.ServiceType
                                      };
            // The query is deferred: each enumeration builds new EventSource objects, so callers
            // that compare them need the value Equals, not reference identity.
            return eventSources;
        }

        private void OnNext(EventSourceAction action, System.Collections.Generic.IEnumerable<EventSource> sources)
        {
            foreach (var source in sources)
                OnNext(action, source);
        }

        private void OnNext(EventSourceAction action, EventSource source)
        {
            // If nobody has read Changed yet, this returns without creating the subject.
            if (!_changed.IsValueCreated)
                return;

            var notification = new EventSourceNotification(source, action);
            _changed.Value.OnNext(notification);
        }

        private void OnNext(EventSourceAction action)
        {
            if (!_changed.IsValueCreated)
                return;

            _changed.Value.OnNext(new EventSourceNotification(null, action));
        }

        public Task<EventSource[]> GetEventsAsync()
        {
            return Task.Run(() =>
                            {
                                // Both ToArray calls force the device snapshot and the flattening
                                // to run inside the task, not later on the caller's thread.
                                var renvetecDevices = _deviceList.GetRenvetecDevices().ToArray();
                                var sources = from device in renvetecDevices
                                              from s in GetEventSourcesFromDevice(device)
                                              select s;

                                return sources.ToArray();
                            });
        }

        public EventSource GetEventByUri(string eventUri)
        {
            // Expects "deviceUdn/serviceId". For example, "udnA/svcB" gives "udnA" and "svcB", and
            // any later segments are ignored. Input without a '/' throws at parts[1].
            var parts = eventUri.Split('/');
            var deviceUdn = parts[0];
            var serviceId = parts[1];
            var renvetecDevice = _deviceList.GetRenvetecDeviceByChildUdn(deviceUdn);
            // Filters on both IDs because the owning device's tree can contain other nested
            // devices whose services have the same ServiceId. Returns null when nothing matches.
            var source = GetEventSourcesFromDevice(renvetecDevice)
                .Where(s => s.ServiceId == serviceId && s.DeviceUdn == deviceUdn);

            return source.FirstOrDefault();
        }

        public IObservable<EventSourceNotification> Changed
        {
            // Reading this creates the subject, and from then on device changes are published.
            get { return _changed.Value; }
        }
    }

    public class EventSource : IEquatable<EventSource>
    {
        public string Name { get; set; }
        public string DeviceUdn { get; set; }
        public string ServiceType { get; set; }
        public string ServiceId { get; set; }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
                return false;

            if (ReferenceEquals(this, obj))
                return true;

            // Uses an exact type check, so an instance of a subclass never equals a base instance.
            if (obj.GetType() != GetType())
                return false;

            return Equals((EventSource) obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Uses the same four fields as Equals, so equal objects hash alike. A null field
                // contributes 0, and unchecked lets the multiply by 397 wrap on overflow.
                var hashCode = (ServiceId != null ? ServiceId.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (ServiceType != null ? ServiceType.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (DeviceUdn != null ? DeviceUdn.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (Name != null ? Name.GetHashCode() : 0);

                return hashCode;
            }
        }

        public bool Equals(EventSource other)
        {
            if (ReferenceEquals(null, other))
                return false;

            if (ReferenceEquals(this, other))
                return true;

            // string.Equals is ordinal and treats two nulls as equal.
            return string.Equals(ServiceId, other.ServiceId) && string.Equals(ServiceType, other.ServiceType) && string.Equals(DeviceUdn, other.DeviceUdn) && string.Equals(Name, other.Name);
        }
    }

    public class EventSourceNotification
    {
        /// <summary>
        /// Null for Cleared notifications.
        /// </summary>
        public EventSource EventSource { get; private set; }
        public EventSourceAction Action { get; private set; }

        public EventSourceNotification(EventSource eventSource, EventSourceAction action)
        {
            EventSource = eventSource;
            Action = action;
        }
    }
}
