/*
 * Keeps a live, filterable grid of camera stream presenters for editing stream settings. When
 * IsActive becomes true, it takes the devices already in the device list plus those added later,
 * expands each into its child cameras, and adds them to Models on the thread of a hidden Control.
 * Each camera in Models is read on a new thread into CameraStreamPresenter items that are appended
 * to VMs. VMs drives the distinct-value filter lists, and FilteredViewModels re-runs its predicate
 * whenever VMs or any filter item changes; the global option lists and the selected count are
 * taken from that filtered set. Commands write global values to, refresh, or save every filtered
 * presenter, and setting IsActive false clears both collections and disposes the pipeline.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows.Forms;
using Renvetec.Framework;
using SeldaVio;
using SeldaVio.Renvetec;
using ReactiveUI;
using ReactiveUI.Xaml;
using UtilitiesBase;
using Utils;

namespace QuaviZa.StreamSettings
{
    public class StreamSettingsPresenter : ReactiveObject
    {
        /// <summary>
        /// A selectable value in a filter list: Enabled decides whether it takes part in matching,
        /// Value is what presenters are compared against, and ValueText follows Value's text for
        /// display.
        /// </summary>
        public class Filter<T> : ReactiveObject
        {
            private bool _enabled;
            private readonly ObservableAsPropertyHelper<string> _valueText;
            private T _value;

            public Filter(T initialValue)
            {
                // ValueText is seeded with the initial value's text because ObservableForProperty
                // only reports later changes. initialValue must not be null here, since ToString
                // is called on it.
                _valueText =
                    ReactiveNotifyPropertyChangedMixin.ObservableForProperty(this, x => x.Value)
                        .Select(x => x.Value.ToString())
                        .ToProperty(this, x => x.ValueText, initialValue.ToString());
                Value = initialValue;
            }

            public bool Enabled
            {
                get { return _enabled; }
                set { this.RaiseAndSetIfChanged(ref _enabled, value); }
            }

            public T Value
            {
                get { return _value; }
                set { this.RaiseAndSetIfChanged(ref _value, value); }
            }

            public string ValueText
            {
                get { return _valueText.Value; }
            }
        }

        public StreamSettingsPresenter(IDeviceList list)
        {
            // The control is created on the constructing thread and serves as the ObserveOn
            // target, so every Models and VMs update is marshalled back to that thread.
            _control = new Control();
            _control.CreateControl();

            Models = new ReactiveCollection<ICamera>();
            VMs = new ReactiveCollection<CameraStreamPresenter>();

            // IsActive switches the whole pipeline. RaiseAndSetIfChanged fires only on real
            // changes, so setting true twice does not build a second pipeline.
            this.ObservableForProperty(x => x.IsActive)
                .Subscribe(change =>
                {
                    if (!change.Value)
                    {
                        Models.Clear();
                        VMs.Clear();

                        // Deactivating before any activation leaves _subscriptions null, so there
                        // is nothing to dispose.
                        if (_subscriptions != null)
                        {
                            _subscriptions.Dispose();
                            _subscriptions = null;
                        }
                    }
                    else
                    {
                        // _subscriptions has to exist before the device subscription below is
                        // added to it.
                        _subscriptions = SetupModelObservables();

                        // Devices already in the list are turned into an observable and merged
                        // with later AddedToList events, so devices present before activation are
                        // not missed. Other list actions are not used here.
                        var currentRenvetecDevicesInList = list.GetRenvetecDevices().ToObservable();
                        var eventsForRenvetecDevicesAddedToList = Observable.FromEventPattern<DeviceListNotificationEventArgs>(
                            handler => list.CollectionChanged += handler,
                            handler => list.CollectionChanged -= handler);   

                        //filter for ADDED event types
                        var singleRenvetecDevicesAddedToList = eventsForRenvetecDevicesAddedToList
                            .Where(e => e.EventArgs.Action == DeviceListNotificationAction.AddedToList)
                            .Select(e => e.EventArgs.RenvetecDevice)
                            .Merge(currentRenvetecDevicesInList);

                        // Each device is expanded into its cameras. ToArray enumerates a device's
                        // children once, when that device arrives.
                        var allCameras = singleRenvetecDevicesAddedToList
                            .SelectMany(camera => GetStreamsFromRenvetecDevice(camera).ToArray());

                        // Adding this subscription to _subscriptions means deactivation also
                        // detaches the CollectionChanged handler. Any error ends the device stream
                        // and is only traced.
                        _subscriptions.Add(allCameras
                            .ObserveOn(_control)
                            .Subscribe(stream => Models.Add(stream),
                                LogException,
                                LogCompletion));
                    }
                });

            // Filters and commands read VMs and FilteredViewModels, so they are set up after the
            // collections exist.
            SetupFilters();
            SetupCommands();
        }


        /// <summary>
        /// These filter lists start as null until VMs first changes; the Matches methods treat null
        /// as "no filter".
        /// </summary>
        public IList<Filter<int>> FilteredChannels
        {
            get { return _filteredChannels.Value; }
        }

        public IList<Filter<string>> FilteredEncodings
        {
            get { return _filteredEncodings.Value; }
        }

        public IList<Filter<StreamSize>> FilteredResolutions
        {
            get { return _filteredResolutions.Value; }
        }

        public IList<Filter<float>> FilteredFramerates
        {
            get { return _filteredFramerates.Value; }
        }

        public IList<Filter<string>> FilteredModels
        {
            get { return _filteredModels.Value; }
        }

        /// <summary>
        /// Option lists built from the currently filtered presenters. They start as explicit nulls
        /// until FilteredViewModels first changes.
        /// </summary>
        public IList<string> GlobalEncodings
        {
            get { return _globalEncodings.Value; }
        }

        public IList<StreamSize> GlobalResolutions
        {
            get { return _globalResolutions.Value; }
        }

        public IList<float> GlobalFramerates
        {
            get { return _globalFramerates.Value; }
        }

        /// <summary>
        /// Each Apply flag selects which global value ApplyToGrid writes, and together the flags
        /// enable that command.
        /// </summary>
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

        /// <summary>
        /// Nullable so no framerate can be chosen; ApplyToGrid writes the value as it is, null
        /// included.
        /// </summary>
        public float? GlobalFramerate
        {
            get { return _globalFramerate; }
            set { this.RaiseAndSetIfChanged(ref _globalFramerate, value); }
        }

        public bool IsActive
        {
            get { return _isActive; }
            set { this.RaiseAndSetIfChanged(ref _isActive, value); }
        }

        /// <summary>
        /// Counts filtered stream presenters, not distinct cameras: a camera with three matching
        /// streams adds three.
        /// </summary>
        public int TotalSelectedCameras
        {
            get { return _totalSelectedCameras.Value; }
        }

        /// <summary>
        /// Models holds cameras; VMs holds one presenter per stream read from those cameras.
        /// </summary>
        public ReactiveCollection<ICamera> Models { get; protected set; }

        public ReactiveCollection<CameraStreamPresenter> VMs { get; protected set; }

        public ReactiveCollection<CameraStreamPresenter> FilteredViewModels { get; protected set; }

        public ReactiveAsyncCommand ApplyToGrid { get; set; }

        public ReactiveAsyncCommand ResetGrid { get; set; }

        public ReactiveAsyncCommand SaveAll { get; set; }


        /// <summary>
        /// Builds the link from Models to VMs. Added cameras are handled on a dedicated thread, and
        /// each camera's streams are read on another new thread, so slow reads do not block the UI.
        /// Results are then marshalled to _control before VMs is changed.
        /// </summary>
        private CompositeDisposable SetupModelObservables()
        {
            var readSubscriptions = new CompositeDisposable();
            var onVMsAdded = Models.ItemsAdded
                .ObserveOn(new NewThreadScheduler(start => new System.Threading.Thread(start) { Name = "itemsAddedThread"}))
                .Subscribe(camera =>
                {
                    // Per-camera read subscriptions go into readSubscriptions, so disposing the
                    // returned composite also drops reads still pending. An exception other than
                    // SoapException ends only this camera's read and is traced.
                    readSubscriptions.Add(Observable.Start(() => GetCameraStreamPresentersFromCamera(camera).ToArray(), new NewThreadScheduler(start => new System.Threading.Thread(start) { Name = "GetCameraStreamPresentersFromCameraThread"}))
                        .ObserveOn(_control)
                        .Subscribe(stream => VMs.AddRange(stream),
                        LogException,
                        LogCompletion));
                });
            // A removed camera takes with it every presenter whose Stream.CameraId equals the
            // camera's Id.
            var onVMsRemoved = Models.ItemsRemoved
                .Subscribe(camera =>
                {
                    VMs.RemoveAll(from vm in VMs
                                  where vm.Stream.CameraId == camera.Id
                                  select vm);
                });

            return new CompositeDisposable(onVMsAdded, onVMsRemoved, readSubscriptions);
        }

        private static void LogCompletion()
        {
            Trace.TraceInformation("Completed.");
        }

        private static void LogException(Exception e)
        {
            Trace.TraceError(e.ToString());
        }


        /// <summary>
        /// VMs.Changed is mapped to VMs itself, so each change rebuilds the distinct filter lists
        /// from the whole current collection.
        /// </summary>
        private void SetupFilters()
        {
            var viewModelsChanged = VMs.Changed
                .Select(_ => VMs);

            _filteredChannels = viewModelsChanged
                .SelectDistinctFilters(c => c.StreamNumber)
                .ToProperty(this, x => x.FilteredChannels);

            _filteredEncodings = viewModelsChanged
                .SelectManyDistinctFilters(c => c.Encodings)
                .ToProperty(this, x => x.FilteredEncodings);

            _filteredResolutions = viewModelsChanged
                .SelectManyDistinctFilters(c => c.Resolutions)
                .ToProperty(this, x => x.FilteredResolutions);

            _filteredFramerates = viewModelsChanged
                .SelectManyDistinctFilters(c => c.Framerates)
                .ToProperty(this, x => x.FilteredFramerates);

            _filteredModels = viewModelsChanged
                .SelectDistinctFilters(c => c.Model)
                .ToProperty(this, x => x.FilteredModels);

            // Emits a dummy 0 whenever VMs changes or any Filter in any current filter list raises
            // Changed, such as a toggled Enabled. Only the tick matters: it tells the derived
            // collection to re-check every presenter.
            var onFiltersChanged = Observable.Create<int>(
                observer =>
                    new CompositeDisposable
                        {
                            viewModelsChanged.Subscribe(vms => observer.OnNext(0)),
                            _filteredChannels.SelectMany(list => list)
                                .Subscribe(
                                    item =>
                                    item.Changed.Subscribe(change => observer.OnNext(0))),
                            _filteredEncodings.SelectMany(list => list)
                                .Subscribe(
                                    item =>
                                    item.Changed.Subscribe(change => observer.OnNext(0))),
                            _filteredResolutions.SelectMany(list => list)
                                .Subscribe(
                                    item =>
                                    item.Changed.Subscribe(change => observer.OnNext(0))),
                            _filteredFramerates.SelectMany(list => list)
                                .Subscribe(
                                    item =>
                                    item.Changed.Subscribe(change => observer.OnNext(0))),
                            _filteredModels.SelectMany(list => list)
                                .Subscribe(
                                    item =>
                                    item.Changed.Subscribe(change => observer.OnNext(0)))
                        });

            // A presenter is kept as-is only if it passes all five checks. For example, with
            // channel filters 1 and 2 enabled, a presenter with StreamNumber 3 is dropped whatever
            // its other values.
            FilteredViewModels =
                VMs.CreateDerivedCollection(
                    presenter => presenter,
                    presenter =>
                    MatchesFilteredChannels(presenter.StreamNumber) && 
                    MatchesFilters(FilteredEncodings, presenter.CurrentEncoding) &&
                    MatchesFilters(FilteredModels, presenter.Model) &&
                    MatchesFilteredFramerates(presenter.CurrentFramerate) &&
                    MatchesFilteredResolutions(presenter.CurrentResolution),
                    null,
                    onFiltersChanged);

            // The global options are taken from the filtered set, so the choices offered match
            // only the visible rows.
            var filteredViewModelsChanged = FilteredViewModels.Changed
                .Select(_ => FilteredViewModels);

            _globalEncodings = filteredViewModelsChanged
                .SelectManyDistinct(c => c.Encodings)
                .ToProperty(this, x => x.GlobalEncodings, (IList<string>)null);

            _globalResolutions = filteredViewModelsChanged
                .SelectManyDistinct(c => c.Resolutions)
                .ToProperty(this, x => x.GlobalResolutions, (IList<StreamSize>)null);

            _globalFramerates = filteredViewModelsChanged
                .SelectManyDistinct(c => c.Framerates)
                .ToProperty(this, x => x.GlobalFramerates, (IList<float>)null);

            var totalSelectedCameras = FilteredViewModels.Changed
                .Select(_ => FilteredViewModels.Count);
            _totalSelectedCameras = totalSelectedCameras
                .ToProperty(this, presenter => presenter.TotalSelectedCameras);
        }

        /// <summary>
        /// With no list, or no enabled filter, everything matches. Null and empty are treated as
        /// equal, so a null value matches an enabled "" filter. With only "H264" enabled, "MJPEG"
        /// returns false.
        /// </summary>
        private static bool MatchesFilters(IList<Filter<string>> list, string value)
        {
            if (list == null || !list.Any(f => f.Enabled))
                return true;
            
            var filters = list
                .Where(f => f.Enabled)
                .Select(f => f.Value)
                .ToArray();
            if (String.IsNullOrEmpty(value) && filters.Any(String.IsNullOrEmpty))
                return true;

            return filters.Contains(value);
        }

        /// <summary>
        /// Same rule as MatchesFilters, but matching relies on StreamSize equality through
        /// Contains.
        /// </summary>
        private bool MatchesFilteredResolutions(StreamSize resolution)
        {
            var list = FilteredResolutions;
            if (list == null || !list.Any(f => f.Enabled))
                return true;

            var filters = list
                .Where(f => f.Enabled)
                .Select(f => f.Value)
                .ToArray();
            
            return filters.Contains(resolution);
        }

        private bool MatchesFilteredFramerates(float? framerate)
        {
            // A presenter with no current framerate always passes, even when framerate filters are
            // enabled.
            if (framerate == null)
                return true;

            var list = FilteredFramerates;
            if (list == null || !list.Any(f => f.Enabled))
                return true;
            
            var filters = list
                .Where(f => f.Enabled)
                .Select(f => f.Value)
                .ToArray();

            // The float comparison is exact, so 29.97f matches only a filter whose Value is
            // exactly 29.97f.
            return filters.Contains(framerate.Value);
        }

        private bool MatchesFilteredChannels(int streamNumber)
        {
            var list = FilteredChannels;
            if (list == null || !list.Any(f => f.Enabled))
                return true;

            var filters = list
                .Where(f => f.Enabled)
                .Select(f => f.Value)
                .ToArray();

            return filters.Contains(streamNumber);
        }




        /// <summary>
        /// ApplyToGrid can run only while at least one Apply flag is true. It allows one execution
        /// at a time and starts disabled until that condition reports true.
        /// </summary>
        private void SetupCommands()
        {
            var applyFrameRateChanged = this.WhenAny(x => x.ApplyGlobalEncoding, x => x.ApplyGlobalFramerate, x => x.ApplyGlobalResolution,
                                                  (encoding, framerate, resolution) => encoding.Value || framerate.Value || resolution.Value);
            ApplyToGrid = new ReactiveAsyncCommand(applyFrameRateChanged, 1, null, false);
            // Each enabled flag reads its global value once, then writes it to every currently
            // filtered presenter. Rows hidden by filters are left unchanged.
            ApplyToGrid.Subscribe(_ => {
                if (ApplyGlobalEncoding)
                {
                    string encoding = GlobalEncoding;
                    foreach (var item in FilteredViewModels)
                    {
                        item.CurrentEncoding = encoding;
                    }
                }
                if (ApplyGlobalFramerate)
                {
                    var framerate = GlobalFramerate;
                    foreach (var item in FilteredViewModels)
                    {
                        item.CurrentFramerate = framerate;
                    }
                }
                if (ApplyGlobalResolution)
                {
                    var resolution = GlobalResolution;
                    foreach (var item in FilteredViewModels)
                    {
                        item.CurrentResolution = resolution;
                    }
                }
            });

            // Refresh runs only on filtered presenters, so hidden rows keep their edits.
            ResetGrid = new ReactiveAsyncCommand();
            ResetGrid.Subscribe(_ =>
            {
                foreach (var vm in FilteredViewModels)
                    vm.Refresh();
            });

            // SaveAll saves only the filtered presenters, by running each one's Apply command in
            // turn.
            SaveAll = new ReactiveAsyncCommand();
            SaveAll.Subscribe(_ =>
                {
                    foreach (var vm in FilteredViewModels)
                        vm.Apply.Execute(null);
                });
        }




        /// <summary>
        /// Keeps the child devices of the given type for which GetCamera returns a camera, and
        /// drops those that give null.
        /// </summary>
        private static IEnumerable<ICamera> GetStreamsFromRenvetecDevice(RenvetecDevice renvetecDevice)
        {
            return Renvetec.UPnP.Common.GetChildDevices(renvetecDevice.Device, "urn:schemas-dranetia-com:device:Camera:1")
                .Select(child => child.GetCamera())
                .Where(camera => camera != null);
        }

        /// <summary>
        /// A SoapException while reading gives no presenters for that camera instead of an error;
        /// any other exception is rethrown to the caller.
        /// </summary>
        private static CameraStreamPresenter[] GetCameraStreamPresentersFromCamera(ICamera camera)
        {
            IStream[] streams;

            try
            {
                streams = camera.StreamConfiguration.ReadAll();

                return streams
                    .Select(stream => new CameraStreamPresenter(camera, stream, 
                        camera.StreamConfiguration)).ToArray();
            }
            catch (Renvetec.UPnP.SoapException)
            {
                // return empty set of stream presenters // Could not read streams
                return new CameraStreamPresenter[0];
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// _control is the marshalling target; _subscriptions holds the active pipeline and is null
        /// while inactive.
        /// </summary>
        private readonly Control _control;
        private ObservableAsPropertyHelper<IList<Filter<int>>> _filteredChannels;
        private ObservableAsPropertyHelper<IList<Filter<string>>> _filteredEncodings;
        private ObservableAsPropertyHelper<IList<Filter<StreamSize>>> _filteredResolutions;
        private ObservableAsPropertyHelper<IList<Filter<float>>> _filteredFramerates;
        private ObservableAsPropertyHelper<IList<Filter<string>>> _filteredModels;
        private ObservableAsPropertyHelper<IList<string>> _globalEncodings;
        private ObservableAsPropertyHelper<IList<StreamSize>> _globalResolutions;
        private ObservableAsPropertyHelper<IList<float>> _globalFramerates;
        private bool _applyGlobalFramerate;
        private bool _applyGlobalResolution;
        private bool _applyGlobalEncoding;
        private string _globalEncoding;
        private StreamSize _globalResolution;
        private float? _globalFramerate;
        private bool _isActive;
        private ObservableAsPropertyHelper<int> _totalSelectedCameras;
        private CompositeDisposable _subscriptions;
    }
}
