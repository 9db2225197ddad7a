/*
 * Presents one camera's identity, pool membership and recording settings through ReactiveUI
 * properties, and turns those settings back into schedule entries. The constructor wires
 * observables. A merged trigger from device changes, attribute loads and camera assignment
 * refreshes the name, number, group, location, host and model properties. The Models array drives
 * the continuous-schedule flag, event mode, event source and alarm timings. GetModels later reads
 * the current property values, together with a template entry, to yield saved, added or deleted
 * entries for continuous and event recording.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Linq.Expressions;
using System.Xml;
using System.Xml.Linq;

using SeldaVio;
using SeldaVio.Renvetec;
using SeldaVio.Renvetec.Recording;

using Renvetec.UPnP;
using ReactiveUI;

namespace QuaviZa
{
    public class CameraInfoViewModel : ReactiveObject
    {
        /// <summary>
        /// Kept so GetModels can pass it to GetModelState when comparing entries; the constructor
        /// uses its parameter directly.
        /// </summary>
        private readonly ISmAttributes _smAttributes;

        readonly ObservableAsPropertyHelper<string> _hostname;
        public string Hostname
        {
            get { return _hostname.Value; }
        }

        readonly ObservableAsPropertyHelper<string> _modelName;
        public string ModelName
        {
            get { return _modelName.Value; }
        }

        readonly ObservableAsPropertyHelper<string> _cameraName;
        public string CameraName
        {
            get { return _cameraName.Value; }
        }

        readonly ObservableAsPropertyHelper<string> _cameraNumber;
        public string CameraNumber
        {
            get { return _cameraNumber.Value; }
        }
        
        readonly ObservableAsPropertyHelper<string> _groups;
        public string Groups
        {
            get { return _groups.Value; }
        }

        readonly ObservableAsPropertyHelper<string> _locations;
        public string Locations
        {
            get { return _locations.Value; }
        }

        readonly ObservableAsPropertyHelper<bool> _isEventMode;
        public bool IsEventMode
        {
            get { return _isEventMode.Value; }
        }

        readonly ObservableAsPropertyHelper<bool> _isContinuousRecordingEnabled;
        public bool IsContinuousRecordingEnabled
        {
            get { return _isContinuousRecordingEnabled.Value; }
        }

        /// <summary>
        /// Converts PreAlarm minutes to a TimeSpan, so 5 gives 00:05:00; a null PreAlarm gives
        /// zero.
        /// </summary>
        public TimeSpan PreAlarmTimeSpan
        {
            get
            {
                return this.PreAlarm.HasValue ? TimeSpan.FromMinutes(this.PreAlarm.Value) : TimeSpan.Zero;
            }
        }

        public TimeSpan PostAlarmTimeSpan
        {
            get
            {
                return this.PostAlarm.HasValue ? TimeSpan.FromMinutes(this.PostAlarm.Value) : TimeSpan.Zero;
            }
        }

        readonly ObservableAsPropertyHelper<bool> _inContinuousSchedule;
        public bool InContinuousSchedule
        {
            get { return _inContinuousSchedule.Value; }
        }

        readonly ObservableAsPropertyHelper<bool> _allCamerasContinuous;
        public bool AllCamerasContinuous
        {
            get { return _allCamerasContinuous.Value; }
        }

        /// <summary>
        /// Wildcard output address built from the camera's UDN. GetModels finds existing outputs by
        /// exact match on it with First, which throws if an entry has no such output.
        /// </summary>
        public string OutputUri
        {
            get
            {
                return this.Camera.UDN + @"/*";
            }
        }
        
        readonly ObservableAsPropertyHelper<string> _nvrAssociation;
        public string NvrAssociation
        {
            get { return _nvrAssociation.Value; }
        }

        readonly ObservableAsPropertyHelper<bool> _inPool;
        public bool InPool
        {
            get { return _inPool.Value; }
        }

        private IDevice _camera;
        public IDevice Camera
        {
            get { return _camera; }
            set { this.RaiseAndSetIfChanged(ref _camera, value); }
        }

        private RenvetecDevice _renvetec;
        public RenvetecDevice RenvetecDevice
        {
            get { return _renvetec; }
            set { this.RaiseAndSetIfChanged(ref _renvetec, value); }
        }

        private bool _contRecord;
        public bool IsContinuousRecording
        {
            get { return _contRecord; }
            set { this.RaiseAndSetIfChanged(ref _contRecord, value); }
        }

        private EventMode _eventMode;
        public EventMode EventMode
        {
            get { return _eventMode; }
            set { this.RaiseAndSetIfChanged(ref _eventMode, value); }
        }

        private EventSource _event;
        public EventSource Event
        {
            get { return _event; }
            set { this.RaiseAndSetIfChanged(ref _event, value); }
        }

        /// <summary>
        /// Gates GetScheduleEvent and the state of every event entry in GetModels.
        /// </summary>
        public bool HasScheduleEvent
        {
            get { return EventMode != EventMode.None && Event != null; }
        }

        private bool _isSelected;
        public bool IsSelected
        {
            get { return _isSelected; }
            set { this.RaiseAndSetIfChanged(ref _isSelected, value); }
        }

        private ScheduleEntry[] _models;
        public ScheduleEntry[] Models
        {
            get { return _models; }
            set { this.RaiseAndSetIfChanged(ref _models, value); }
        }

        private int? _preAlarm;
        public int? PreAlarm
        {
            get { return _preAlarm; }
            set { this.RaiseAndSetIfChanged(ref _preAlarm, value); }
        }

        private int? _postAlarm;
        public int? PostAlarm
        {
            get { return _postAlarm; }
            set { this.RaiseAndSetIfChanged(ref _postAlarm, value); }
        }

        private bool _recordUntilAlarmIsReset;
        public bool RecordUntilAlarmIsReset
        {
            get { return _recordUntilAlarmIsReset; }
            set { this.RaiseAndSetIfChanged(ref _recordUntilAlarmIsReset, value); }
        }

        public CameraInfoViewModel(IDevice camera, RenvetecDevice renvetec, IEnumerable<ScheduleEntry> entries, ISmAttributes smAttributes, IObservable<bool> recordContinuousAllCameras, IEventProvider eventProvider, SeldaVio.Renvetec.IRecordingAssociationProvider recAssocProv)
        {
            this._smAttributes = smAttributes;

            this.Camera = camera;
            this.RenvetecDevice = renvetec;
            // Assigned before the subscriptions below, so WhenAnyValue on Models emits this array
            // as soon as it is subscribed.
            this.Models = entries.ToArray();

            // Device change notifications are reduced to Unit so they can merge with the other
            // triggers.
            var deviceChanged = this.RenvetecDevice.OnChange.Select(x => Unit.Default);
            var attributesObtained = smAttributes.AttributesObtained;

            // Camera is already set here, so this emits at once for a non-null camera and again
            // whenever another non-null device is assigned.
            var cameraFound = this.WhenAnyValue(x => x.Camera).Where(x => x != null).Select(x => Unit.Default);
            
            // StartWith makes each identity property below compute once during construction,
            // before any device or attribute event arrives.
            var endurasOrAttributesObtained = deviceChanged.Merge(attributesObtained).Merge(cameraFound).StartWith(Unit.Default);

            var models = this.WhenAnyValue(x => x.Models);

            // Each camera emission starts a new asynchronous association lookup keyed by the
            // current Camera's UDN; SelectMany merges the results in arrival order.
            var recordingAssociation = cameraFound.SelectMany(m => recAssocProv.GetAssociationAsync(Camera.UDN).ToObservable());

            recordingAssociation.ToProperty(this, x => x.NvrAssociation, out _nvrAssociation);
            // InPool starts false and turns true once a non-empty association string arrives.
            this.WhenAnyValue(x => x.NvrAssociation).Select(x => !string.IsNullOrEmpty(x)).ToProperty(this, x => x.InPool, out _inPool, false);
            endurasOrAttributesObtained.Select(x => smAttributes.GetFriendlyName(Camera)).ToProperty(this, x => x.CameraName, out _cameraName);
            endurasOrAttributesObtained.Select(x => this.GetCameraNumber(smAttributes)).ToProperty(this, x => x.CameraNumber, out _cameraNumber);
            endurasOrAttributesObtained.Select(x => this.GetGroupsOrLocations(smAttributes, "SYS_PERM_Location")).ToProperty(this, x => x.Locations, out _locations);
            endurasOrAttributesObtained.Select(x => this.GetGroupsOrLocations(smAttributes, "SYS_PERM_Group")).ToProperty(this, x => x.Groups, out _groups);
            endurasOrAttributesObtained.Select(x => new UriBuilder(Camera.Root.UrlBase).Host).ToProperty(this, x => x.Hostname, out _hostname);
            endurasOrAttributesObtained.Select(x => Camera.ModelName).ToProperty(this, x => x.ModelName, out _modelName);

            // True if any entry is a continuous schedule.
            models.Select(m => m.Any(y => y.GetScheduleMode() == ScheduleMode.Continuous)).ToProperty(this, x => x.InContinuousSchedule, out _inContinuousSchedule, false);
            recordContinuousAllCameras.ToProperty(this, x => x.AllCamerasContinuous, out _allCamerasContinuous, false);
            // Either a continuous entry or the all-cameras flag turns continuous recording on.
            // Because BindTo writes the property, a value set from outside is overwritten on the
            // next change of either input.
            this.WhenAnyValue(x => x.InContinuousSchedule, x => x.AllCamerasContinuous).Select(x => x.Item1 || x.Item2).BindTo(this, x => x.IsContinuousRecording);

            // The first entry whose event mode is not None supplies EventMode, else the enum's
            // default value; errors on the models stream are rethrown from the subscriber.
            models.Select(m => m.Select(x => x.GetEventMode()).FirstOrDefault(x => x != EventMode.None ))
                .Subscribe(x => this.EventMode = x, exception => { throw exception; });

            // The first non-null event source among the entries wins, or null if there is none.
            models.Select(m => m.Select(x => x.GetEventSource(eventProvider)).FirstOrDefault(x => x != null))
                .Subscribe(x => Event = x);

            // Flattens the video outputs of entries that have an event mode, so continuous entries
            // never affect the alarm values.
            var svos = models.Select(m => m.Where(x => x.GetEventMode() != QuaviZa.EventMode.None).SelectMany(se => se.ScheduleVideoOutputs));
            // The int cast truncates, so 90 seconds gives 1 minute; since the cast never yields
            // null, the first output decides, and with no event outputs the default is 5.
            svos.Select(m => m.Select(svo => (int?)svo.PreAlarm.TotalMinutes).FirstOrDefault(x => x.HasValue) ?? 5).Subscribe(x => PreAlarm = x);
            // Same rule for the post-alarm time, taken from Duration, with a default of 20
            // minutes.
            svos.Select(m => m.Select(svo => (int?)svo.Duration.TotalMinutes).FirstOrDefault(x => x.HasValue) ?? 20).Subscribe(x => PostAlarm = x);
            // When every event output has zero Duration, or there are none, recording lasts until
            // the alarm resets. GetScheduleVideoOutput writes a zero Duration back in that case.
            svos.Select(m => m.Any(svo => svo.Duration != TimeSpan.Zero)).Subscribe(x => RecordUntilAlarmIsReset = !x);

            // Continuous recording is editable only while it isn't forced for all cameras.
            recordContinuousAllCameras.Select(x => !x).ToProperty(this, x => x.IsContinuousRecordingEnabled, out _isContinuousRecordingEnabled, false);
            this.WhenAnyValue(x => x.EventMode).Select(x => x != EventMode.None).ToProperty(this, x => x.IsEventMode, out _isEventMode, false);
        }

        /// <summary>
        /// A continuous entry stays Saved only while continuous recording is on. An event entry
        /// stays Saved only if its event mode, its event source and every output's pre-alarm and
        /// duration equal the given values; any difference marks it Deleted.
        /// </summary>
        private ModelState GetModelState(ISmAttributes smAttributes, ScheduleEntry se, EventMode eventMode, EventSource eventSource, TimeSpan preAlarm, TimeSpan postAlarm)
        {
            if (se.GetScheduleMode() == ScheduleMode.Continuous) return IsContinuousRecording ? ModelState.Saved : ModelState.Deleted;

            return (se.GetEventMode() != eventMode || !Object.Equals(se.GetEventSource(smAttributes), eventSource) || se.ScheduleVideoOutputs.Any(x => x.PreAlarm != preAlarm || x.Duration != postAlarm)) ? ModelState.Deleted : ModelState.Saved;
        }

        /// <summary>
        /// Reads this camera's CameraNumber attribute, or an empty string if it is absent.
        /// </summary>
        private string GetCameraNumber(ISmAttributes smAttributes)
        {
            return smAttributes.GetAttributeStringOrDefault("CameraNumber", this.Camera.UDN, "");
        }

        /// <summary>
        /// The attribute holds a slash-separated path. Empty segments are dropped and the rest
        /// joined, so "/Site A/Floor 2/" gives "Site A, Floor 2".
        /// </summary>
        private string GetGroupsOrLocations(ISmAttributes smAttributes, string attr)
        {
            var value = smAttributes.GetAttributeStringOrDefault(attr, this.Camera.UDN, "");

            const string separator = @", ";

            var values = value.Split('/');
            return string.Join(separator, values.Where(x => !string.IsNullOrEmpty(x)).ToList());
        }

        /// <summary>
        /// Moves matching items out of the caller's list: they are returned in a new list and
        /// removed from existing, which the caller keeps using.
        /// </summary>
        private List<T> ExtractItems<T>(List<T> existing, Func<T, bool> predicate)
        {
            var list = existing.Where(predicate).ToList();
            list.ForEach(e => existing.Remove(e));
            return list;
        }

        /// <summary>
        /// Continuous outputs get zero pre-alarm, zero duration and low deletion priority. Event
        /// outputs get the alarm spans and high priority, with zero duration when
        /// RecordUntilAlarmIsReset is set; PreAlarm 5 and PostAlarm 20 give 00:05:00 and 00:20:00.
        /// Group and Location are carried over from svo when it is given.
        /// </summary>
        private ScheduleVideoOutput GetScheduleVideoOutput(bool continuous, ScheduleVideoOutput svo = null)
        {
            return new ScheduleVideoOutput()
            {
                PreAlarm = continuous ? TimeSpan.Zero : this.PreAlarmTimeSpan,
                Duration = (!continuous && !RecordUntilAlarmIsReset) ? PostAlarmTimeSpan : TimeSpan.Zero,
                OutputURI = this.OutputUri,
                DeletionPriority = continuous ? DevicePriorityLevel.Low : DevicePriorityLevel.High,
                Group = svo != null ? svo.Group : null,
                Location = svo != null ? svo.Location : null
            };
        }

        /// <summary>
        /// Returns null unless HasScheduleEvent holds. The event URI joins the source's device UDN
        /// and service id with a slash.
        /// </summary>
        public ScheduleEvent GetScheduleEvent()
        {
            if (!HasScheduleEvent) return null;

            return new ScheduleEvent()
            {
                EventUri = Event.DeviceUdn + @"/" + Event.ServiceId,
                EventType = Event.ServiceType,
                PropertySet = GetPropertySet(Event.ServiceType)
            };
        }

        /// <summary>
        /// Only two service types are handled, and both get one property that matches when
        /// alarmState equals "1". Any other type throws NotImplementedException, which propagates
        /// through GetScheduleEvent and GetModels.
        /// </summary>
        private List<Property> GetPropertySet(string serviceType)
        {
            if (serviceType == @"urn:schemas-dranetia-com:service:MotionDetection:1" || serviceType == @"urn:schemas-dranetia-com:service:VideoAnalytics:1")
            {
                return new List<Property>()
                {
                    new Property()
                    {
                        Comparator = @"=",
                        Name = @"alarmState",
                        Value = @"1",
                    }
                };
            }
            else throw new NotImplementedException();
        }

        /// <summary>
        /// Lets the InnerText setter encode the text and reads InnerXml back, so "a&lt;b" gives
        /// "a&amp;lt;b".
        /// </summary>
        private string XmlEscape(string unescaped)
        {
            XmlDocument doc = new XmlDocument();
            XmlNode node = doc.CreateElement("root");
            node.InnerText = unescaped;
            return node.InnerXml;
        }

        /// <summary>
        /// An iterator, so property values are read as it is enumerated, not when it is called.
        /// Each yielded entry copies the template's dates, times, type and group via model.Select
        /// and adds this camera's outputs. Continuous entries are handled first, then event
        /// entries.
        /// </summary>
        public IEnumerable<EditableModel<ScheduleEntry>> GetModels(EditableModel<ScheduleEntry> model)
        {
            var list = this.Models.ToList();

            // After this call, list holds only the non-continuous entries.
            var existing = this.ExtractItems(list, e => e.GetScheduleMode() == ScheduleMode.Continuous);

            if (existing.Count > 0)
            {
                existing.ForEach(e => list.Remove(e));

                for (int i = 0; i < existing.Count; i++)
                {
                    var entry = existing[i];
                    // While continuous recording is on, only the first existing continuous entry
                    // is kept and any further ones are Deleted; when it is off, all are Deleted.
                    // Each keeps its EntryNumber so the change applies to that entry.
                    var state = (this.IsContinuousRecording) ? (i == 0 ? ModelState.Saved : ModelState.Deleted) : ModelState.Deleted;
                    // The matched output supplies the Group and Location carried into the rebuilt
                    // output.
                    var svo = entry.ScheduleVideoOutputs.First(x => x.OutputURI == this.OutputUri);

                    yield return model.Select(m => EditableModel.Model(state, new ScheduleEntry()
                        {
                            DailyStartTime = m.DailyStartTime,
                            DailyEndTime = m.DailyEndTime,
                            DaysOfMonth = m.DaysOfMonth,
                            DaysOfWeek = m.DaysOfWeek,
                            EndDate = m.EndDate,
                            Months = m.Months,
                            StartDate = m.StartDate,

                            ScheduleType = m.ScheduleType,

                            EntryGroup = m.EntryGroup,
                            EntryNumber = entry.EntryNumber,

                            ScheduleEvent = null,
                            ScheduleVideoOutputs = new List<ScheduleVideoOutput>() { this.GetScheduleVideoOutput(true, svo) }
                        }));
                }
            }
            else
            {
                // A new continuous entry with EntryNumber 0 is added only when continuous
                // recording is on and not already covered by the all-cameras setting.
                if (this.IsContinuousRecording && !this.AllCamerasContinuous) yield return model.Select(m => EditableModel.Model(ModelState.Added, new ScheduleEntry()
                    {
                        DailyStartTime = m.DailyStartTime,
                        DailyEndTime = m.DailyEndTime,
                        DaysOfMonth = m.DaysOfMonth,
                        DaysOfWeek = m.DaysOfWeek,
                        EndDate = m.EndDate,
                        Months = m.Months,
                        StartDate = m.StartDate,

                        ScheduleType = m.ScheduleType,

                        EntryGroup = m.EntryGroup,
                        EntryNumber = 0,

                        ScheduleEvent = null,
                        ScheduleVideoOutputs = new List<ScheduleVideoOutput>() { this.GetScheduleVideoOutput(true) }
                    }));
            }

            if (list.Count > 0)
            {
                for (int i = 0; i < list.Count; i++)
                {
                    var entry = list[i];

                    // Only the first event entry is compared with the current settings by
                    // GetModelState; later ones are Deleted, and all are Deleted without a
                    // schedule event. With three entries, the first is Saved or Deleted by
                    // comparison and the other two are Deleted.
                    var state = (this.HasScheduleEvent) ? (i == 0 ? this.GetModelState(this._smAttributes, entry, this.EventMode, this.Event, this.PreAlarmTimeSpan, this.PostAlarmTimeSpan) : ModelState.Deleted) : ModelState.Deleted;
                    var svo = entry.ScheduleVideoOutputs.First(x => x.OutputURI == this.OutputUri);

                    yield return model.Select(m => EditableModel.Model(state, new ScheduleEntry()
                    {
                        DailyStartTime = m.DailyStartTime,
                        DailyEndTime = m.DailyEndTime,
                        DaysOfMonth = m.DaysOfMonth,
                        DaysOfWeek = m.DaysOfWeek,
                        EndDate = m.EndDate,
                        Months = m.Months,
                        StartDate = m.StartDate,

                        ScheduleType = m.ScheduleType,

                        EntryGroup = m.EntryGroup,
                        EntryNumber = entry.EntryNumber,

                        ScheduleEvent = this.GetScheduleEvent(),
                        ScheduleVideoOutputs = new List<ScheduleVideoOutput>() { this.GetScheduleVideoOutput(false, svo) }
                    }));
                }
            }
            else
            {
                // Same test as HasScheduleEvent: a new event entry is added only when none exists
                // yet and both mode and source are set.
                if (this.EventMode != EventMode.None && this.Event != null) yield return model.Select(m => EditableModel.Model(ModelState.Added, new ScheduleEntry()
                {
                        DailyStartTime = m.DailyStartTime,
                        DailyEndTime = m.DailyEndTime,
                        DaysOfMonth = m.DaysOfMonth,
                        DaysOfWeek = m.DaysOfWeek,
                        EndDate = m.EndDate,
                        Months = m.Months,
                        StartDate = m.StartDate,

                        ScheduleType = m.ScheduleType,

                        EntryGroup = m.EntryGroup,
                        EntryNumber = 0,

                        ScheduleEvent = this.GetScheduleEvent(),
                        ScheduleVideoOutputs = new List<ScheduleVideoOutput>() { this.GetScheduleVideoOutput(false) }
                    }));
            }
        }
    }
}
