/*
 * Holds the editable time settings of a recording schedule (daily window, validity dates,
 * recurrence) plus one view model per camera, as ReactiveUI properties wired together in the
 * constructor. The first schedule entry in Models seeds the editor. Reactive pipelines then keep
 * derived values in step: the all-day and no-end-date flags, the display strings, the pickers for
 * monthly and yearly patterns, the filtered and sorted camera lists, and the per-mode camera
 * counts. GetModels turns the current settings back into ScheduleEntry models, each with a
 * ModelState: an optional continuous all-cameras entry, then the models from each camera matching
 * the requested device. Constructor order matters because most pipelines emit as soon as they
 * subscribe and read properties set earlier.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Windows;
using SeldaVio;
using SeldaVio.Renvetec;
using SeldaVio.Renvetec.Recording;
using ReactiveUI;
using UtilitiesBase;
using Renvetec.UPnP;
using System.Security.Policy;
using Thread = System.Threading.Thread;
using DayOfWeek = System.DayOfWeek;

namespace QuaviZa {
    public class TimeConfigViewModel : ReactiveObject {
        readonly ISmAttributes _smAttributes;
        readonly IEventProvider _eventProvider;
        readonly IScheduler _scheduler;

        readonly SeldaVio.Renvetec.IRecordingAssociationProvider _recordingAssociationProvider;

        bool _isSelected;

        public bool IsSelected {
            get { return _isSelected; }
            set { this.RaiseAndSetIfChanged(ref _isSelected, value); }
        }

        List<ScheduleEntryItem> _models;

        /// <summary>
        /// Schedule entries being edited. Its first entry seeds every editor field, and replacing
        /// the list re-runs that seeding.
        /// </summary>
        public List<ScheduleEntryItem> Models {
            get { return _models; }
            set { this.RaiseAndSetIfChanged(ref _models, value); }
        }

        DateTime _dailyStartTime;

        /// <summary>
        /// Together with DailyEndTime this also encodes all day: the end is exactly one second
        /// before the start (see AllDay).
        /// </summary>
        public DateTime DailyStartTime {
            get { return _dailyStartTime; }
            set { this.RaiseAndSetIfChanged(ref _dailyStartTime, value); }
        }

        DateTime _dailyEndTime;

        public DateTime DailyEndTime {
            get { return _dailyEndTime; }
            set { this.RaiseAndSetIfChanged(ref _dailyEndTime, value); }
        }

        DateTime _startDate;

        public DateTime StartDate {
            get { return _startDate; }
            set { this.RaiseAndSetIfChanged(ref _startDate, value); }
        }

        DateTime _endDate;

        public DateTime EndDate {
            get { return _endDate; }
            set { this.RaiseAndSetIfChanged(ref _endDate, value); }
        }

        /// <summary>
        /// Days of month used by the Monthly and Yearly patterns; the pickers show only its first
        /// value.
        /// </summary>
        List<int> _daysOfMonth;

        public List<int> DaysOfMonth {
            get { return _daysOfMonth; }
            set { this.RaiseAndSetIfChanged(ref _daysOfMonth, value); }
        }

        List<Month> _months;

        public List<Month> Months {
            get { return _months; }
            set { this.RaiseAndSetIfChanged(ref _months, value); }
        }

        bool _isAllDay;

        public bool IsAllDay {
            get { return _isAllDay; }
            set { this.RaiseAndSetIfChanged(ref _isAllDay, value); }
        }

        /// <summary>
        /// True when the loaded EndDate is ScheduleEntry.MaxEndDate or nothing is loaded; later
        /// toggles rewrite EndDate.
        /// </summary>
        bool _noEndDate;

        public bool NoEndDate {
            get { return _noEndDate; }
            set { this.RaiseAndSetIfChanged(ref _noEndDate, value); }
        }

        /// <summary>
        /// Calculated from the loaded lists rather than read from the entry; GetModel uses it to
        /// choose which lists to write.
        /// </summary>
        RecurrencePatternMode _recurrencePatternMode;

        public RecurrencePatternMode RecurrencePatternMode {
            get { return _recurrencePatternMode; }
            set { this.RaiseAndSetIfChanged(ref _recurrencePatternMode, value); }
        }

        /// <summary>
        /// Month picked for the Yearly pattern; it starts as the first of Months.
        /// </summary>
        Month _yearlyMonth;

        public Month YearlyMonth {
            get { return _yearlyMonth; }
            set { this.RaiseAndSetIfChanged(ref _yearlyMonth, value); }
        }

        int _yearlyMonthDay;

        public int YearlyMonthDay {
            get { return _yearlyMonthDay; }
            set { this.RaiseAndSetIfChanged(ref _yearlyMonthDay, value); }
        }

        int _monthlyDay;

        public int MonthlyDay {
            get { return _monthlyDay; }
            set { this.RaiseAndSetIfChanged(ref _monthlyDay, value); }
        }

        /// <summary>
        /// Value picked from MonthlyIntervals for the Monthly pattern; zero stops the monthly
        /// rewrite of Months.
        /// </summary>
        int _monthlyInterval;

        public int MonthlyInterval {
            get { return _monthlyInterval; }
            set { this.RaiseAndSetIfChanged(ref _monthlyInterval, value); }
        }

        /// <summary>
        /// One selectable item per DayOfWeek, seeded from the first entry; DaysOfWeek is the
        /// selected subset.
        /// </summary>
        ReactiveList<SelectableItem<DayOfWeek>> _allDaysOfWeek;

        public ReactiveList<SelectableItem<DayOfWeek>> AllDaysOfWeek {
            get { return _allDaysOfWeek; }
            set { this.RaiseAndSetIfChanged(ref _allDaysOfWeek, value); }
        }

        IReactiveDerivedList<CameraInfoViewModel> _selectedCameraInfos;

        public IReactiveDerivedList<CameraInfoViewModel> SelectedCameraInfos {
            get { return _selectedCameraInfos; }
            set { this.RaiseAndSetIfChanged(ref _selectedCameraInfos, value); }
        }

        /// <summary>
        /// One view model per camera pair that has a Device. The counts and GetModels work on this
        /// full list, not on the filtered ones.
        /// </summary>
        IReactiveDerivedList<CameraInfoViewModel> _cameraInfos;

        public IReactiveDerivedList<CameraInfoViewModel> CameraInfos {
            get { return _cameraInfos; }
            set { this.RaiseAndSetIfChanged(ref _cameraInfos, value); }
        }

        /// <summary>
        /// CameraInfos narrowed by the device filter and sorted for display.
        /// </summary>
        IReactiveDerivedList<CameraInfoViewModel> _visibleCameraInfos;

        public IReactiveDerivedList<CameraInfoViewModel> VisibleCameraInfos {
            get { return _visibleCameraInfos; }
            set { this.RaiseAndSetIfChanged(ref _visibleCameraInfos, value); }
        }

        /// <summary>
        /// When set, GetModels emits a catch-all continuous entry; each camera view model also
        /// observes this flag.
        /// </summary>
        bool _recordContinuousAllCameras;
        public bool RecordContinuousAllCameras {
            get { return _recordContinuousAllCameras; }
            set { this.RaiseAndSetIfChanged(ref _recordContinuousAllCameras, value); }
        }

        IReactiveDerivedList<DayOfWeek> _daysOfWeek;

        public IReactiveDerivedList<DayOfWeek> DaysOfWeek {
            get { return _daysOfWeek; }
            set { this.RaiseAndSetIfChanged(ref _daysOfWeek, value); }
        }

        int _renvetecSystemColumnWidth;

        public int RenvetecSystemColumnWidth {
            get => _renvetecSystemColumnWidth;
            set => this.RaiseAndSetIfChanged(ref _renvetecSystemColumnWidth, value);
        }

        readonly ObservableAsPropertyHelper<string> _recurrencePattern;
        public string RecurrencePatternString => _recurrencePattern.Value;

        readonly ObservableAsPropertyHelper<string> _endDateString;
        public string EndDateString => _endDateString.Value;

        readonly ObservableAsPropertyHelper<string> _startDateString;
        public string StartDateString => _startDateString.Value;

        readonly ObservableAsPropertyHelper<string> _dailyStartTimeString;
        public string DailyStartTimeString => _dailyStartTimeString.Value;

        readonly ObservableAsPropertyHelper<string> _dailyEndTimeString;
        public string DailyEndTimeString => _dailyEndTimeString.Value;

        readonly ObservableAsPropertyHelper<List<int>> _yearlyMonthDays;
        public List<int> YearlyMonthDays => _yearlyMonthDays.Value;

        readonly ObservableAsPropertyHelper<List<Month>> _yearlyMonths;
        public List<Month> YearlyMonths => _yearlyMonths.Value;

        readonly ObservableAsPropertyHelper<List<int>> _monthlyDays;
        public List<int> MonthlyDays => _monthlyDays.Value;

        readonly ObservableAsPropertyHelper<List<int>> _monthlyIntervals;
        public List<int> MonthlyIntervals => _monthlyIntervals.Value;

        /// <summary>
        /// Counts run over all CameraInfos, regardless of filter or selection.
        /// </summary>
        readonly ObservableAsPropertyHelper<int> _contRecordingCameras;
        public int ContinuousRecordingCameras => _contRecordingCameras.Value;

        readonly ObservableAsPropertyHelper<int> _motionRecordingCameras;
        public int MotionRecordingCameras => _motionRecordingCameras.Value;

        readonly ObservableAsPropertyHelper<int> _analyticRecordingCameras;
        public int AnalyticRecordingCameras => _analyticRecordingCameras.Value;


        readonly ObservableAsPropertyHelper<int> _alarmRecordingCameras;
        public int AlarmRecordingCameras => _alarmRecordingCameras.Value;

        public TimeConfigViewModel(IEnumerable<ScheduleEntryItem> model, ISmAttributes smAttributes, IDeviceFilterProvider filterProvider, IReactiveList<DevicePair> cameraList, IEventProvider eventProvider, IScheduler scheduler, SeldaVio.Renvetec.IRecordingAssociationProvider recordingAssociationProvider, UtilitiesBase.IAuthorization authorization)
        {
            _smAttributes = smAttributes;
            _eventProvider = eventProvider;
            _scheduler = scheduler;
            _recordingAssociationProvider = recordingAssociationProvider;

            // Models must be filled first: GetAllDaysOfWeek reads it, and the pipelines below emit
            // as soon as they subscribe.
            Models = model.ToList();


            // AllDaysOfWeek and DaysOfWeek must exist before the schedEnt subscription, which
            // passes DaysOfWeek to CalculateRecurrencePatternMode on its first emission.
            AllDaysOfWeek = new ReactiveList<SelectableItem<DayOfWeek>>(GetAllDaysOfWeek());
            // Change tracking makes toggling an item's IsSelected update the derived DaysOfWeek.
            AllDaysOfWeek.ChangeTrackingEnabled = true;

            DaysOfWeek = AllDaysOfWeek.CreateDerivedCollection(
                x => x.Item, 
                x => x.IsSelected);


            // Emits the first schedule entry, or null when Models is empty, now and on every
            // replacement of Models.
            var schedEnt = this.WhenAnyValue(x => x.Models).Select(x => x.Select(y => y.ScheduleEntry).FirstOrDefault());

            schedEnt.Subscribe(m => {
                // With no entry the editor starts all day, from today in UTC, with no end date and
                // empty month lists.
                if (m == null) {
                    DefaultDailyTimes();

                    StartDate = DateTime.UtcNow.Date;
                    EndDate = ScheduleEntry.MaxEndDate;

                    DaysOfMonth = new List<int>();
                    Months = new List<Month>();
                } else {
                    DailyStartTime = m.DailyStartTime;
                    DailyEndTime = m.DailyEndTime;

                    StartDate = m.StartDate;
                    EndDate = m.EndDate;

                    DaysOfMonth = m.DaysOfMonth;
                    Months = m.Months;
                    DailyStartTime = m.DailyStartTime;
                }

                // Computed after the lists are set, so the mode matches the entry just loaded.
                RecurrencePatternMode = RecurrencePatternHelper.CalculateRecurrencePatternMode(DaysOfMonth, DaysOfWeek, Months);
            });

            schedEnt.Select(m => m == null || m.EndDate == ScheduleEntry.MaxEndDate).BindTo(this, x => x.NoEndDate);
            // ObservableForProperty skips the current value, so only later toggles rewrite
            // EndDate. Unchecking sets it one month from today (UTC); checking sets MaxEndDate.
            this.ObservableForProperty(x => x.NoEndDate, x => x).Select(noEndDate => !noEndDate ? DateTime.UtcNow.Date.AddMonths(1) : ScheduleEntry.MaxEndDate).BindTo(this, x => x.EndDate);

            // While NoEndDate is set the text ignores the stored date; otherwise it uses the
            // current culture's short date pattern.
            this.WhenAnyValue(x => x.EndDate, x => x.NoEndDate).Select(x => !x.Item2 ? x.Item1.Date.ToString("d") : "No End Date")
                .ToProperty(this, x => x.EndDateString, out _endDateString);

            this.WhenAnyValue(x => x.StartDate).Select(d => d.Date.ToString("d"))
                .ToProperty(this, x => x.StartDateString, out _startDateString);

            var dailyTimes = this.WhenAnyValue(x => x.DailyStartTime, x => x.DailyEndTime);

            dailyTimes.Select(x => AllDay(x.Item1, x.Item2)).BindTo(this, x => x.IsAllDay);

            // Skip(1) drops the value present at subscription, so loading an entry never resets
            // its times; only a later switch to all day writes the sentinel times.
            this.WhenAnyValue(x => x.IsAllDay).Skip(1).Where(isAllDay => isAllDay).Subscribe(x => {
                DefaultDailyTimes();
            });

            // Switching all day off starts a one-hour window at the scheduler's current local time
            // with milliseconds cut off, e.g. 14:23:05.678 gives 14:23:05 to 15:23:05. Those times
            // are not one second apart, so IsAllDay stays false.
            this.WhenAnyValue(x => x.IsAllDay).Skip(1).Where(isAllDay => !isAllDay).Subscribe(x => {
                var closestHour = this._scheduler.Now;
                closestHour = closestHour.Subtract(TimeSpan.FromMilliseconds(closestHour.Millisecond));

                DailyStartTime = closestHour.LocalDateTime;
                DailyEndTime = closestHour.LocalDateTime.AddHours(1);
            });

            // FirstOrDefault gives the default Month, or 0 for the day pickers, when the lists are
            // empty.
            this.WhenAnyValue(x => x.Months).Select(x => x.FirstOrDefault()).BindTo(this, x => x.YearlyMonth);
            this.WhenAnyValue(x => x.DaysOfMonth).Select(x => x.FirstOrDefault()).BindTo(this, x => x.YearlyMonthDay);
            this.WhenAnyValue(x => x.DaysOfMonth).Select(x => x.FirstOrDefault()).BindTo(this, x => x.MonthlyDay);
            this.WhenAnyValue(x => x.Months).Select(x => RecurrencePatternHelper.CalculateMonthlyInterval(x)).BindTo(this, x => x.MonthlyInterval);


            // All-day windows show text instead of the sentinel times.
            this.WhenAnyValue(x => x.DailyStartTime, x => x.IsAllDay).Select(x => x.Item2 ? "All Day" : x.Item1.ToString("t"))
                .ToProperty(this, x => x.DailyStartTimeString, out _dailyStartTimeString);
            this.WhenAnyValue(x => x.DailyEndTime, x => x.IsAllDay).Select(x => x.Item2 ? "All Day" : x.Item1.ToString("t"))
                .ToProperty(this, x => x.DailyEndTimeString, out _dailyEndTimeString);

            this.WhenAnyValue(x => x.RecurrencePatternMode, x => x.DaysOfMonth, x => x.DaysOfWeek, x => x.Months)
                .Select(x => RecurrencePatternHelper.GetRecurrencePatternString(x.Item1, x.Item2, x.Item3, x.Item4))
                .ToProperty(this, x => x.RecurrencePatternString, out _recurrencePattern);
            // Fixed lists, tied to schedEnt only so they refresh whenever an entry is loaded.
            schedEnt.Select(x => Enum.GetValues(typeof(Month)).Cast<Month>().ToList())
                .ToProperty(this, x => x.YearlyMonths, out _yearlyMonths);

            schedEnt.Select(x => Enumerable.Range(1, 31).ToList())
                .ToProperty(this, x => x.MonthlyDays, out _monthlyDays);
            schedEnt.Select(x => new[] { 1, 2, 3, 4, 6 }.ToList())
                .ToProperty(this, x => x.MonthlyIntervals, out _monthlyIntervals);

            // The month number is YearlyMonth's index in YearlyMonths plus one, and its length is
            // taken for the current UTC year. For example, index 1 gives month 2, which yields
            // days 1..29 in a leap year and 1..28 otherwise. The Where waits until YearlyMonths
            // has a value.
            this.WhenAnyValue(x => x.YearlyMonth, x => x.YearlyMonths).Where(x => x.Item2 != null)
                .Select(x => x.Item2.IndexOf(x.Item1) + 1).Select(x => {
                    return DateTime.DaysInMonth(DateTime.UtcNow.Year, x);
                })
                .Select(x => Enumerable.Range(1, x).ToList())
                .ToProperty(this, x => x.YearlyMonthDays, out _yearlyMonthDays);

            // Monthly Interval
            this.WhenAnyValue(x => x.MonthlyInterval, x => x.MonthlyDay).Where(x => RecurrencePatternMode == QuaviZa.RecurrencePatternMode.Monthly && x.Item1 != 0).Subscribe(x => {
                // Runs only in Monthly mode with a non-zero interval. The mode is read when a
                // value arrives, so changing the mode alone rewrites nothing. The helper turns the
                // interval into a months list, and the chosen day becomes the only day of month.
                Months = RecurrencePatternHelper.CalculateMonthsForInterval(x.Item1).ToList();
                DaysOfMonth = new List<int> { x.Item2 };
            });

            // Yearly Interval
            this.WhenAnyValue(x => x.YearlyMonth, x => x.YearlyMonthDay).Where(x => RecurrencePatternMode == QuaviZa.RecurrencePatternMode.Yearly && x.Item1 != SeldaVio.Renvetec.Recording.Month.Unknown).Subscribe(x => {
                // Yearly mode with a known month stores exactly one month and one day, which
                // GetModel later writes into the entry.
                Months = new List<Month> { x.Item1 };
                DaysOfMonth = new List<int> { x.Item2 };
            });

            // Setup Camera Infos

            CameraInfos = cameraList.CreateDerivedCollection(DevicePairToCameraInfoViewModel,
                dp => dp.Device != null);
            // Change tracking lets ItemChanged report property changes of each camera view model,
            // which the counts below rely on.
            CameraInfos.ChangeTrackingEnabled = true;

            // Filter changes are collapsed: a value passes only after 200 ms with no further
            // change, and is then delivered on the UI thread, where the derived lists are reset.
            var throttleFilterChanged = filterProvider.Changed
                        .Throttle(TimeSpan.FromMilliseconds(200))
                        .Select(x => Unit.Default)
                        .ObserveOn(RxApp.MainThreadScheduler);

            // The filter is evaluated again only when throttleFilterChanged signals a reset.
            VisibleCameraInfos = CameraInfos.CreateDerivedCollection(x => x,
                filter: x => filterProvider.DeviceFilter.IsMatch(x.RenvetecDevice),
                signalReset: throttleFilterChanged,
                orderer: (a, b) => {
                    // Sorts by higher EventMode value first, then continuous-recording cameras
                    // before the rest (true sorts after false, so the result is negated), then by
                    // name A to Z ignoring case. For example, with equal mode and both continuous,
                    // "cam2" comes before "Cam3".
                    int comp = ((int) a.EventMode).CompareTo((int) b.EventMode) * -1;
                    if (comp != 0)
                        return comp;

                    comp = (a.IsContinuousRecording.CompareTo(b.IsContinuousRecording) * -1);
                    if (comp != 0)
                        return comp;

                    return string.Compare(a.CameraName, b.CameraName, StringComparison.OrdinalIgnoreCase);
                });
            VisibleCameraInfos.ChangeTrackingEnabled = true;


            // Resets on any camera's IsSelected change or on a filter change. The cameras watched
            // are those in CameraInfos when the derived list subscribes.
            var selectionChanged = Observable.Merge(CameraInfos.Select(x => x.WhenAnyValue(y => y.IsSelected)).Merge().Select(x => Unit.Default), throttleFilterChanged);

            SelectedCameraInfos = CameraInfos.CreateDerivedCollection(x => x,
                filter: x => x.IsSelected && filterProvider.DeviceFilter.IsMatch(x.RenvetecDevice),
                signalReset: selectionChanged);

            // With an empty Models this never emits, so the flag stays false.
            this.WhenAnyValue(x => x.Models).Where(x => x.Count > 0).Select(x => x.Any(se => se.ScheduleEntry.IsContinuousAllCameras())).BindTo(this, x => x.RecordContinuousAllCameras);

            // WhenAnyObservable follows whichever list CameraInfos currently holds. ItemChanged
            // covers a camera's property changes; Changed covers cameras added or removed.
            var itemChangedWithFlattening =
                this.WhenAnyObservable(x => x.CameraInfos.ItemChanged).Select(_ => Unit.Default);

            var changedWithFlattening =
                this.WhenAnyObservable(x => x.CameraInfos.Changed).Select(_ => Unit.Default);

            // Each signal recounts the whole list; the value is 0 until the first signal.
            Observable.Merge(itemChangedWithFlattening, changedWithFlattening).Select(x => CameraInfos).Select(m => m.Count(x => x.IsContinuousRecording)).ToProperty(this, x => x.ContinuousRecordingCameras, out _contRecordingCameras, 0);
            Observable.Merge(itemChangedWithFlattening, changedWithFlattening).Select(x => CameraInfos).Select(m => m.Count(x => x.EventMode == EventMode.Alarm)).ToProperty(this, x => x.AlarmRecordingCameras, out _alarmRecordingCameras, 0);
            Observable.Merge(itemChangedWithFlattening, changedWithFlattening).Select(x => CameraInfos).Select(m => m.Count(x => x.EventMode == EventMode.Analytic)).ToProperty(this, x => x.AnalyticRecordingCameras, out _analyticRecordingCameras, 0);
            Observable.Merge(itemChangedWithFlattening, changedWithFlattening).Select(x => CameraInfos).Select(m => m.Count(x => x.EventMode == EventMode.Motion)).ToProperty(this, x => x.MotionRecordingCameras, out _motionRecordingCameras, 0);

            // The column is 100 wide unless the authorization is in IP camera mode, and this is
            // rechecked on each login and logout.
            var renvetecSystemColumnWidth = GetIsRenvetecSystem(authorization).Select(x => x ? 100 : 0);
            renvetecSystemColumnWidth.Subscribe(x => RenvetecSystemColumnWidth = x);
        }

        /// <summary>
        /// Emits the current value first, then again after every UserLogin or UserLogout event;
        /// true means IPCameraMode is off.
        /// </summary>
        static IObservable<bool> GetIsRenvetecSystem(UtilitiesBase.IAuthorization authorization) {
            return Observable.FromEventPattern(
                                   h => authorization.UserLogin += h,
                                   h => authorization.UserLogin -= h)
                               .Merge(Observable.FromEventPattern(
                                   h => authorization.UserLogout += h,
                                   h => authorization.UserLogout -= h))
                               .Select(x => !authorization.IPCameraMode)
                               .StartWith(!authorization.IPCameraMode);
        }

        /// <summary>
        /// Writes the all-day sentinel: 08:00:00 UTC on day 2 of year 1 as the start and 07:59:59
        /// as the end, so AllDay sees a start minus end of one second.
        /// </summary>
        void DefaultDailyTimes() {
            var DEFAULT_TIME = new DateTime(1, 1, 2, 8, 0, 0, DateTimeKind.Utc);
            DailyStartTime = DEFAULT_TIME;
            DailyEndTime = DEFAULT_TIME.AddSeconds(-1);
        }

        /// <summary>
        /// Yields all seven days in DayOfWeek order, each pre-selected when the first entry's
        /// DaysOfWeek contains it; with no entry, none is selected.
        /// </summary>
        IEnumerable<SelectableItem<DayOfWeek>> GetAllDaysOfWeek()
        {
            var dayOfWeeks = Models.Select(y => y.ScheduleEntry).FirstOrDefault()?.DaysOfWeek ?? new List<DayOfWeek>();

            return Enum.GetValues(typeof(DayOfWeek)).Cast<DayOfWeek>()
                .Select(dayOfWeek => SelectableItem.From(dayOfWeek, dayOfWeeks.Contains(dayOfWeek)));
        }

        /// <summary>
        /// Each camera gets the entries of Models that contain its UDN, plus a live view of
        /// RecordContinuousAllCameras; a pair without a Device gives null.
        /// </summary>
        CameraInfoViewModel DevicePairToCameraInfoViewModel(DevicePair x)
        {
            var device = x.Device;
            if (device == null)
                return null;

            var recordContAllCams = this.WhenAnyValue(y => y.RecordContinuousAllCameras);
            var udn = device.UDN;
            var models = Models.Where(se => se.ScheduleEntry.ContainsUdn(udn));
            return new CameraInfoViewModel(device, x.RenvetecDevice, models.Select(y => y.ScheduleEntry), _smAttributes, recordContAllCams, _eventProvider, _recordingAssociationProvider);
        }

        bool AllDay(DateTime dailyStartTime, DateTime dailyEndTime) {
            // "All day" is an end time one second before the start time.
            var diff = dailyStartTime - dailyEndTime;

            // The difference is truncated to whole seconds. Start 08:00:00 and end 07:59:59 give
            // 1, so true; start 09:00 and end 10:00 give -3600, so false.
            return (int)diff.TotalSeconds == 1;
        }

        /// <summary>
        /// Builds one ScheduleEntry from the editor fields, with ScheduleType Unknown and the
        /// combined state of all Models; the lists the current pattern does not use are written
        /// empty.
        /// </summary>
        EditableModel<ScheduleEntry> GetModel(string entryGroup) {
            var modelState = GetModelState();
            var pattern = RecurrencePatternMode;

            var scheduleEntry = new ScheduleEntry() {
                // Parts of time model
                DailyEndTime = DailyEndTime,
                DailyStartTime = DailyStartTime,

                // Validity
                EndDate = EndDate,
                StartDate = StartDate,

                EntryGroup = entryGroup,

                ScheduleType = ScheduleType.Unknown,
            };

            // For Error no case matches, and the three lists keep ScheduleEntry's defaults.
            switch (pattern) {
                case RecurrencePatternMode.Daily: {
                    scheduleEntry.DaysOfMonth = new List<int>();
                    scheduleEntry.DaysOfWeek = new List<DayOfWeek>();
                    scheduleEntry.Months = new List<Month>();
                    break;
                }
                case RecurrencePatternMode.Weekly: {
                    scheduleEntry.DaysOfMonth = new List<int>();
                    scheduleEntry.DaysOfWeek = DaysOfWeek.ToList();
                    scheduleEntry.Months = new List<Month>();
                    break;
                }
                case RecurrencePatternMode.Monthly: {
                    // Monthly and Yearly hand over the view model's own list objects, not copies.
                    scheduleEntry.DaysOfMonth = DaysOfMonth;
                    scheduleEntry.DaysOfWeek = new List<DayOfWeek>();
                    scheduleEntry.Months = Months;
                    break;
                }
                case RecurrencePatternMode.Yearly: {
                    scheduleEntry.DaysOfMonth = DaysOfMonth;
                    scheduleEntry.DaysOfWeek = new List<DayOfWeek>();
                    scheduleEntry.Months = Months;
                    break;
                }
            }

            return EditableModel.Model(modelState, scheduleEntry);
        }

        ModelState GetModelState() {
            // Any Modified entry makes the result Modified; otherwise it is Saved, which is also
            // the result when Models is empty.
            return GetModelStates().Aggregate(ModelState.Saved, (acc, next) => acc == ModelState.Modified || next == ModelState.Modified ? ModelState.Modified : ModelState.Saved);
        }

        IEnumerable<ModelState> GetModelStates() {
            var modelStates = Models.Select(model => GetModelState(model.ScheduleEntry));
            return modelStates;
        }

        ModelState GetModelState(ScheduleEntry se) {
            // SequenceEqual is order-sensitive, so [1, 15] against [15, 1] counts as modified. The
            // times and dates are compared as full DateTime values.
            bool modified = se.DailyStartTime != DailyStartTime ||
                   se.DailyEndTime != DailyEndTime ||
                   se.EndDate != EndDate ||
                   se.StartDate != StartDate ||
                   se.DaysOfMonth.SequenceEqual(DaysOfMonth) == false ||
                   se.DaysOfWeek.SequenceEqual(DaysOfWeek) == false ||
                   se.Months.SequenceEqual(Months) == false ||
                   CalculateRecurrencePattern(se) != RecurrencePatternMode;

            var result = modified ? ModelState.Modified : ModelState.Saved;
            return result;
        }

        RecurrencePatternMode CalculateRecurrencePattern(ScheduleEntry se) {
            var calculateRecurrencePatternMode = RecurrencePatternHelper.CalculateRecurrencePatternMode(se.DaysOfMonth, se.DaysOfWeek, se.Months);
            return calculateRecurrencePatternMode;
        }

        /// <summary>
        /// Iterator: nothing is built until enumeration, and each enumeration reads the editor's
        /// current values again. The continuous entry, when present, comes first, followed by every
        /// model from cameras whose NvrAssociation equals deviceUdn.
        /// </summary>
        public IEnumerable<EditableModel<ScheduleEntry>> GetModels(string deviceUdn, string entryGroup) {
            var model = GetModel(entryGroup);

            var contModel = GetContinuousModel(deviceUdn);

            ModelState? contState = GetContinuousModelState(contModel);

            var civms = CameraInfos.Where(civm => civm.NvrAssociation == deviceUdn);
            // Without a continuous state there is no entry for continuous recording on all cameras.
            if (contState != null) {
                yield return model.Select(m => EditableModel.Model(contState.Value, new ScheduleEntry() {
                    DailyStartTime = m.DailyStartTime,
                    DailyEndTime = m.DailyEndTime,
                    DaysOfMonth = m.DaysOfMonth,
                    DaysOfWeek = m.DaysOfWeek,
                    EndDate = m.EndDate,
                    Months = m.Months,
                    StartDate = m.StartDate,
                    EntryGroup = m.EntryGroup,
                    ScheduleType = m.ScheduleType,



                    EntryNumber = contModel == null ? 0 : contModel.EntryNumber,
                    ScheduleEvent = null,
                    ScheduleVideoOutputs = new List<ScheduleVideoOutput>() { new ScheduleVideoOutput() {

                        
                        OutputURI = "*/*",
                        Location = null,
                        Group = null,
                        PreAlarm = TimeSpan.Zero,
                        Duration = TimeSpan.Zero,
                        DeletionPriority = 1

                    } },
                }));
            }

            foreach (var civmModel in civms.SelectMany(civm => civm.GetModels(model)))
                yield return civmModel;
        }

        /// <summary>
        /// Flag on with an entry present gives Saved; flag off with none gives null, so nothing is
        /// emitted; flag on with none gives Added; flag off with an entry present gives Deleted.
        /// </summary>
        ModelState? GetContinuousModelState(ScheduleEntry contModel) {
            var hasContModel = contModel != null;

            if (RecordContinuousAllCameras && hasContModel)
                return ModelState.Saved;
            else if (!RecordContinuousAllCameras && !hasContModel)
                return null;

            return hasContModel ? ModelState.Deleted : ModelState.Added;
        }

        ScheduleEntry GetContinuousModel(string deviceUdn) {
            var contModel = Models.Where(x => x.DeviceUdn == deviceUdn && x.ScheduleEntry.ContainsUdn("*/*")).Select(x => x.ScheduleEntry).FirstOrDefault();
            return contModel;
        }
    }
}
