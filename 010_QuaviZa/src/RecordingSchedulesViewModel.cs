/*
 * Backs a screen of recording schedules that loads, adds, saves and deletes them. When IsActive
 * becomes true, RefreshSchedules waits for a device search on the device list and then fetches
 * schedules from the schedule provider, rebuilding Schedules; when it becomes false the list is
 * cleared. ActiveSchedule is worked out again whenever the list or any item in it changes. Saving
 * runs every item's own save command and then reloads. Deleting asks for confirmation, calls the
 * provider, and removes the item only when the returned report succeeds.
 */
namespace QuaviZa
{
    using System;
    using System.Diagnostics;
    using System.Linq;
    using System.Reactive;
    using System.Reactive.Concurrency;
    using System.Reactive.Linq;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Forms;

    using SeldaVio;
    using SeldaVio.Renvetec;
    using SeldaVio.Renvetec.Recording;

    using ReactiveUI;

    using UtilitiesBase;

    using RecordingSchedule = SeldaVio.Renvetec.Recording.RecordSchedule;
    using Recording = SeldaVio.Renvetec.Recording;

    using MessageBox = System.Windows.MessageBox;

    public class RecordingSchedulesViewModel : ReactiveObject
    {
        private readonly IScheduleProvider _scheduleProvider;
        private readonly ISmAttributes _smAttributes;
        private readonly IDeviceFilterProvider _deviceFilterProvider;
        private readonly IEventProvider _eventProvider;
        private readonly IScheduler _scheduler;
        private readonly IRecordingAssociationProvider _recordingAssociationProvider;
        private readonly IAuthorization _authorization;
        private readonly Control _control;

        /// <summary>
        /// Switching this drives loading: true starts RefreshSchedules and false empties Schedules,
        /// both on the main thread.
        /// </summary>
        private bool _isActive;

        public bool IsActive
        {
            get { return _isActive; }
            set { this.RaiseAndSetIfChanged(ref _isActive, value); }
        }

        /// <summary>
        /// The constructor subscribes to the list instance that exists at that time, and the
        /// refresh handler clears and refills that same instance in place.
        /// </summary>
        private ReactiveList<ScheduleViewModel> _schedules;

        public ReactiveList<ScheduleViewModel> Schedules
        {
            get { return _schedules; }
            set { this.RaiseAndSetIfChanged(ref _schedules, value); }
        }

        /// <summary>
        /// Built from the device list filtered to one device type URN and handed to every schedule
        /// view model; RecorderList below works the same way for recorders.
        /// </summary>
        private DevicePairList _cameraList;

        public DevicePairList CameraList
        {
            get { return _cameraList; }
            set { this.RaiseAndSetIfChanged(ref _cameraList, value); }
        }

        private DevicePairList _recorderList;

        public DevicePairList RecorderList
        {
            get { return _recorderList; }
            set { this.RaiseAndSetIfChanged(ref _recorderList, value); }
        }

        private readonly ObservableAsPropertyHelper<ScheduleViewModel> _activeSchedule;

        public ScheduleViewModel ActiveSchedule
        {
            get { return _activeSchedule.Value; }
        }

        private readonly ObservableAsPropertyHelper<string> _reloadSchedulesTitle;

        public string ReloadSchedulesTitle
        {
            get { return _reloadSchedulesTitle.Value; }
        }

        /// <summary>
        /// Starts false through the ToProperty initial value, and becomes true only while neither
        /// RefreshSchedules nor SaveSchedules is running.
        /// </summary>
        private readonly ObservableAsPropertyHelper<bool> _changeSchedulesControlsEnabled;

        public bool ChangeSchedulesControlsEnabled
        {
            get { return _changeSchedulesControlsEnabled.Value; }
        }
        
        public ReactiveCommand<Schedule[]> RefreshSchedules { get; private set; }

        public ReactiveCommand<ScheduleViewModel> AddNewSchedule { get; private set; }

        public ReactiveCommand<object> DeleteSelectedSchedule { get; private set; }

        /// <summary>
        /// Does the actual deletion, without asking; DeleteSelectedSchedule asks for confirmation
        /// and then invokes this.
        /// </summary>
        public ReactiveCommand<Tuple<ScheduleViewModel, ITaskReport<Unit>>> ExecuteDeleteSelectedSchedule { get; private set; }

        public ReactiveCommand<ITaskReport<Unit>> SaveSchedules { get; private set; }

