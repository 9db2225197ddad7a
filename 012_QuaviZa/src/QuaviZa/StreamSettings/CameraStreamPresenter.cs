/*
 * Presents one camera stream's settings for binding: the current encoding, resolution and
 * framerate are read from and written straight into the stream's named settings, and the choice
 * lists come from its setting options. Assigning Stream records the read-back values as baselines
 * and raises change notifications for every dependent property. Apply can run only while a stream
 * is set and a current value differs from its baseline. Running it deletes the stream's
 * configuration when the encoding is empty, otherwise updates it, then Refresh rereads the stream,
 * which resets the baselines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using Renvetec.Core;
using Renvetec.Framework;
using ReactiveUI;
using ReactiveUI.Xaml;

namespace QuaviZa.StreamSettings
{
    public class CameraStreamPresenter : ReactiveObject
    {

        private readonly ICamera _camera;
        private readonly IStreamConfiguration _configuration;
        private string _cameraName;
        private IStream _stream;
        public int StreamNumber
        {
            get
            {
                // Shows the id plus one, so a stream with id 0 is shown as 1.
                return _stream.Id + 1;
            }
        }
        public string Hostname
        {
            get
            {
                return _camera.Hostname;
            }
        }
        public string CameraName
        {
            get
            {
                return _camera.Name;
            }
        }
        public string Model
        {
            get
            {
                return _camera.Model;
            }
        }
        public IStream Stream
        {
            get
            {
                return _stream;
            }
            set
            {
                // An equal stream leaves the baselines and notifications untouched.
                if (Equals(_stream, value)) return;
                _stream = value;
                // The baselines are read back from the new stream before any change is raised, so
                // Apply's check compares against them. Every reassignment, including Refresh,
                // therefore resets what Apply compares against.
                OriginalEncoding = CurrentEncoding;
                OriginalFramerate = CurrentFramerate;
                OriginalResolution = CurrentResolution;
                this.RaisePropertyChanged(x => x.Stream);
                this.RaisePropertyChanged("Name");
                this.RaisePropertyChanged(x => x.Encodings);
                this.RaisePropertyChanged(x => x.Resolutions);
                this.RaisePropertyChanged(x => x.Framerates);
                this.RaisePropertyChanged(x => x.CurrentEncoding);
                this.RaisePropertyChanged(x => x.CurrentResolution);
                this.RaisePropertyChanged(x => x.CurrentFramerate);
                // The enabled flags depend on the new stream's options and encoding, so they are
                // re-raised as well.
                RaiseEnabledPropertiesChanged();
            }
        }
        public IEnumerable<string> Encodings
        {
            get
            {
                // The leading empty entry lets the user choose no encoding, which Apply treats as
                // deleting the stream.
                yield return string.Empty;
                foreach (string encoding in GetOptionValue<string>("encoding"))
                    yield return encoding;
            }
        }
        public List<StreamSize> Resolutions
        {
            get
            {
                return GetOptionValue<StreamSize>("resolution");
            }
        }
        public List<float> Framerates
        {
            get
            {
                return GetOptionValue<float>("framerate");
            }
        }
        public string CurrentEncoding
        {
            get
            {
                return GetValue<string>("encoding");
            }
            set
            {
                // Null is stored as an empty string, so clearing the choice always compares and
                // saves as empty.
                SetAndRaise("encoding", string.IsNullOrEmpty(value) ? string.Empty : value);
                // Resolution and framerate enablement depends on the encoding, so the flags are
                // re-raised on each set.
                RaiseEnabledPropertiesChanged();
            }
        }
        public StreamSize CurrentResolution
        {
            get
            {
                return GetValue<StreamSize>("resolution");
            }
            set
            {
                SetAndRaise("resolution", value);
            }
        }
        public float? CurrentFramerate
        {
            get
            {
                return GetValue<float?>("framerate");
            }
            set
            {
                SetAndRaise("framerate", value);
            }
        }
        public float? OriginalFramerate { get; set; }
        public string OriginalEncoding { get; set; }
        public StreamSize OriginalResolution { get; set; }
        public bool EncodingsEnabled
        {
            get
            {
                // The count includes the empty entry: one real encoding gives 2 and enables the
                // list, none gives 1 and disables it.
                return Encodings.Count() > 1;
            }
        }
        public bool ResolutionsEnabled
        {
            get
            {
                // Resolution and framerate stay disabled while no encoding is chosen.
                return !string.IsNullOrEmpty(CurrentEncoding) && Resolutions.Count > 0;
            }
        }
        public bool FrameratesEnabled
        {
            get
            {
                return !string.IsNullOrEmpty(CurrentEncoding) && Framerates.Count > 0;
            }
        }
        public ReactiveAsyncCommand Apply { get; protected set; }
        private void RaiseEnabledPropertiesChanged()
        {
            this.RaisePropertyChanged(x => x.EncodingsEnabled);
            this.RaisePropertyChanged(x => x.ResolutionsEnabled);
            this.RaisePropertyChanged(x => x.FrameratesEnabled);
        }
        private T GetValue<T>(string name)
        {
            // A missing stream or setting yields default(T), for example null for float?.
            if (_stream == null || !_stream.Settings.Contains(name)) return default(T);
            // The boxed setting is cast to T, so it must be stored as T or a type that unboxes to
            // it.
            return (T)(object)_stream[name];
        }
        private List<T> GetOptionValue<T>(string name)
        {
            // A missing stream or option gives an empty list, so the Count checks and bindings
            // still work.
            if (_stream == null || !_stream.SettingOptions.Contains(name)) return new List<T>();
            return (List<T>)_stream.SettingOptions[name].Value;
        }
        private void SetAndRaise(string propName, object value)
        {
            // Unlike GetValue this needs a stream; an unchanged value skips both the write and the
            // notification.
            if (Equals(_stream[propName], value)) return;
            _stream[propName] = value;
            // Rebuilds the property name, so "encoding" raises CurrentEncoding.
            this.RaisePropertyChanged("Current" + Inflector.Capitalize(propName));
        }
        public CameraStreamPresenter(ICamera camera, IStream stream, IStreamConfiguration configuration)
        {
            _camera = camera;
            _configuration = configuration;
            // Set before the WhenAny below so the baselines exist when the first comparison runs.
            Stream = stream;

            // Re-evaluated on each change of the four: if the baseline framerate is 25, setting 30
            // makes it true and setting 25 again makes it false.
            var streamChanged = this.WhenAny(x => x.Stream, x => x.CurrentEncoding, x => x.CurrentFramerate, x => x.CurrentResolution,
                (changedStream, encoding, framerate, resolution) =>
                    changedStream.Value != null &&
                    (OriginalEncoding != encoding.Value || OriginalFramerate != framerate.Value || OriginalResolution != resolution.Value));
            // Limited to one run at a time.
            Apply = new ReactiveAsyncCommand(streamChanged, 1, null, false);
            Apply.RegisterAsyncAction(unit =>
            {
                if (String.IsNullOrEmpty(CurrentEncoding))
                {
                    _configuration.Delete(_stream.Id);
                }
                else
                {
                    _configuration.Update(_stream);
                }
                // Rereading the saved stream resets the baselines, so Apply turns off until the
                // next edit.
                this.Refresh();
            }).Subscribe(unit =>
            {

            }, exception =>
            {
                // A failed update or delete is shown: the settings were not saved.
                System.Windows.MessageBox.Show(exception.Message);
            });
        }
        public void Refresh()
        {
            try
            {
                // If the read throws, the exception is swallowed and the stream and baselines keep
                // their current values.
                Stream = _configuration.Read(_stream.Id);
            }
            catch (Exception ex)
            {
                ex.ToString();
            }
        }
    }
}
