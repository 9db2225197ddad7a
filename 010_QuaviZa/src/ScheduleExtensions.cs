/*
 * Queries recording schedules: finds the entries that refer to a device, tests their video outputs
 * against predicates, and classifies each entry's schedule mode and event mode. Entries are
 * reached by flattening every RecordSchedule's ScheduleEntries, and device matching reads the UDN
 * as the text of a URI before its first '/'. Event sources are resolved either through an
 * IEventProvider or by parsing the event URI and type and reading the friendly name from
 * ISmAttributes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SeldaVio.Renvetec.Recording;

namespace QuaviZa
{
    static class ScheduleExtensions
    {
        public static bool ContainsUdn(this Schedule schedule, string deviceUdn, ScheduleMode mode)
        {
            // True when at least one entry that refers to the device has exactly the requested
            // schedule mode.
            return schedule.GetEntryByUdn(deviceUdn).Where(entry => mode == entry.GetScheduleMode()).Select(entry => mode).Any();
        }

        public static IEnumerable<ScheduleEntry> GetEntryByUdn(this Schedule schedule, string deviceUdn)
        {
            // Flattens the entries of all recording schedules and keeps those with an output
            // naming the device; the result is evaluated lazily.
            return schedule.RecordingSchedules.SelectMany(rs => rs.ScheduleEntries, (rs, se) => new { rs, se }).Where(a => a.se.ContainsUdn(deviceUdn)).Select(a => a.se);
        }

        /// <summary>
        /// Returns if the schedule entry refers to a given device.
        /// </summary>
        public static bool ContainsUdn(this ScheduleEntry se, string deviceUdn)
        {
            // Prefix match on the output URI, whose leading segment before '/' carries the device
            // UDN, as GetUDNFromURI reads it.
            return se.VideoOutputMatches(svo => svo.OutputURI.StartsWith(deviceUdn));
        }

        public static bool IsContinuousAllCameras(this ScheduleEntry scheduleEntry)
        {
            return scheduleEntry.VideoOutputMatches(svo => svo.OutputURI == "*/*");
        }

        /// <summary>
        /// Returns if any schedule entry has a video output matching the predicate.
        /// </summary>
        public static bool VideoOutputMatches(this Schedule schedule, Predicate<ScheduleVideoOutput> predicate)
        {
            return schedule.RecordingSchedules.SelectMany(rs => rs.ScheduleEntries, (rs, se) => new { rs, se }).Where(a => a.se.VideoOutputMatches(predicate)).Select(a => a.se).Any(x => x.VideoOutputMatches(predicate));
        }

        /// <summary>
        /// Returns if the schedule entry has a video output matching the predicate.
        /// </summary>
        public static bool VideoOutputMatches(this ScheduleEntry se, Predicate<ScheduleVideoOutput> predicate)
        {
            return se.ScheduleVideoOutputs.Any(svo => predicate(svo));
        }

        /// <summary>
        /// Returns if the schedule video output matches the predicate.
        /// </summary>
        public static bool VideoOutputMatches(this ScheduleVideoOutput svo, Predicate<ScheduleVideoOutput> predicate)
        {
            return predicate(svo);
        }

        public static EventMode GetEventMode(this ScheduleEntry entry)
        {
            return entry.ScheduleEvent.GetEventMode();
        }
        public static EventMode GetEventMode(this ScheduleEvent @event)
        {
            // A missing event and any unrecognised event type both map to EventMode.None.
            if (@event == null) return EventMode.None;

            switch (@event.EventType)
            {
                case "urn:schemas-dranetia-com:service:MotionDetection:1":
                    return EventMode.Motion;
                case "urn:schemas-dranetia-com:service:VideoAnalytics:1":
                    return EventMode.Analytic;
                case "urn:schemas-dranetia-com:service:AlarmArrayConfiguration:1":
                    return EventMode.Alarm;
            }

            return EventMode.None;
        }

        public static EventSource GetEventSource(this ScheduleEntry entry, IEventProvider ep)
        {
            return entry.ScheduleEvent.GetEventSource(ep);
        }

        public static EventSource GetEventSource(this ScheduleEvent @event, IEventProvider ep)
        {
            // Entries without an event have no source; otherwise the lookup by EventUri is left
            // entirely to the provider.
            if (@event == null) return null;
            
            var eventUri = @event.EventUri;
            return ep.GetEventByUri(eventUri);
        }

        public static EventSource GetEventSource(this ScheduleEntry entry, SeldaVio.ISmAttributes sm)
        {
            return entry.ScheduleEvent.GetEventSource(sm);
        }

        public static EventSource GetEventSource(this ScheduleEvent @event, SeldaVio.ISmAttributes sm)
        {
            if (@event == null) return null;

            var eventUri = @event.EventUri;
            // EventUri must hold at least one '/', read as udn/serviceId; any further segments are
            // ignored.
            var splitEventUri = eventUri.Split('/');
            var eventUdn = splitEventUri[0];
            var eventServiceId = splitEventUri[1];

            var splitEventType = @event.EventType.Split(':');
            // The service type is the second-to-last ':' field of the type URN, e.g.
            // "urn:schemas-x:service:MotionDetection:1" gives "MotionDetection", which keys the
            // friendly-name lookup.
            var serviceType = splitEventType[splitEventType.Length - 2];
            var eventFriendlyName = sm.GetAttributeStringOrDefault("friendlyName", eventUdn, serviceType);

            // ServiceType keeps the full event type URN, not the short name used for the lookup.
            return new EventSource { DeviceUdn = eventUdn, ServiceId = eventServiceId, ServiceType = @event.EventType, Name = eventFriendlyName };
        }

        public static ScheduleMode GetScheduleMode(this ScheduleEntry entry)
        {

            var outputs = entry.ScheduleVideoOutputs;

            if (entry.ScheduleEvent == null)
            {
                return ScheduleMode.Continuous;
            }

            // Motion needs a motion-detection event and exactly one output; e.g. output
            // "uuid:cam1/video" with event URI "uuid:cam1/motion" share UDN "uuid:cam1" and give
            // Motion, while another camera's event gives Event.
            if (entry.ScheduleEvent.EventType == "urn:schemas-dranetia-com:service:MotionDetection:1" && outputs.Count == 1)
            {
                // if the UDN of the output matches the event URI, it is motion
                var sourceUdn = GetUDNFromURI(outputs[0].OutputURI);
                var targetUdn = GetUDNFromURI(entry.ScheduleEvent.EventUri);

                if (sourceUdn == targetUdn) return ScheduleMode.Motion;
            }

            return ScheduleMode.Event;
        }

        private static string GetUDNFromURI(string uri)
        {
            var split = uri.Split(new[] { '/' });
            return split[0];
        }
    }
}