        public RecordingSchedulesViewModel(IScheduleProvider scheduleProvider, ISystemManagerDeviceList deviceList, ISmAttributes smAttributes, IDeviceFilterProvider deviceFilterProvider, IEventProvider eventProvider, IScheduler scheduler, IRecordingAssociationProvider recordingAssociationProvider, IAuthorization authorization)
        {
            _scheduleProvider = scheduleProvider;
            _smAttributes = smAttributes;
            _deviceFilterProvider = deviceFilterProvider;
            _eventProvider = eventProvider;
            _scheduler = scheduler;
            _recordingAssociationProvider = recordingAssociationProvider;
            _authorization = authorization;
            _control = new Control();
            _control.CreateControl();

            Schedules = new ReactiveList<ScheduleViewModel>();

            CameraList = new DevicePairList(deviceList, "urn:schemas-dranetia-com:device:Camera:1");
            RecorderList = new DevicePairList(deviceList, "urn:schemas-dranetia-com:device:NetworkVideoRecorder:1");

            // WhenAnyValue emits the current value on subscription, which is false at
            // construction, so only the clearing branch runs then; the refresh branch runs on a
            // later change, after RefreshSchedules has been assigned below.
            var whenIsActive = this.WhenAnyValue(x => x.IsActive).ObserveOn(RxApp.MainThreadScheduler);
            whenIsActive.Where(active => active).Subscribe(x => RefreshSchedules.Execute(null));
            whenIsActive.Where(active => !active).Subscribe(x => Schedules.Clear());

            // schedules emits once per add, remove or reset. scheduleChanged takes a fresh
            // snapshot of the items on each of those, merges their Changed streams, and uses
            // Switch to drop the streams of the previous snapshot. The merged result fires on
            // either kind of change.
            var schedules = Schedules.Changed.Select(c => Unit.Default);
            var scheduleChanged =
                schedules.Select(_ => Schedules.Select(item => item.Changed))
                         .Select(_ => _.Merge()).Switch().Select((a, _) => Unit.Default);
            var scheduleChange = schedules.Merge(scheduleChanged);

            // Recomputed from scratch on every change: with items A and B both selected it yields
            // A, and with none selected it yields null. A null value makes the delete commands
            // unavailable.
            _activeSchedule =
                scheduleChange.Select(
                    schedule => Schedules.FirstOrDefault(x => x.IsSelected))
                              .ToProperty(this, x => x.ActiveSchedule);

            // The schedule fetch starts only after the device search completes, and the command's
            // IsExecuting stays true until PerformSmSearch's event arrives.
            RefreshSchedules = ReactiveCommand.CreateAsyncTask(async x =>
                {
                    Trace.TraceInformation("Recording Schedules: Performing SM Search");
                    await PerformSmSearch(deviceList);
                    Trace.TraceInformation("Recording Schedules: SM Search Complete");
                    return await _scheduleProvider.GetAsync();
                });
            // Every load replaces all view models with new ones, so edits that have not been saved
            // are discarded by a refresh.
            RefreshSchedules.Select(
                    collection =>
                    collection.Select(ScheduleToScheduleViewModel).ToArray())
                .Subscribe(list =>
                           {
                               // It makes performance sense to block the Changed event, since Schedules only
                               // holds references to objects for which we are observing changes.
                               using (Schedules.SuppressChangeNotifications())
                               {
                                   Schedules.Clear();
                                   foreach (var item in list) Schedules.Add(item);
                               }
                           });
            _reloadSchedulesTitle = RefreshSchedules.IsExecuting.Select(x => x ? "Loading Schedules" : "Reload Schedules")
                                                    .ToProperty(this, x => x.ReloadSchedulesTitle);

            // The new schedule exists only in memory, with one blank time configuration, until
            // SaveSchedules persists it.
            AddNewSchedule = ReactiveCommand.CreateAsyncTask(_ =>
                {
                    var newSchedule = new Schedule
                    {
                        Name = "Untitled Schedule",
                        RecordingSchedules = new System.Collections.Generic.List<Recording.RecordSchedule>(),
                    };

                    var vm = ScheduleToScheduleViewModel(newSchedule);
                    vm.TimeConfigViewModels.Add(NewTimeConfigViewModel());
                    return Task.FromResult(vm);
                });
            AddNewSchedule.Subscribe(vm =>
            {
                // Clears the current selection before appending the new item.
                var selected = ActiveSchedule;
                if (selected != null) selected.IsSelected = false;
                Schedules.Add(vm);
            });

            SaveSchedules = ReactiveCommand.CreateAsyncTask(async _ =>
                {
                    // All schedules are saved at once and Task.WhenAll waits for all of them. The
                    // reload then runs whether or not they succeeded, and the reports are merged
                    // into one.
                    var tasks = Schedules.Select(
                        schedule => schedule.SaveChanges.ExecuteAsyncTask());
                    var reports = await Task.WhenAll(tasks);
                    RefreshSchedules.Execute(null);
                    return TaskReport.ToUnitTaskReport(reports);
                }, RxApp.MainThreadScheduler);
            // A failed merged report shows its log lines in a single dialog.
            SaveSchedules
                .Where(t => !t.IsSuccessful)
                .Subscribe(failure =>
                {
                    MessageBox.Show(
                        "An error occurred while saving this schedule.\r\n" +
                        string.Join("\r\n", failure.Log) +
                        "\r\n\r\nYou may need to reload the schedules.",
                                "Utilities",
                                MessageBoxButton.OK,
                                MessageBoxImage.Exclamation);
                });

            _changeSchedulesControlsEnabled =
                RefreshSchedules
                    .IsExecuting
                    .CombineLatest(
                        SaveSchedules.IsExecuting,
                        (a, b) => a || b)
                    .Select(x => !x)
                    .ToProperty(this, x => x.ChangeSchedulesControlsEnabled, false);

            // Delete becomes possible only while ActiveSchedule is not null.
            var whenActiveScheduleChanged =
                this.WhenAnyValue(x => x.ActiveSchedule).Select(x => x != null);

            ExecuteDeleteSelectedSchedule =
                ReactiveCommand.CreateAsyncTask(whenActiveScheduleChanged, _ => OnDeleteSelectedSchedule());

            // The result is handled on the main thread because it changes Schedules and may show a
            // dialog.
            ExecuteDeleteSelectedSchedule
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(AfterDeleteSelectedSchedule);

            // Shares the delete command's can-execute stream, so the confirmation is only offered
            // when deleting is possible. Only a Yes answer passes through to
            // ExecuteDeleteSelectedSchedule.
            DeleteSelectedSchedule =
                ReactiveCommand.Create(ExecuteDeleteSelectedSchedule.CanExecuteObservable);
            DeleteSelectedSchedule
                .Where(
                    a =>
                        System.Windows.MessageBox.Show(
                            "Are you sure you want to delete the selected schedule?",
                            "Utilities",
                            MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                .InvokeCommand(ExecuteDeleteSelectedSchedule);

            // Exceptions from the ActiveSchedule stream and from the refresh task are shown as a
            // message.
            _activeSchedule.ThrownExceptions.Subscribe(e => MessageBox.Show(e.Message));
            RefreshSchedules.ThrownExceptions.Subscribe(e => MessageBox.Show(e.Message));
        }

        private Task PerformSmSearch(ISystemManagerDeviceList deviceList)
        {
            // The handler is declared as null first so the lambda can refer to itself and detach
            // after the first completion event. That event completes the returned task.
            var tcs = new TaskCompletionSource<bool>();
            EventHandler handler = null;
            handler = (a, _) =>
                {
                    tcs.SetResult(true);
                    deviceList.SmSearchComplete -= handler;
                };
            // The handler is attached before the search starts, so a search that finishes at once
            // is not missed.
            deviceList.SmSearchComplete += handler;
            deviceList.SmGetDevicesAsync();
            return tcs.Task;
        }

        /// <summary>
        /// Starts with no entries and gets only CameraList, unlike schedule view models, which also
        /// get RecorderList.
        /// </summary>
        private TimeConfigViewModel NewTimeConfigViewModel()
        {
            return new TimeConfigViewModel(
                new ScheduleEntryItem[] { },
                _smAttributes,
                _deviceFilterProvider,
                CameraList,
                _eventProvider,
                _scheduler,
                _recordingAssociationProvider,
                _authorization);
        }

        private ScheduleViewModel ScheduleToScheduleViewModel(Schedule y)
        {
            return new ScheduleViewModel(
                y,
                _smAttributes,
                RecorderList,
                CameraList,
                _deviceFilterProvider,
                _eventProvider,
                _scheduleProvider,
                _scheduler,
                _recordingAssociationProvider,
                _authorization);
        }

        private async Task<Tuple<ScheduleViewModel, ITaskReport<Unit>>> OnDeleteSelectedSchedule()
        {
            // The selected item is captured before the await and returned with the report.
            // AfterDeleteSelectedSchedule then acts on that item even if the selection has changed
            // in the meantime.
            var item = ActiveSchedule;
            var report = await _scheduleProvider.DeleteAsync(item.Model);
            return Tuple.Create(item, report);
        }

        private void AfterDeleteSelectedSchedule(Tuple<ScheduleViewModel, ITaskReport<Unit>> x)
        {
            // On failure the item stays in the list and the user is told to reload. On success it
            // is removed locally without refetching.
            if (!x.Item2.IsSuccessful)
            {
                MessageBox.Show(
                    $"The schedule {x.Item1.Name} could not be deleted as requested. Please select reload schedules.");
                return;
            }

            Schedules.Remove(x.Item1);
        }
    }
}
