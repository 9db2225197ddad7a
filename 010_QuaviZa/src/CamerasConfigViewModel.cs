using SeldaVio;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using ReactiveUI;

namespace QuaviZa
{
    public class CamerasConfigViewModel : ReactiveObject
    {
        /// <summary>
        /// Marks the "&lt;Multiple&gt;" placeholder source so that it is never written back to the
        /// cameras as a real event source.
        /// </summary>
        const string EventSourceMultipleServiceType = "multiple";

        /// <summary>
        /// Multiple is never offered. It only appears when the selected cameras disagree.
        /// </summary>
        static readonly EventMode[] DefaultEventModes =
            new EventMode[] { EventMode.None, EventMode.Motion, EventMode.Analytic };

        readonly ObservableAsPropertyHelper<EventMode[]> _eventModes;
        readonly ObservableAsPropertyHelper<EventSource[]> _events;
        readonly ObservableAsPropertyHelper<bool> _isEventMode;

        public EventMode[] EventModes => _eventModes.Value;
        public EventSource[] Events => _events.Value;
        public bool IsEventMode => _isEventMode.Value;

        EventMode _eventMode;
        IReadOnlyReactiveList<CameraInfoViewModel> _viewModels;
        EventSource _selectedEvent;
        int? _preAlarm;
        int? _postAlarm;
        bool _recordUntilAlarmIsReset;

        public EventMode EventMode 
        { 
            get
            {
                return _eventMode;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _eventMode, value);
            }
        }

