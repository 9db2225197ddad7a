/*
 * Edits one recording schedule as a list of time settings. It builds them by grouping the
 * schedule's entries that share daily times, date range and recurrence pattern, then tracks which
 * setting is selected and exposes commands to add, delete, switch panels and save. Selection flows
 * through reactive streams: each list replacement, list change or item change recomputes the
 * selected time setting, and each non-null selection creates a new CamerasConfigViewModel. Saving
 * rebuilds one model per recorder from the current time settings and merges entries that share an
 * entry number and match on every compared field before handing the result to the schedule
 * provider.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using SeldaVio;
using SeldaVio.Renvetec;
using SeldaVio.Renvetec.Recording;
using QuaviZa;
using ReactiveUI;
using UtilitiesBase;
using Renvetec.Core;

namespace QuaviZa
{
    /// <summary>
    /// Derives from ReactiveObject so that RaiseAndSetIfChanged raises the notifications the
    /// WhenAnyValue streams in the constructor observe.
    /// </summary>
    public class ScheduleViewModel : ReactiveObject
    {
        private readonly ISmAttributes _smAttributes;
        /// <summary>
        /// Read only when saving: each recorder here becomes one RecordingScheduleModel, even if no
        /// time setting has entries for it.
        /// </summary>
        private readonly IReactiveList<DevicePair> _recorderList;
        /// <summary>
        /// Handed unchanged to every TimeConfigViewModel this class creates.
        /// </summary>
        private readonly IReactiveList<DevicePair> _cameraList;
        private readonly IDeviceFilterProvider _filterProvider;
        private readonly IEventProvider _eventProvider;
        private readonly IScheduler _scheduler;
        private readonly IRecordingAssociationProvider _recordingAssociationProvider;
        private readonly IAuthorization _authorization;

        private string _name;

        public string Name
        {
            get { return _name; }
            // Filled from Model.Name by the constructor binding; GetModelState compares the edited
            // value against Model.Name to decide the saved state.
            set { this.RaiseAndSetIfChanged(ref _name, value); }
        }

        private bool _isSelected;

        public bool IsSelected
        {
            get { return _isSelected; }
            set { this.RaiseAndSetIfChanged(ref _isSelected, value); }
        }

        private Schedule _model;

        /// <summary>
        /// Entries are read from the model only once, in the constructor; assigning a new model
        /// later updates Name but does not rebuild TimeConfigViewModels.
        /// </summary>
        public Schedule Model
        {
            get { return _model; }
            set { this.RaiseAndSetIfChanged(ref _model, value); }
        }

        private bool _hasChanges;

        public bool HasChanges
        {
            get { return _hasChanges; }
            set { this.RaiseAndSetIfChanged(ref _hasChanges, value); }
        }

        private PanelState _panelState;

        public PanelState PanelState
        {
            get { return _panelState; }
            set { this.RaiseAndSetIfChanged(ref _panelState, value); }
        }

        private TimeConfigViewModel _selectedTimeConfigs;

        /// <summary>
        /// Set by the constructor binding to the first item whose IsSelected is true, or null when
        /// no item is selected.
        /// </summary>
        public TimeConfigViewModel SelectedTimeConfigViewModel
        {
            get { return _selectedTimeConfigs; }
            set { this.RaiseAndSetIfChanged(ref _selectedTimeConfigs, value); }
        }

        private IReactiveList<TimeConfigViewModel> _timeConfigs;

        /// <summary>
        /// Replacing the list is supported: the Switch in the constructor moves selection tracking
        /// to the new list.
        /// </summary>
        public IReactiveList<TimeConfigViewModel> TimeConfigViewModels
        {
            get { return _timeConfigs; }
            set { this.RaiseAndSetIfChanged(ref _timeConfigs, value); }
        }

        /// <summary>
        /// Keeps its last value when the selection becomes null, because null selections are
        /// filtered out before a new instance is created.
        /// </summary>
        private readonly ObservableAsPropertyHelper<CamerasConfigViewModel> _camerasConfigViewModel;

        public CamerasConfigViewModel CamerasConfigViewModel
        {
            get { return _camerasConfigViewModel.Value; }
        }

        private readonly ObservableAsPropertyHelper<bool> _cameraConfigPanelOpen;

        public bool CameraConfigPanelOpen
        {
            get { return _cameraConfigPanelOpen.Value; }
        }

        private readonly ObservableAsPropertyHelper<bool> _timeConfigPanelOpen;

        public bool TimeConfigPanelOpen
        {
            get { return _timeConfigPanelOpen.Value; }
        }

        public ReactiveCommand<object> FocusOnTime { get; private set; }
        public ReactiveCommand<object> FocusOnCameras { get; private set; }
        public ReactiveCommand<object> DeleteTimeConfig { get; private set; }
        public ReactiveCommand<object> AddTimeConfig { get; private set; }
        public ReactiveCommand<ITaskReport<Unit>> SaveChanges { get; private set; }

        public ScheduleViewModel(Schedule model,ISmAttributes smAttributes, IReactiveList<DevicePair> recorderList, IReactiveList<DevicePair> cameraList, IDeviceFilterProvider filterProvider, IEventProvider eventProvider, IScheduleProvider scheduleProvider, IScheduler scheduler, IRecordingAssociationProvider recordingAssociationProvider, IAuthorization authorization)
        {
            _smAttributes = smAttributes;
            _recorderList = recorderList;
            _cameraList = cameraList;
            _filterProvider = filterProvider;
            _eventProvider = eventProvider;
            _scheduler = scheduler;
            _recordingAssociationProvider = recordingAssociationProvider;
            _authorization = authorization;

            // Must come before building TimeConfigViewModels, since TimeConfigsFromSchedule reads
            // Model.RecordingSchedules; a null model throws there.
            Model = model;

            // Change tracking is what makes item property changes, such as IsSelected, reach the
            // ItemChanged stream used below to find the selected time setting.
            TimeConfigViewModels = new ReactiveList<TimeConfigViewModel>(TimeConfigsFromSchedule()){ChangeTrackingEnabled = true};

            // WhenAnyValue emits the current value on subscription, so Name receives the model's
            // name immediately.
            var nameChanges = this.WhenAnyValue(x => x.Model)
                   .Where(x => x != null)
                   .Select(x => x.Name)
                   .BindTo(this, x => x.Name);
            
            var panelStateChanged = this.WhenAnyValue(x => x.PanelState);
           
            _cameraConfigPanelOpen = panelStateChanged.Select(x => x == PanelState.CameraConfig)
                .ToProperty(this, x => x.CameraConfigPanelOpen);

            _timeConfigPanelOpen = panelStateChanged.Select(x => x == PanelState.TimeConfig)
               .ToProperty(this, x => x.TimeConfigPanelOpen);


            // The current list is emitted at once, so the selection is computed for the initial
            // list before any change occurs.
            var timeConfigListChanged = this.WhenAnyValue(x => x.TimeConfigViewModels)
               .Where(x => x != null);

            // Switch moves to the Changed and ItemChanged streams of whichever list is current, so
            // replacing TimeConfigViewModels stops item notifications from the old list. Each
            // notification is mapped back to the current list, so both branches of the merge emit
            // the list itself.
            var timeConfigItemChanged = timeConfigListChanged
               .Select(x => x.Changed.MergeUnit(x.ItemChanged))
               .Switch()
               .Select(x => TimeConfigViewModels);

           // Merging in the list itself recomputes the selection when the list is replaced, not
           // only when it or its items change.
           var timeConfigListChanges = Observable.Merge(timeConfigListChanged, timeConfigItemChanged);

            // If several items report IsSelected, the first in list order wins.
            var selectedTimeConfig = timeConfigListChanges.Select(_ => TimeConfigViewModels.FirstOrDefault(x => x.IsSelected));

            selectedTimeConfig.BindTo(this, x => x.SelectedTimeConfigViewModel);

            var cameraPanelState = this.WhenAnyValue(x => x.SelectedTimeConfigViewModel)
                .Where(x => x != null);

            // A fresh CamerasConfigViewModel is built from the selected setting's camera infos on
            // every selection change.
            _camerasConfigViewModel = cameraPanelState
                .Select(x => new CamerasConfigViewModel(x.SelectedCameraInfos, eventProvider))
                .ToProperty(this, x => x.CamerasConfigViewModel);

            // Feeds DeleteTimeConfig's can-execute, so deleting is possible only while some time
            // setting is selected.
            var timeConfigIsSelected = selectedTimeConfig.Select(tc => tc != null);

            AddTimeConfig = ReactiveCommand.Create();
            
            // The new setting starts with no schedule entries; adding it raises Changed, which
            // recomputes the selection.
            AddTimeConfig.Subscribe(_ => TimeConfigViewModels.Add(NewTimeConfig()));

            DeleteTimeConfig = ReactiveCommand.Create(timeConfigIsSelected);
            
            DeleteTimeConfig.Subscribe(_ =>
                                       {
                                           // Removing the selected item raises Changed, so
                                           // SelectedTimeConfigViewModel is recomputed from the
                                           // remaining items.
                                           var timeConfig = SelectedTimeConfigViewModel;

                                           TimeConfigViewModels.Remove(timeConfig);
                                       });

            FocusOnTime = ReactiveCommand.Create();
            FocusOnTime.Subscribe(_ => PanelState = PanelState.TimeConfig);

            FocusOnCameras = ReactiveCommand.Create();
            FocusOnCameras.Subscribe(_ => PanelState = PanelState.CameraConfig);


            // Builds the save model from current view state, then awaits the provider's save on
            // the task pool scheduler and returns its task report.
            SaveChanges = ReactiveCommand.CreateAsyncTask(async _ =>
                                                          {
                                                              System.Diagnostics.Trace.TraceInformation(string.Format("RecordingSchedules: Getting model for schedule {0}", Name));

                                                              var scheduleModel = GetModel();

                                                              System.Diagnostics.Trace.TraceInformation(string.Format("RecordingSchedules: Saving model for schedule {0}", Name));
                                                              
                                                              return await scheduleProvider.SaveAsync(scheduleModel, RxApp.TaskpoolScheduler);

                                                          });
        }
        

        /// <summary>
        /// Uses an empty entry array, so the setting contributes no entries at save time until it
        /// is edited.
        /// </summary>
        private TimeConfigViewModel NewTimeConfig()
        {
            return new TimeConfigViewModel(new ScheduleEntryItem[]{}, _smAttributes, _filterProvider, _cameraList, _eventProvider, _scheduler, _recordingAssociationProvider, _authorization);
        }

        /// <summary>
        /// Anonymous-type keys compare by value, so entries from different recorders with equal
        /// times, dates and pattern string share one group. For example, entries 08:00 to 17:00
        /// with the same dates and pattern on two recorders yield one TimeConfigViewModel holding
        /// two ScheduleEntryItems, each tagged with its recorder's DeviceUDN. A difference in any
        /// key part starts a separate group.
        /// </summary>
        private IEnumerable<TimeConfigViewModel> TimeConfigsFromSchedule()
        {
            return Model.RecordingSchedules
                .SelectMany(schedule => schedule.ScheduleEntries, (schedule, se) => new { schedule, se })
                .Select(a => new { a, recPattern = RecurrencePatternHelper.GetRecurrencePatternString(a.se.DaysOfMonth, a.se.DaysOfWeek, a.se.Months) })
                .Select(a => new { a, grouper =  new { TimeOfDayStart = a.a.se.DailyStartTime, TimeOfDayEnd = a.a.se.DailyEndTime, StartDate = a.a.se.StartDate, EndDate = a.a.se.EndDate, a.recPattern } })
                .GroupBy(a => a.grouper,
                         a => new ScheduleEntryItem { ScheduleEntry = a.a.a.se, DeviceUdn = a.a.a.schedule.DeviceUDN})
                .Select(g => new TimeConfigViewModel(g, _smAttributes ,_filterProvider, _cameraList, _eventProvider, _scheduler, _recordingAssociationProvider, _authorization));
        }
        
        /// <summary>
        /// Compares names only: an unchanged name gives Saved and a changed one gives Modified,
        /// regardless of entry edits.
        /// </summary>
        private ModelState GetModelState(Schedule schedule, string name)
        {
            var state = string.Equals(schedule.Name, name) ? ModelState.Saved : ModelState.Modified;

            return state;
        }

        /// <summary>
        /// Name is used both as the schedule name and as the entry group passed down to every time
        /// setting.
        /// </summary>
        public ScheduleModel GetModel()
        {
            return new ScheduleModel
                   {
                       ModelState = GetModelState(),
                       Name = Name,
                       RecordingSchedules = GetRecordingScheduleModels(Name).ToList()
                   };
        }

        private ModelState GetModelState()
        {
            return GetModelState(Model, Name);
        }

        /// <summary>
        /// One RecordingScheduleModel per recorder, in recorder list order; its entry list may be
        /// empty.
        /// </summary>
        private IEnumerable<RecordingScheduleModel> GetRecordingScheduleModels(string entryGroup)
        {
            return _recorderList
                .Select(rec => new { rec, udn = rec.DeviceUdn })
                .Select(a => new RecordingScheduleModel
                             {
                                 DeviceUdn = a.udn,
                                 ScheduleEntries = GetScheduleEntryModels(a.udn, entryGroup).ToList()
                             });
        }
       

        /// <summary>
        /// Collects every time setting's models for this device, groups them by EntryNumber (null
        /// numbers form their own group) and merges each group.
        /// </summary>
        private IEnumerable<EditableModel<ScheduleEntry>> GetScheduleEntryModels(string deviceUdn, string entryGroup)
        {
            return TimeConfigViewModels
                .SelectMany(tcvm => tcvm.GetModels(deviceUdn, entryGroup), (tcvm, se) => new { tcvm, se })
                .GroupBy(a => a.se.Value.EntryNumber, a => a.se)
                .SelectMany(seGroup => MergeScheduleEntries(seGroup.Key, seGroup), (seGroup, se) => se);
        }

        /// <summary>
        /// Entries with no entry number, or alone in their group, pass through unchanged. Otherwise
        /// MergeIf is given the comparer and a combiner: the combined entry keeps the first entry's
        /// fields, takes the next entry's State and concatenates both video output lists. For
        /// example, two equal entries numbered 3 with outputs [A] and [B] become one entry with [A,
        /// B].
        /// </summary>
        private IEnumerable<EditableModel<ScheduleEntry>> MergeScheduleEntries(int? entryNumber, IEnumerable<EditableModel<ScheduleEntry>> scheduleEntries)
        {
            var seList = scheduleEntries.ToList();
            return !entryNumber.HasValue || seList.Count < 2
                ? seList
                : seList.MergeIf(new ScheduleEntryMergeComparer(), (first, next) => 
                    first.Select(_ => EditableModel.Model(next.State, new ScheduleEntry
                      {
                          DailyStartTime = _.DailyStartTime,
                          DailyEndTime = _.DailyEndTime,
                          DaysOfMonth = _.DaysOfMonth,
                          DaysOfWeek = _.DaysOfWeek,
                          EndDate = _.EndDate,
                          Months = _.Months,
                          StartDate = _.StartDate,
                          ScheduleType = _.ScheduleType,
                          EntryGroup = _.EntryGroup,
                          EntryNumber = _.EntryNumber,
                          ScheduleEvent = _.ScheduleEvent,
                          ScheduleVideoOutputs = _.ScheduleVideoOutputs.Concat(next.Value.ScheduleVideoOutputs).ToList()
                      })));
        }


        /// <summary>
        /// Compares every entry field that the merge copies from the first entry except video
        /// outputs, which the merge concatenates instead of comparing.
        /// </summary>
        private class ScheduleEntryMergeComparer : IEqualityComparer<EditableModel<ScheduleEntry>>
        {
            public bool Equals(EditableModel<ScheduleEntry> a, EditableModel<ScheduleEntry> b)
            {
                ScheduleEntry x = a.Value;
                ScheduleEntry y = b.Value;
                //Check whether the compared objects reference the same data.
                if (ReferenceEquals(x, y)) return true;

                //Check whether any of the compared objects is null.
                if (ReferenceEquals(x, null) || ReferenceEquals(y, null))
                    return false;

                //Check whether the Schedule Entries properties are equal.
                return 
                    x.DailyStartTime.Equals(y.DailyStartTime) && 
                    x.DailyEndTime.Equals(y.DailyEndTime) &&
                    x.StartDate.Equals(y.StartDate) &&
                    x.EndDate.Equals(y.EndDate) &&
                    x.EntryNumber.Equals(y.EntryNumber) &&
                    string.Equals(x.EntryGroup, y.EntryGroup) &&
                    Equals(x.ScheduleEvent, y.ScheduleEvent) &&
                    EqualsRecPattern(x, y);
            }

            /// <summary>
            /// Uses the same recurrence pattern string that TimeConfigsFromSchedule groups by, so
            /// the days of month, days of week and months are compared through that string rather
            /// than field by field.
            /// </summary>
            bool EqualsRecPattern(ScheduleEntry x, ScheduleEntry y)
            {
                var recXPattern = RecurrencePatternHelper.GetRecurrencePatternString(x.DaysOfMonth, x.DaysOfWeek, x.Months);
                var recYPattern = RecurrencePatternHelper.GetRecurrencePatternString(y.DaysOfMonth, y.DaysOfWeek, y.Months);
                return string.Equals(recXPattern, recYPattern);

            }

            public int GetHashCode(EditableModel<ScheduleEntry> obj)
            {
                return obj.GetHashCode();
            }
        }
    }


    
}
