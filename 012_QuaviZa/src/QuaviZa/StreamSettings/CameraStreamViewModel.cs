/*
 * A ReactiveUI view model for editing one camera stream's encoding, resolution, framerate and
 * bitrate. The constructor wires observable pipelines. Each time `Stream` is replaced, the option
 * lists are read from its setting options, the current selections are reset from its stored
 * settings, and the enabled flags follow from both. `SettingsChanged` compares the selections with
 * the stored values and gates `Apply`, which deletes or updates the stream and then re-reads it
 * through `RefreshAsync`, restarting that cycle. `MatchesGlobals` compares the selections with the
 * global values on the parent `StreamSettingsViewModel`, and camera name, number, groups and
 * locations are recomputed from attributes when the device changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SeldaVio;
using Renvetec.Framework;
using Renvetec.UPnP.UPnPServices;
using ReactiveUI;
using System.Reactive;
using System.Reactive.Linq;
using Renvetec.Core;

#pragma warning disable 1998

namespace QuaviZa.StreamSettings
{
    /// <summary>
    /// Most public state is read-only output whose values come from pipelines built in the
    /// constructor, so the class has no setters for lists or flags.
    /// </summary>
    public class CameraStreamViewModel : ReactiveObject
    {
        /// <summary>
        /// Each helper is assigned by a ToProperty call in the constructor, and its property getter
        /// reads `.Value` directly, so a pipeline that reads one of these properties must be built
        /// after the one that fills it.
        /// </summary>
        private readonly ObservableAsPropertyHelper<string> _cameraName;
        private readonly ObservableAsPropertyHelper<string> _cameraNumber;
        private readonly ObservableAsPropertyHelper<List<string>> _groups;
        private readonly ObservableAsPropertyHelper<List<string>> _locations;
        private readonly ObservableAsPropertyHelper<int> _streamNumber;
        private readonly ObservableAsPropertyHelper<List<string>> _encodings;
        private readonly ObservableAsPropertyHelper<List<StreamSize>> _resolutions;
        private readonly ObservableAsPropertyHelper<List<float>> _framerates;
        private readonly ObservableAsPropertyHelper<List<int>> _bitrates;
        private readonly ObservableAsPropertyHelper<bool> _encodingsEnabled;
        private readonly ObservableAsPropertyHelper<bool> _resolutionsEnabled;
        private readonly ObservableAsPropertyHelper<bool> _frameratesEnabled;
        private readonly ObservableAsPropertyHelper<bool> _bitratesEnabled;
        private readonly ObservableAsPropertyHelper<bool> _matchesGlobals;
        private readonly ObservableAsPropertyHelper<bool> _settingsChanged;
        /// <summary>
        /// The stream snapshot that all option lists and stored values are read from;
        /// `RefreshAsync` replaces it after each `Apply`.
        /// </summary>
        private Renvetec.Framework.IStream _stream;
        private string _currentEncoding;
        private StreamSize _currentResolution;
        /// <summary>
        /// Nullable because `GetValue&lt;float?&gt;` yields null when the stream has no framerate
        /// setting.
        /// </summary>
        private float? _currentFramerate;
        private int _currentBitrate;
        private CameraStream _cameraStream;

        public string Hostname { get { return _cameraStream.Camera.Hostname; } }
        public string Model { get { return _cameraStream.Camera.Model; } }
        public string CameraName { get { return _cameraName.Value; } }
        public string CameraNumber { get { return _cameraNumber.Value; } }
        public List<string> Groups { get { return _groups.Value; } }
        public List<string> Locations { get { return _locations.Value; } }
        public int StreamNumber { get { return _streamNumber.Value; } }
        public List<string> Encodings { get { return _encodings.Value; } }
        public List<StreamSize> Resolutions { get { return _resolutions.Value; }}
        public List<float> Framerates { get { return _framerates.Value; }}
        public List<int> Bitrates { get { return _bitrates.Value; }}
        public bool EncodingsEnabled { get { return _encodingsEnabled.Value; } }
        public bool ResolutionsEnabled { get { return _resolutionsEnabled.Value; } }
        public bool FrameratesEnabled { get { return _frameratesEnabled.Value; } }
        public bool BitratesEnabled { get { return _bitratesEnabled.Value; } }
        public bool MatchesGlobals { get { return _matchesGlobals.Value; } }
        public bool SettingsChanged { get { return _settingsChanged.Value; } }

        public Renvetec.Framework.IStream Stream
        {
            get { return _stream; }
            set { this.RaiseAndSetIfChanged(ref _stream, value); }
        }

        public string CurrentEncoding
        {
            get { return _currentEncoding; }
            set { this.RaiseAndSetIfChanged(ref _currentEncoding, value); }
        }

        public StreamSize CurrentResolution
        {
            get { return _currentResolution; }
            set { this.RaiseAndSetIfChanged(ref _currentResolution, value); }
        }

        public float? CurrentFramerate
        {
            get { return _currentFramerate; }
            set { this.RaiseAndSetIfChanged(ref _currentFramerate, value); }
        }

        public int CurrentBitrate
        {
            get { return _currentBitrate; }
            set { this.RaiseAndSetIfChanged(ref _currentBitrate, value); }
        }

        public CameraStream CameraStream
        {
            get { return _cameraStream; }
            set { this.RaiseAndSetIfChanged(ref _cameraStream, value); }
        }

        /// <summary>
        /// Can execute only while `SettingsChanged` is true.
        /// </summary>
        public IReactiveCommand Apply { get; protected set; }

        private readonly StreamSettingsViewModel _streamSettingsVM;
        private readonly Renvetec.Framework.IStreamConfiguration _configuration;

        /// <summary>
        /// The leading empty entry stands for "no encoding", which `Apply` treats as a request to
        /// delete the stream, so the list always has at least one item.
        /// </summary>
        private IEnumerable<string> GetEncodings()
        {
            yield return "";
            foreach (var encoding in GetOptionValue<string>("encoding"))
                yield return encoding;
        }

        /// <summary>
        /// Builds a stepped list from a numeric range. For example, Min 250000, Max 950000 and
        /// increment 100000 give 250000, then steps from 300000 up to 800000, then 950000. The loop
        /// stops one increment below Max, so the last gap is never smaller than one increment. A
        /// range with Min and Max both zero yields nothing.
        /// </summary>
        private IEnumerable<int> GetRangedOptionValues(string name, int increment)
        {
            var range = GetRangedOptionValue<int>(name);
            if (range.Max == 0 && range.Min == 0) yield break;
            yield return (int) range.Min;
            // Integer division rounds Min down to a multiple of the increment, so the steps fall
            // on round values rather than on offsets from Min.
            var divisor = range.Min / increment * increment;
            var next = divisor + increment;
            while (next <= range.Max - increment)
            {
                yield return (int)next;
                next += increment;
            }
            yield return (int)range.Max;
        }

        /// <summary>
        /// Returns `default(T)` when there is no stream or the setting is absent, so missing values
        /// become null, zero or default rather than throwing.
        /// </summary>
        private T GetValue<T>(string name)
        {
            if (_stream == null || !_stream.Settings.Contains(name))
                return default(T);
            return (T)_stream[name];
        }

        /// <summary>
        /// A missing option gives a fresh empty list, so the lists built from options are never
        /// null on this path.
        /// </summary>
        private List<T> GetOptionValue<T>(string name)
        {
            if (_stream == null || !_stream.SettingOptions.Contains(name))
                return new List<T>();
            return (List<T>)_stream.SettingOptions[name].Value;
        }

        /// <summary>
        /// `GetRangedOptionValues` treats a returned range whose Min and Max are both zero as
        /// having no values.
        /// </summary>
        private Renvetec.Framework.Range<T> GetRangedOptionValue<T>(string name)
        {
            if (_stream == null || !_stream.SettingOptions.Contains(name))
                return new Renvetec.Framework.Range<T>();
            return (Renvetec.Framework.Range<T>)_stream.SettingOptions[name].Value;
        }

        public CameraStreamViewModel(StreamSettingsViewModel streamSettingsVM, ISmAttributes smAttributes,
            CameraStream cameraStream)
        {
            // `_configuration` and `Stream` are set before any pipeline is built because
            // `WhenAnyValue` emits the current value on subscription, so the pipelines below read
            // them at once.
            _streamSettingsVM = streamSettingsVM;
            _cameraStream = cameraStream;
            _configuration = cameraStream.Camera.StreamConfiguration;
            Stream = cameraStream.Stream;

            // Used as `Apply`'s can-execute source; it only yields values once `_settingsChanged`
            // is assigned a few lines below.
            var previousChanged = this.WhenAnyValue(x => x.SettingsChanged);
            // Any edit to a selection, or a new `Stream`, recomputes whether the selections differ
            // from the stored values.
            var whenChanged = this.WhenAnyValue(x => x.CurrentEncoding, x => x.CurrentFramerate, x => x.CurrentResolution, x => x.CurrentBitrate, x => x.Stream)
                .Select(x => HasSettingsChanged());
            whenChanged.ToProperty(this, x => x.SettingsChanged, out _settingsChanged);

            Apply = ReactiveCommand.CreateAsyncTask(previousChanged, async _ =>
            {
                // An empty encoding deletes the stream configuration by Id instead of writing
                // settings.
                if (string.IsNullOrEmpty(CurrentEncoding))
                    await _configuration.DeleteAsync(_stream.Id);
                else
                {
                    // All four values are written into the snapshot before the single update call,
                    // so they are sent together.
                    _stream["encoding"] = CurrentEncoding;
                    _stream["framerate"] = CurrentFramerate;
                    _stream["resolution"] = CurrentResolution;
                    _stream["bitrate"] = CurrentBitrate;
                    await _configuration.UpdateAsync(_stream);
                }
                // Re-reading replaces `Stream`, which resets the selections from the saved values
                // and normally turns `SettingsChanged` back to false.
                await RefreshAsync();
            });

            // Each of these four yields true when its global is not applied or when the global
            // equals the local value.
            var resolutionChanged = this.WhenAnyValue(x => x._streamSettingsVM.ApplyGlobalResolution,
                x => x._streamSettingsVM.GlobalResolution,
                x => x.CurrentResolution,
                (a, g, l) => { return !a || g == l; });
            var frameratechanged = this.WhenAnyValue(x => x._streamSettingsVM.ApplyGlobalFramerate,
                x => x._streamSettingsVM.GlobalFramerate,
                x => x.CurrentFramerate,
                (a, g, l) => { return !a || g == l; });
            var encodingChanged = this.WhenAnyValue(x => x._streamSettingsVM.ApplyGlobalEncoding,
                x => x._streamSettingsVM.GlobalEncoding,
                x => x.CurrentEncoding,
                (a, g, l) => { return !a || g == l; });
            var bitrateChanged = this.WhenAnyValue(x => x._streamSettingsVM.ApplyGlobalBitrate,
                x => x._streamSettingsVM.GlobalBitrate,
                x => x.CurrentBitrate,
                (a, g, l) => { return !a || g == l; });
            // True when at least one global value is being applied.
            var isFiltering = this.WhenAnyValue(x => x._streamSettingsVM.ApplyGlobalEncoding,
                x => x._streamSettingsVM.ApplyGlobalFramerate,
                x => x._streamSettingsVM.ApplyGlobalResolution,
                x => x._streamSettingsVM.ApplyGlobalBitrate,
                (e, f, r, b) => { return e || f || r || b; });

            // True only when some global is applied and every applied global equals the local
            // value. For example, if only the framerate global is applied and both values are 15,
            // all four checks are true and so is the filter, giving true. If no globals are
            // applied, all four checks are still true but the filter is false, giving false.
            encodingChanged.CombineLatest(resolutionChanged, frameratechanged, bitrateChanged, isFiltering,
                (encoding, resolution, framerate, bitrate, filter) =>
                {
                    if (!encoding || resolution == false || framerate == false || bitrate == false)
                        return false;
                    return filter;
                })
                .ToProperty(this, x => x.MatchesGlobals, out _matchesGlobals);

            // Each subscription attaches its own handler, so each of the four pipelines below
            // registers separately on the event.
            var onSmAttributes = Observable
                .FromEventPattern(h => smAttributes.SmAttributesObtained += h, h => smAttributes.SmAttributesObtained -= h);

            // `StartWith` computes the name once immediately, then again on every device change or
            // attribute arrival; the helper starts at null.
            Observable.Merge(_cameraStream.RenvetecDevice.OnChange, onSmAttributes)
                .Select(x => Unit.Default)
                .StartWith(Unit.Default)
                .Select(x => smAttributes.GetFriendlyName(_cameraStream.Device))
                .ToProperty(this, x => x.CameraName, out _cameraName, null);

            Observable.Merge(_cameraStream.RenvetecDevice.OnChange, onSmAttributes)
                .Select(x => Unit.Default)
                .StartWith(Unit.Default)
                .Select(x => GetCameraNumber(smAttributes))
                .ToProperty(this, x => x.CameraNumber, out _cameraNumber);

            Observable.Merge(_cameraStream.RenvetecDevice.OnChange, onSmAttributes)
                .Select(x => Unit.Default)
                .StartWith(Unit.Default)
                .Select(x => GetGroupsOrLocations(smAttributes, "SYS_PERM_Location"))
                .ToProperty(this, x => x.Locations, out _locations);

            Observable.Merge(_cameraStream.RenvetecDevice.OnChange, onSmAttributes)
                .Select(x => Unit.Default)
                .StartWith(Unit.Default)
                .Select(x => GetGroupsOrLocations(smAttributes, "SYS_PERM_Group"))
                .ToProperty(this, x => x.Groups, out _groups);

            // The option lists are rebuilt whenever `Stream` is replaced, so they always describe
            // the current snapshot.
            this.WhenAnyValue(x => x.Stream)
                .Select(x => GetOptionValue<StreamSize>("resolution"))
                .ToProperty(this, x => x.Resolutions, out _resolutions);

            this.WhenAnyValue(x => x.Stream)
                .Select(x => GetOptionValue<float>("framerate"))
                .ToProperty(this, x => x.Framerates, out _framerates);

            this.WhenAnyValue(x => x.Stream)
                .Select(x => GetEncodings().ToList<string>())
                .ToProperty(this, x => x.Encodings, out _encodings);

            // Bitrates are offered in steps of 100000 between the range's ends.
            this.WhenAnyValue(x => x.Stream)
                .Select(x => GetRangedOptionValues("bitrate", 100000).ToList())
                .ToProperty(this, x => x.Bitrates, out _bitrates);

            // Shown as Id plus one, so Id 0 displays as 1.
            this.WhenAnyValue(x => x.Stream)
                .Select(x => Stream.Id + 1)
                .ToProperty(this, x => x.StreamNumber, out _streamNumber);

            // A list selector is enabled only when an encoding is chosen and the list has entries;
            // null lists are skipped.
            this.WhenAnyValue(x => x.Resolutions, x => x.CurrentEncoding)
                .Where(x => x.Item1 != null)
                .Select(x => !string.IsNullOrEmpty(CurrentEncoding) && Resolutions.Count > 0)
                .ToProperty(this, x => x.ResolutionsEnabled, out _resolutionsEnabled);

            this.WhenAnyValue(x => x.Framerates, x => x.CurrentEncoding)
                .Where(x => x.Item1 != null)
                .Select(x => !string.IsNullOrEmpty(CurrentEncoding) && Framerates.Count > 0)
                .ToProperty(this, x => x.FrameratesEnabled, out _frameratesEnabled);

            this.WhenAnyValue(x => x.Bitrates, x => x.CurrentEncoding)
                .Where(x => x.Item1 != null)
                .Select(x => !string.IsNullOrEmpty(CurrentEncoding) && Bitrates.Count > 0)
                .ToProperty(this, x => x.BitratesEnabled, out _bitratesEnabled);

            // More than one entry is needed because the first is always the empty "no encoding"
            // choice.
            this.WhenAnyValue(x => x.Encodings)
                .Select(x => Encodings != null && Encodings.Count() > 1)
                .ToProperty(this, x => x.EncodingsEnabled, out _encodingsEnabled);

            // Every new `Stream` overwrites the selections with its stored values, discarding
            // edits that were not applied.
            this.WhenAnyValue(x => x.Stream)
                .Select(x => GetValue<string>("encoding"))
                .BindTo(this, x => x.CurrentEncoding);
            
            this.WhenAnyValue(x => x.Stream)
                .Select(x => GetValue<float?>("framerate"))
                .BindTo(this, x => x.CurrentFramerate);

            this.WhenAnyValue(x => x.Stream)
                .Select(x => GetValue<StreamSize>("resolution"))
                .BindTo(this, x => x.CurrentResolution);

            // Waits for `Bitrates` and snaps the stored bitrate to the nearest offered value. A
            // stored 1234567 with 1200000 and 1300000 on offer gives 1200000, which then differs
            // from the stored value and makes `SettingsChanged` true.
            this.WhenAnyValue(x => x.Stream, x => x.Bitrates)
                .Where(x => x.Item2 != null)
                .Select(x => SelectClosestBitrate(GetValue<int>("bitrate"), x.Item2))
                .BindTo(this, x => x.CurrentBitrate);
        }

        /// <summary>
        /// Picks the list entry nearest the stored bitrate so the selection is always one of the
        /// offered values. The long casts keep the subtraction from overflowing. An empty list
        /// keeps the stored bitrate.
        /// </summary>
        private int SelectClosestBitrate(int i, IEnumerable<int> bitrates)
        {
            if (!bitrates.Any())
                return i;
            return bitrates.MinBy(x => Math.Abs((long)x - (long)i));
        }

        /// <summary>
        /// Looked up by the device's UDN, with an empty string when the attribute is absent.
        /// </summary>
        private string GetCameraNumber(ISmAttributes smAttributes)
        {
            return smAttributes.GetAttributeStringOrDefault("CameraNumber", _cameraStream.Device.UDN, "");
        }

        /// <summary>
        /// Splits a slash-separated attribute and drops empty pieces, so "/A/B/" gives ["A", "B"]
        /// and a missing attribute gives an empty list.
        /// </summary>
        private List<string> GetGroupsOrLocations(ISmAttributes smAttributes, string attr)
        {
            var locations = smAttributes.GetAttributeStringOrDefault(attr, _cameraStream.Device.UDN, "");
            var split = locations.Split('/');
            var items = split.Where(x => !string.IsNullOrEmpty(x));
            return items.ToList();
        }

        private bool HasSettingsChanged()
        {
            // Short-circuits on the first field that differs.
            return HasEncodingChanged()
                   || HasFramerateChanged()
                   || HasResolutionChanged()
                   || HasBitrateChanged();
        }

        private bool HasEncodingChanged()
        {
            // The stored value is read through the stream indexer, and a plain string comparison
            // is applied to it.
            string settingsValue = (string)Stream["encoding"];
            return settingsValue != CurrentEncoding;
        }

        private bool HasFramerateChanged()
        {
            // Lifted nullable comparison: a missing stored framerate matches a null selection.
            float? settingsValue = (float?)Stream["framerate"];
            return settingsValue != CurrentFramerate;
        }

        private bool HasResolutionChanged()
        {
            StreamSize settingsValue = (StreamSize)Stream["resolution"];
            return settingsValue != CurrentResolution;
        }

        private bool HasBitrateChanged()
        {
            int? settingsValue = (int?)Stream["bitrate"];
            // `CurrentBitrate` cannot hold null, so a missing stored bitrate paired with a
            // selection of 0 counts as unchanged.
            if (settingsValue == null && CurrentBitrate == 0)
                return false;
            return settingsValue != CurrentBitrate;
        }

        public void Refresh()
        {
            // Blocks the calling thread until the re-read finishes.
            RefreshAsync().Wait();
        }

        public async Task RefreshAsync()
        {
            try
            {
                // Re-reads by the current snapshot's Id; assigning the result to `Stream` re-seeds
                // every dependent property.
                var stream = await _configuration.ReadAsync(_stream.Id);
                if (stream == null)
                    throw new Exception("Stream was not found");
                Stream = stream;
            }
            catch (Exception ex)
            {
                // A missing stream or any failure is logged as a warning only, and the old
                // snapshot stays in place.
                ErrorLog.WriteWarning(ex);
            }
        }
    }
}