        public IReadOnlyReactiveList<CameraInfoViewModel> ViewModels
        {
            get
            {
                return _viewModels;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _viewModels, value);
            }
        }

        public EventSource SelectedEvent
        {
            get
            {
                return _selectedEvent;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _selectedEvent, value);
            }
        }

        public int? PreAlarm
        {
            get
            {
                return _preAlarm;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _preAlarm, value);
            }
        }

        public int? PostAlarm
        {
            get
            {
                return _postAlarm;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _postAlarm, value);
            }
        }

        public bool RecordUntilAlarmIsReset
        {
            get
            {
                return _recordUntilAlarmIsReset;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _recordUntilAlarmIsReset, value);
            }
        }

        /// <summary>
        /// ViewModels must be set and change tracking enabled before the streams below are built,
        /// or item changes are not seen.
        /// </summary>
        public CamerasConfigViewModel(IReadOnlyReactiveList<CameraInfoViewModel> vms, IEventProvider eventProvider)
        {
            ViewModels = vms;

            // Ensure change tracking is enabled so we get updates to the ItemChanged.
            ViewModels.ChangeTrackingEnabled = true;

            // For a change to any property in ViewModels...
            var viewModelsChanged = Observable.Merge(
                ViewModels.Changed.Select(_ => Unit.Default),
                ViewModels.ItemChanged.Select(_ => Unit.Default));

            // Indicate the change to all VM's we are tracking.  We do this by simply returning the same list and
            // that will notify all subscribers of change.  The combined scheduled items will come right after it.
            var viewModelsChangedInvokeSelf =
                viewModelsChanged.Select(x => ViewModels).StartWith(ViewModels);

            // Update EventMode when VM's change...
            var eventModeForBatch = viewModelsChangedInvokeSelf
                .Select(x => AggregateEventModes(x.Select(y => y.EventMode)));
            // Setting EventMode pushes the value to every camera unless it is Multiple, so a mixed
            // batch keeps each camera's own mode.
            eventModeForBatch.Subscribe(x => EventMode = x);

            // Update SelectedEvent when VM's change...
            var selectedEventForBatch = viewModelsChangedInvokeSelf.Where(x => x.Count > 0)
                .Select(x =>
                {
                    // With more than one camera, a placeholder is shown instead of any one
                    // camera's source. An empty list is filtered out above, so x[0] always exists.
                    if (x.Count > 1)
                    {
                        return new EventSource
                        {
                            Name = "<Multiple>",
                            ServiceType = EventSourceMultipleServiceType
                        };
                    }
                    return x[0].Event;
                });
            selectedEventForBatch.Subscribe(x => SelectedEvent = x);

            // Update on change to reset alarm for any VM batch...
            var recordUntilAlarmIsResetForBatch = ViewModels.Changed
                .Select(_ => Unit.Default)
                .StartWith(Unit.Default)
                .Select(x =>
                {
                    // This is true if any camera in the batch records until reset. It listens only
                    // to list changes, not item changes, and is also computed once at start.
                    if (this.ViewModels.Count == 0) return false;
                    return this.ViewModels.Any(y => y.RecordUntilAlarmIsReset);
                });
            recordUntilAlarmIsResetForBatch.Subscribe(x => RecordUntilAlarmIsReset = x);

            // Update pre/post alarm when batch/mode changes.
            var eventModeCombo =
                viewModelsChangedInvokeSelf.CombineLatest(
                    this.WhenAnyValue(x => x.EventMode),
                    Tuple.Create);
            // Uses the first camera's value, or 5 when it is null or the list is empty. It is
            // recomputed when EventMode changes as well as when the batch changes.
            var preAlarmForBatch = eventModeCombo
                .Select(x => x.Item1.Select(y => y.PreAlarm).FirstOrDefault() ?? 5);
            preAlarmForBatch.Subscribe(x => PreAlarm = x);
            // Same rule as PreAlarm, with 20 as the default.
            var postAlarmForBatch = eventModeCombo
                .Select(x => x.Item1.Select(y => y.PostAlarm).FirstOrDefault() ?? 20);
            postAlarmForBatch.Subscribe(x => PostAlarm = x);

            // Compute the event modes for this batch...
            Observable.Return(Unit.Default).Select(_ => DefaultEventModes).ToProperty(this, x => x.EventModes, out _eventModes);

            // When the selection or list changes...
            var viewModelsCombo =
                viewModelsChangedInvokeSelf.CombineLatest(
                    this.WhenAnyValue(x => x.EventMode),
                    (list,mode) => new { list, mode });

            // Setup a stream of computing event sources based on mode...
            viewModelsCombo
                .Select(x => GetMatchingEvents(eventProvider, x.mode, x.list))
                .Switch()
                .ToProperty(this, x => x.Events, out _events);

            // Map Event Mode to UI...
            this.WhenAnyValue(x => x.EventMode)
                .Where(x => x != EventMode.Multiple)
                .Subscribe(x => ApplyToCameraInfos(vms, ci => ci.EventMode = x));

            // Map Event Source to UI...
            this.WhenAnyValue(x => x.SelectedEvent)
                .Where(x => x == null || x.ServiceType != EventSourceMultipleServiceType)
                .Subscribe(x => ApplyToCameraInfos(vms, ci => ci.Event = x));

            // Map preAlarm to UI...
            this.WhenAnyValue(x => x.PreAlarm)
                .Subscribe(x => ApplyToCameraInfos(vms, ci => ci.PreAlarm = x));

            // Map postAlarm to UI...
            this.WhenAnyValue(x => x.PostAlarm)
                .Subscribe(x => ApplyToCameraInfos(vms, ci => ci.PostAlarm = x));

            // Map RecordUntilAlarmIsReset to UI...
            this.WhenAnyValue(x => x.RecordUntilAlarmIsReset)
                .Subscribe(x => ApplyToCameraInfos(vms, ci => ci.RecordUntilAlarmIsReset = x));

            // Update IsEventMode when event mode changes...
            this.WhenAnyValue(x => x.EventMode)
                .Select(x => x != EventMode.None)
                .ToProperty(this, x => x.IsEventMode, out _isEventMode, initialValue: false);
        }

        /// <summary>
        /// Applies one setter to every camera in the batch.
        /// </summary>
        static void ApplyToCameraInfos(IReadOnlyReactiveList<CameraInfoViewModel> vms, Action<CameraInfoViewModel> action)
        {
            // Copies the list first so the loop does not enumerate the live list while the
            // property changes it triggers are handled.
            var list = vms.ToArray();
            foreach (var x in list)
            {
                action(x);
            }
        }

        // Get matching events 'sourced' from ViewModels...
        IObservable<EventSource[]> GetMatchingEvents(IEventProvider eventProvider, EventMode mode, IEnumerable<CameraInfoViewModel> cameraInfoViewModels)
        {
            var viewModels = cameraInfoViewModels.ToArray();

            // If this is empty, the result is returned unsorted by preference.
            var udns = viewModels.Select(x => x.Camera.UDN).ToList();

            IObservable<EventSource> bestEvents =
                eventProvider.GetEventsAsync().ToObservable().SelectMany(obs => obs, (obs, x) => new { obs, x })
                    .Where(a => MatchesEventMode(a.x.ServiceType, mode))
                    .Select(a => a.x);

            // Each camera's current source is kept in the list even when the provider does not
            // return it or it fails the mode filter.
            IObservable<EventSource> fallbackEvents =
                viewModels.ToObservable()
                    .Select(m => new { m, e = m.Event })
                    .Where(a => a.e != null)
                    .Select(a => a.e);

            // Distinct relies on EventSource equality, so the provider's entry and a camera's
            // current one merge only if they compare equal. The result is sorted with sources from
            // a selected device first, then by name: with names B on a selected device and A
            // elsewhere, the order is B, A.
            return Observable.Merge(bestEvents, fallbackEvents).Distinct().ToArray()
                .Select(events =>
                {
                    // If no UDN's (camera is dragged from tree and NOT from an actual server) then return straight...
                    if (udns.Count == 0) return events;

                    // Sort matching event device UDN first (i.e. for 'alarms' prefer the device the clicked alarm came from)...
                    return events.Select(y => new { y, preference = udns.Contains(y.DeviceUdn) })
                        .OrderByDescending(a => a.preference)
                        .ThenBy(a => a.y.Name)
                        .Select(a => a.y)
                        .ToArray();
                });
        }

        /// <summary>
        /// Service types are compared as exact, case-sensitive strings.
        /// </summary>
        bool MatchesEventMode(string serviceType, EventMode eventMode)
        {
            switch (eventMode)
            {
                case EventMode.Alarm:
                    return serviceType == "urn:schemas-dranetia-com:service:AlarmArrayConfiguration:1";
                case EventMode.Analytic:
                    return serviceType == "urn:schemas-dranetia-com:service:VideoAnalytics:1";
                case EventMode.Motion:
                    return serviceType == "urn:schemas-dranetia-com:service:MotionDetection:1";
                case EventMode.Multiple:
                    // All of them, no matter what...
                    return true;
                case EventMode.None:
                    return false;
            }
            // Any mode not listed above matches nothing.
            return false;
        }

        static EventMode AggregateEventModes(IEnumerable<EventMode> eventModes)
        {
            var list = eventModes.ToArray();
            if (list.Length == 0) return EventMode.None;
            // Folds pairwise, and once the result is Multiple it stays Multiple. For example,
            // [Motion, Motion] gives Motion and [Motion, None, Motion] gives Multiple. The empty
            // check above is needed because Aggregate without a seed throws on an empty sequence.
            return list.Aggregate((acc, y) => acc == y ? acc : EventMode.Multiple);
        }
    }
}
