/*
 * Loads the camera streams of a device list while IsActive is true, wraps each one in a
 * CameraStreamViewModel, and shows the subset that matches the filters the user has enabled.
 * Turning IsActive on fetches four attributes on the thread pool and then starts SetupStreams.
 * SetupStreams does an initial load of every device, then keeps adding and removing streams as
 * devices appear and disappear, and all of it reaches Streams on the hidden control's thread.
 * Changes to the derived view models are throttled into snapshots that rebuild the seven filter
 * lists. Enabling or disabling a filter re-runs the predicate over FilteredStreamViewModels, which
 * in turn feeds the global option lists, the count, and the apply, reset and save commands.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using SeldaVio;
using SeldaVio.Renvetec;
using Renvetec.Core;
using Renvetec.Framework;
using ReactiveUI;

namespace QuaviZa.StreamSettings
{
    public partial class StreamSettingsViewModel : ReactiveObject, IDisposable
    {
        /// <summary>
        /// Each of these lists is replaced as a whole by the list built from the latest throttled
        /// snapshot of StreamViewModels.
        /// </summary>
        private readonly ObservableAsPropertyHelper<IList<Filter<int>>> _channelFilters;
        private readonly ObservableAsPropertyHelper<IList<Filter<string>>> _encodingFilters;
        private readonly ObservableAsPropertyHelper<IList<Filter<StreamSize>>> _resolutionFilters;
        private readonly ObservableAsPropertyHelper<IList<Filter<float>>> _framerateFilters;
        private readonly ObservableAsPropertyHelper<IList<Filter<string>>> _groupFilters;
        private readonly ObservableAsPropertyHelper<IList<Filter<string>>> _locationFilters;
        private readonly ObservableAsPropertyHelper<IList<Filter<string>>> _modelFilters;
        /// <summary>
        /// The values that the filtered subset offers as a whole, used as the choices for the
        /// global settings.
        /// </summary>
        private readonly ObservableAsPropertyHelper<IList<string>> _globalEncodings;
        private readonly ObservableAsPropertyHelper<IList<StreamSize>> _globalResolutions;
        private readonly ObservableAsPropertyHelper<IList<float>> _globalFramerates;
        private readonly ObservableAsPropertyHelper<IList<int>> _globalBitrates;
        /// <summary>
        /// Turning on any of these four flags enables ApplyToGrid, and each flag decides whether
        /// its matching global value is written.
        /// </summary>
        private bool _applyGlobalFramerate;
        private bool _applyGlobalResolution;
        private bool _applyGlobalEncoding;
        private bool _applyGlobalBitrate;
        /// <summary>
        /// ApplyToGrid writes these values only to cameras whose own option list contains the exact
        /// value.
        /// </summary>
        private string _globalEncoding;
        private StreamSize _globalResolution;
        private float _globalFramerate;
        private int _globalBitrate;
        /// <summary>
        /// Toggling this value starts or tears down the whole stream pipeline (see the subscription
        /// in the constructor).
        /// </summary>
        private bool _isActive;
        private readonly ObservableAsPropertyHelper<int> _totalSelectedCameras;
        /// <summary>
        /// Used only as the target for ObserveOn, so work posted through it runs on the thread that
        /// created the control.
        /// </summary>
        private readonly Control _control;
        /// <summary>
        /// Holds the add/remove subscriptions from SetupStreams. Assigning a new value, or null,
        /// disposes the one held before.
        /// </summary>
        private readonly SerialDisposable _streamsSetup;

        public IList<Filter<int>> ChannelFilters => _channelFilters.Value;

        public IList<Filter<string>> EncodingFilters => _encodingFilters.Value;

        public IList<Filter<StreamSize>> ResolutionFilters => _resolutionFilters.Value;

        public IList<Filter<float>> FramerateFilters => _framerateFilters.Value;

        public IList<Filter<string>> GroupFilters => _groupFilters.Value;

        public IList<Filter<string>> LocationFilters => _locationFilters.Value;

        public IList<Filter<string>> ModelFilters => _modelFilters.Value;

        public IList<string> GlobalEncodings => _globalEncodings.Value;

        public IList<StreamSize> GlobalResolutions => _globalResolutions.Value;

        public IList<float> GlobalFramerates => _globalFramerates.Value;

        public IList<int> GlobalBitrates => _globalBitrates.Value;

        public bool ApplyGlobalFramerate
        {
            get { return _applyGlobalFramerate; }
            set { this.RaiseAndSetIfChanged(ref _applyGlobalFramerate, value); }
        }

        public bool ApplyGlobalResolution
        {
            get { return _applyGlobalResolution; }
            set { this.RaiseAndSetIfChanged(ref _applyGlobalResolution, value); }
        }

        public bool ApplyGlobalEncoding
        {
            get { return _applyGlobalEncoding; }
            set { this.RaiseAndSetIfChanged(ref _applyGlobalEncoding, value); }
        }

        public bool ApplyGlobalBitrate
        {
            get { return _applyGlobalBitrate; }
            set { this.RaiseAndSetIfChanged(ref _applyGlobalBitrate, value); }
        }

        public string GlobalEncoding
        {
            get { return _globalEncoding; }
            set { this.RaiseAndSetIfChanged(ref _globalEncoding, value); }
        }

        public StreamSize GlobalResolution

        {
            get { return _globalResolution; }
            set { this.RaiseAndSetIfChanged(ref _globalResolution, value); }
        }

        public float GlobalFramerate
        {
            get { return _globalFramerate; }
            set { this.RaiseAndSetIfChanged(ref _globalFramerate, value); }
        }

        public int GlobalBitrate
        {
            get { return _globalBitrate; }
            set { this.RaiseAndSetIfChanged(ref _globalBitrate, value); }
        }

        public bool IsActive
        {
            get { return _isActive; }
            set { this.RaiseAndSetIfChanged(ref _isActive, value); }
        }

        public int TotalSelectedCameras => _totalSelectedCameras.Value;

        /// <summary>
        /// The source list. Additions from the device pipelines are marshalled onto _control's
        /// thread before they touch it.
        /// </summary>
        public ReactiveList<CameraStream> Streams { get; set; }

        /// <summary>
        /// One CameraStreamViewModel per CameraStream, kept in step with Streams.
        /// </summary>
        public IReactiveDerivedList<CameraStreamViewModel> StreamViewModels { get; protected set; }

        /// <summary>
        /// Re-evaluated with ViewModelFilterPredicate each time updateTrigger fires.
        /// </summary>
        public IReactiveDerivedList<CameraStreamViewModel> FilteredStreamViewModels { get; protected set; }

        public IReactiveCommand ApplyToGrid { get; set; }

        public IReactiveCommand ResetGrid { get; set; }

        public IReactiveCommand SaveAll { get; set; }

        public StreamSettingsViewModel(IDeviceList list, ISmAttributes smAttributes)
        {
            // Registers the same four names that DownloadSmAttributes later fetches. The last
            // three are scoped to the camera device type that is also used to pick child devices.
            smAttributes.RegisterAttribute("friendlyName");
            smAttributes.RegisterAttribute("CameraNumber", "urn:schemas-dranetia-com:device:Camera:1");
            smAttributes.RegisterAttribute("SYS_PERM_Group", "urn:schemas-dranetia-com:device:Camera:1");
            smAttributes.RegisterAttribute("SYS_PERM_Location", "urn:schemas-dranetia-com:device:Camera:1");

            _control = new Control();
            // CreateControl forces the window handle to exist now, which ObserveOn(_control) needs
            // before it can post to this thread.
            _control.CreateControl();

            _streamsSetup = new SerialDisposable();

            Streams = new ReactiveList<CameraStream>();
            StreamViewModels = Streams.CreateDerivedCollection(cs => new CameraStreamViewModel(this, smAttributes, cs));

            // On true, the attributes are downloaded off the calling thread first, and only after
            // that await are the streams set up. On false, the live add/remove subscriptions are
            // disposed before Streams is cleared, which also empties both derived collections.
            this.ObservableForProperty(x => x.IsActive)
                .Select(x => x.Value)
                .Subscribe(async active =>
                {
                    if (active)
                    {
                        await Task.Run(() => DownloadSmAttributes(smAttributes));
                        _streamsSetup.Disposable = SetupStreams(list);
                    }
                    else
                    {
                        _streamsSetup.Disposable = null;
                        Streams.Clear();
                    }
                });

            // Fires on any change to StreamViewModels while active and on every AttributesObtained
            // notification. StartWith adds one immediate signal so that the first snapshot is
            // taken even with no streams.
            var changes = StreamViewModels.Changed
                .Where(x => IsActive)
                .Select(x => Unit.Default)
                .Merge(smAttributes.AttributesObtained.ObserveOn(_control))
                .StartWith(Unit.Default);

            // Throttle waits until a full second passes with no change, so many streams added one
            // after another produce one snapshot instead of one per stream. Throttle emits on a
            // timer thread, which is why ObserveOn comes before the snapshot is taken.
            var updates = changes
                .Throttle(TimeSpan.FromMilliseconds(1000))
                .ObserveOn(_control)
                .Select(_ => StreamViewModels.ToArray());

            // All seven lists come from the same snapshot. SelectDistinct suits settings a stream
            // has one of, and SelectManyDistinct suits settings it has several of.
            _channelFilters = updates.Select(p => Helper.Trace("Fetching StreamNumber FilterList", () => p.SelectDistinct(c => c.StreamNumber).ToFilterList())).ToProperty(this, x => x.ChannelFilters);
            _modelFilters = updates.Select(p => Helper.Trace("Fetching Models FilterList", () => p.SelectDistinct(c => c.Model).ToFilterList())).ToProperty(this, x => x.ModelFilters);
            _encodingFilters = updates.Select(p => Helper.Trace("Fetching Encodings FilterList", () => p.SelectManyDistinct(c => c.Encodings).ToFilterList())).ToProperty(this, x => x.EncodingFilters);
            _resolutionFilters = updates.Select(p => Helper.Trace("Fetching Resolutions FilterList", () => p.SelectManyDistinct(c => c.Resolutions).ToFilterList())).ToProperty(this, x => x.ResolutionFilters);
            _framerateFilters = updates.Select(p => Helper.Trace("Fetching Framerates FilterList", () => p.SelectManyDistinct(c => c.Framerates).ToFilterList())).ToProperty(this, x => x.FramerateFilters);
            _groupFilters = updates.Select(p => Helper.Trace("Fetching Groups FilterList", () => p.SelectManyDistinct(c => c.Groups).ToFilterList())).ToProperty(this, x => x.GroupFilters);
            _locationFilters = updates.Select(p => Helper.Trace("Fetching Locations FilterList", () => p.SelectManyDistinct(c => c.Locations).ToFilterList())).ToProperty(this, x => x.LocationFilters);

            // Any signal is enough, because the derived collection only uses it as a cue to re-run
            // the predicate, so the values are flattened to 1.
            var updateTrigger = Observable.Merge
            (
                ObservableFromListOfItems(x => x.ChannelFilters),
                ObservableFromListOfItems(x => x.ModelFilters),
                ObservableFromListOfItems(x => x.EncodingFilters),
                ObservableFromListOfItems(x => x.LocationFilters),
                ObservableFromListOfItems(x => x.GroupFilters),
                ObservableFromListOfItems(x => x.ResolutionFilters),
                ObservableFromListOfItems(x => x.FramerateFilters),
                changes
            )
            .Select(x => 1);


            // The selector is the identity and no ordering comparer is given. Only the predicate,
            // driven by updateTrigger, decides membership.
            FilteredStreamViewModels = StreamViewModels.CreateDerivedCollection(presenter => presenter, ViewModelFilterPredicate, null, updateTrigger);

            // Each change republishes the same collection, and the global lists below enumerate it
            // at that moment.
            var presenters = FilteredStreamViewModels.Changed.Select(_ => FilteredStreamViewModels);

            // Example: one passing camera offers 15 and 30 fps and another offers 30 and 60.
            // GlobalFramerates then holds 15, 30 and 60, and applying 60 changes only the second
            // camera.
            _globalEncodings = presenters.Select(p => p.SelectManyDistinct(x => x.Encodings).ToList()).ToProperty(this, x => x.GlobalEncodings);
            _globalResolutions = presenters.Select(p => p.SelectManyDistinct(x => x.Resolutions).ToList()).ToProperty(this, x => x.GlobalResolutions);
            _globalFramerates = presenters.Select(p => p.SelectManyDistinct(x => x.Framerates).ToList()).ToProperty(this, x => x.GlobalFramerates);
            _globalBitrates = presenters.Select(p => p.SelectManyDistinct(x => x.Bitrates).ToList()).ToProperty(this, x => x.GlobalBitrates);
            
            // This counts entries of FilteredStreamViewModels, and each entry is one stream, so a
            // camera with two passing streams contributes 2.
            _totalSelectedCameras = FilteredStreamViewModels.Changed.Select(_ => FilteredStreamViewModels.Count).ToProperty(this, x => x.TotalSelectedCameras);

            // This must come after FilteredStreamViewModels is built, because the commands and
            // their canExecute observables read it.
            SetupCommands();
        }

        /// <summary>
        /// Makes blocking calls, so the constructor runs it through Task.Run. AttributesObtained is
        /// merged into changes, so whenever it fires the filter lists are rebuilt.
        /// </summary>
        private static void DownloadSmAttributes(ISmAttributes smAttributes)
        {
            smAttributes.GetSmAttribute("friendlyName");
            smAttributes.GetSmAttribute("CameraNumber");
            smAttributes.GetSmAttribute("SYS_PERM_Group");
            smAttributes.GetSmAttribute("SYS_PERM_Location");
        }

        /// <summary>
        /// Returns only the live add/remove subscriptions. The initial load owns its own disposable
        /// and releases it once its single batch has been added.
        /// </summary>
        private IDisposable SetupStreams(IDeviceList list)
        {
            var changed = list.Changed;

            // Found is handled like Added, and Lost like Removed (next query).
            var added = changed
                .Where(e => e.Action == DeviceListNotificationAction.Added || e.Action == DeviceListNotificationAction.Found)
                .Select(e => e.RenvetecDevice);

            var removed = changed
                .Where(e => e.Action == DeviceListNotificationAction.Removed || e.Action == DeviceListNotificationAction.Lost)
                .Select(e => e.RenvetecDevice);

            // Enumerating the devices happens on the thread pool so the caller is not blocked.
            Task.Run(() =>
            {
                var devices = list.GetRenvetecDevices().ToObservable();
                // Declared before it is assigned so the Subscribe callback can refer to it. The
                // callback reads it only when it runs after being posted through _control.
                CompositeDisposable disposable = null;
                disposable = new CompositeDisposable
                (
                    Helper.Trace("Initial Load of Streams"),
                    devices
                        .SelectMany(GetCameraStreamsFromRenvetecDevice)
                        .Where(x => x.Length > 0)
                        .SelectMany(x => x)
                        .ToList()
                        .ObserveOn(_control)
                        .Subscribe(streams =>
                        {
                            Helper.TraceItems("ADD", "initial streams", streams.Count, () =>
                            {
                                Streams.AddRange(streams);
                                // Because ToList produces a single batch, the trace handle and
                                // this subscription are released as soon as it has been added.
                                disposable.Dispose();
                            });
                        }, LogException, LogCompletion)
                );
            });

            return new CompositeDisposable
            (
                added.ObserveOn(NewThreadScheduler.Default)
                    .SelectMany(GetCameraStreamsFromRenvetecDevice)
                    .SelectMany(x => x)
                    .Buffer(TimeSpan.FromMilliseconds(2000))
                    .Where(x => x.Count > 0)
                    .ObserveOn(_control)
                    .Subscribe(camera =>
                    {
                        Helper.TraceItems("ADD", "new streams", camera.Count, () =>
                        {
                            Streams.AddRange(camera);
                        });
                    }, LogException, LogCompletion),

                removed.ObserveOn(_control)
                    .SelectMany(renvetec => Streams.Where(x => x.RenvetecDevice == renvetec).ToArray())
                    .Subscribe(stream => Streams.Remove(stream), LogException, LogCompletion)
            );
        }

        /// <summary>
        /// Completion handler for every subscription made in SetupStreams.
        /// </summary>
        private static void LogCompletion()
        {
            Trace.TraceInformation("Completed.");
        }

        /// <summary>
        /// Error handler for those subscriptions. After OnError, Rx delivers nothing more on that
        /// subscription.
        /// </summary>
        private static void LogException(Exception e)
        {
            Trace.TraceError(e.ToString());
        }

        /// <summary>
        /// Emits whenever Enabled changes on a filter in any list published to the given property.
        /// ObservableForProperty skips the value current at subscription, but the first lists
        /// arrive through the one-second throttle, after this subscription exists, so they are
        /// watched too.
        /// </summary>
        private IObservable<Unit> ObservableFromListOfItems<T>(Expression<Func<StreamSettingsViewModel, IList<Filter<T>>>> expression)
        {
            return this.ObservableForProperty(expression)
                .Select(x => x.Value)
                .SelectMany(channels => channels)
                .SelectMany(channel => channel.ObservableForProperty(x => x.Enabled))
                .Select(_ => Unit.Default);
        }

        /// <summary>
        /// A stream must pass every category, and inside a category any enabled value is enough.
        /// Example: channels {1,2} enabled and no model filter enabled means stream 2 of any model
        /// passes and stream 3 fails.
        /// </summary>
        private bool ViewModelFilterPredicate(CameraStreamViewModel viewModel)
        {
            return MatchesFilters(ChannelFilters, viewModel.StreamNumber)
                && MatchesFilters(EncodingFilters, viewModel.CurrentEncoding, string.Empty)
                && MatchesFilterList(LocationFilters, viewModel.Locations)
                && MatchesFilterList(GroupFilters, viewModel.Groups)
                && MatchesFilters(ModelFilters, viewModel.Model, string.Empty)
                && MatchesFilters(ResolutionFilters, viewModel.CurrentResolution)
                && MatchesFilteredFramerates(FramerateFilters, viewModel.CurrentFramerate);
        }

        /// <summary>
        /// With no enabled filter every value passes. A stream whose value equals defaultValue
        /// passes when that placeholder is itself among the enabled filters.
        /// </summary>
        private bool MatchesFilters<T>(IList<Filter<T>> list, T value, T defaultValue = default(T))
        {
            var enabledFilters = GetEnabledFilters(list);
            if (enabledFilters == null) return true;
            if (Equals(value, defaultValue) && enabledFilters.Any(item => Equals(item, defaultValue))) return true;
            return enabledFilters.Contains(value);
        }

        /// <summary>
        /// For the settings a stream has several of (groups, locations): with no enabled filter in
        /// the category every stream passes; otherwise one of the stream's values must be enabled.
        /// </summary>
        private bool MatchesFilterList<T>(IList<Filter<T>> list, IEnumerable<T> values)
        {
            var enabledFilters = GetEnabledFilters(list);
            if (enabledFilters == null) return true;
            // A stream with an empty Groups or Locations sequence fails as soon as any filter in
            // that category is enabled, because Any over nothing is false.
            return values.Any(enabledFilters.Contains);
        }

        /// <summary>
        /// A stream with no current framerate always passes this category. For the others, -1 is
        /// the placeholder value.
        /// </summary>
        private bool MatchesFilteredFramerates(IList<Filter<float>> list, float? value)
        {
            if (!value.HasValue) return true;
            return MatchesFilters(list, value.Value, -1);
        }

        /// <summary>
        /// Returns null rather than an empty array to mean "category unconstrained". A null list,
        /// as before the first snapshot arrives, counts the same way.
        /// </summary>
        private T[] GetEnabledFilters<T>(IList<Filter<T>> list)
        {
            if (list == null || !list.Any(f => f.Enabled)) return null;
            return list.Where(f => f.Enabled)
                        .Select(f => f.Value)
                        .ToArray();
        }

        private void SetupCommands()
        {
            // True when at least one Apply flag is set. StartWith(false) keeps ApplyToGrid
            // disabled until this has a value.
            var mayApplyChanges = this.WhenAnyValue
            (
                x => x.ApplyGlobalEncoding,
                x => x.ApplyGlobalFramerate,
                x => x.ApplyGlobalResolution,
                x => x.ApplyGlobalBitrate,
                (e, f, r, b) => e || f || r || b
            );

            ApplyToGrid = ReactiveCommand.CreateAsyncTask(mayApplyChanges.StartWith(false), _ => Task.Run(() =>
            {
                // Snapshots the filtered subset once. Each enabled setting is then applied
                // independently, in the order encoding, framerate, resolution, bitrate.
                var cameras = FilteredStreamViewModels.ToArray();

                if (ApplyGlobalEncoding)
                {
                    var encoding = GlobalEncoding;
                    // Cameras that do not offer the chosen value are left unchanged rather than
                    // set to something they do not support.
                    foreach (var camera in cameras.Where(vm => vm.Encodings.Contains(encoding)))
                        camera.CurrentEncoding = encoding;
                }

                if (ApplyGlobalFramerate)
                {
                    var framerate = GlobalFramerate;
                    foreach (var camera in cameras.Where(vm => vm.Framerates.Contains(framerate)))
                        camera.CurrentFramerate = framerate;
                }

                if (ApplyGlobalResolution)
                {
                    var resolution = GlobalResolution;
                    foreach (var camera in cameras.Where(vm => vm.Resolutions.Contains(resolution)))
                        camera.CurrentResolution = resolution;
                }

                if (ApplyGlobalBitrate)
                {
                    var bitrate = GlobalBitrate;
                    foreach (var camera in cameras.Where(vm => vm.Bitrates.Contains(bitrate)))
                        camera.CurrentBitrate = bitrate;
                }
            }));

            // Rebuilt on every change to the filtered collection. Every value it yields is true,
            // and the command bodies then pick only view models whose SettingsChanged is set.
            var hasChanges = FilteredStreamViewModels.Changed
                .SelectMany(x => FilteredStreamViewModels)
                .Select(x => x.WhenAnyValue(y => y.SettingsChanged))
                .Switch()
                .Select(x => true);

            ResetGrid = ReactiveCommand.CreateAsyncTask(hasChanges, _ => Task.Run(() =>
            {
                // Only changed view models are refreshed, in parallel on the thread pool.
                var cameras = FilteredStreamViewModels.Where(x => x.SettingsChanged).ToArray();
                Parallel.ForEach(cameras, presenter => presenter.Refresh());
            }));

            SaveAll = ReactiveCommand.CreateAsyncTask(hasChanges, _ => Task.Run(() =>
            {
                var cameras = FilteredStreamViewModels.Where(x => x.SettingsChanged).ToArray();
                // Runs each changed view model's own Apply command, in parallel.
                Parallel.ForEach(cameras, presenter => presenter.Apply.Execute(null));
            }));
        }

        /// <summary>
        /// Emits one array per camera child as its read finishes, in the order they finish, then
        /// completes once every read has ended. Reads that fault or are cancelled emit nothing.
        /// </summary>
        private static IObservable<CameraStream[]> GetCameraStreamsFromRenvetecDevice(RenvetecDevice renvetecDevice)
        {
            var device = renvetecDevice.Device;

            // A device with no Device object yields Empty: no streams, and immediate completion.
            if (device == null) return Observable.Empty<CameraStream[]>();

            return Observable.Create<CameraStream[]>
            (
                async observer =>
                {
                    using (Helper.Trace("Fetching streams"))
                    {
                        // Children whose GetCamera returns null are skipped.
                        var tasks = device.GetChildDevices("urn:schemas-dranetia-com:device:Camera:1")
                            .Select(child => new { child, camera = child.GetCamera() })
                            .Where(a => a.camera != null)
                            .Select(a => GetCameraStreamsFromCamera(renvetecDevice, a.child, a.camera)
                                .ContinueWith(x =>
                                {
                                    if (x.Status == TaskStatus.RanToCompletion) observer.OnNext(x.Result);
                                })
                            );

                        // The continuations themselves finish even when a read fails, so
                        // completion is signalled after every child has been handled.
                        await Task.WhenAll(tasks);
                        observer.OnCompleted();
                    }
                    // Disposing the subscription does not cancel reads already in progress.
                    return Disposable.Empty;
                }
            );
        }

        /// <summary>
        /// A SOAP failure becomes an empty array, which the initial load filters out and the live
        /// path flattens to nothing. Any other exception faults the task, and the caller then emits
        /// nothing for it.
        /// </summary>
        private static async Task<CameraStream[]> GetCameraStreamsFromCamera(RenvetecDevice renvetecDevice, Renvetec.UPnP.IDevice device, ICamera camera)
        {
            try
            {
                var streams = await camera.StreamConfiguration.ReadAllAsync();

                return streams.Select(stream => new CameraStream
                {
                    RenvetecDevice = renvetecDevice,
                    Device = device,
                    Camera = camera,
                    Stream = stream
                }).ToArray();
            }
            catch (Renvetec.UPnP.SoapException)
            {
                return new CameraStream[0];
            }
        }

        public void Dispose()
        {
            // Standard dispose pattern. SuppressFinalize skips finalization of this object.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Called with false, nothing is released. Called with true, only the add/remove
            // subscriptions are disposed.
            if (!disposing)  return;

            _streamsSetup.Dispose();
        }
    }
}
