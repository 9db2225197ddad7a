using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Renvetec.Framework;

namespace Renvetec.UPnP.UPnPServices
{
    /// <summary>
    /// A camera device (device:Camera:1) whose streams are set through its StreamConfiguration:1
    /// service.
    /// </summary>
    public class Camera : ICamera
    {
        private readonly IDevice _device;

        public Camera(IDevice device, IService service)
        {
            _device = device;
            StreamConfiguration = new StreamConfiguration(device.UDN, service);
        }

        public string Id { get { return _device.UDN; } }

        public string Name { get { return _device.FriendlyName; } }

        public string Model { get { return _device.ModelName; } }

        public string Hostname { get { return _device.Root.UrlBase.Host; } }

        public IStreamConfiguration StreamConfiguration { get; private set; }

        public ISessionManager SessionManager { get { return null; } }
    }

    /// <summary>
    /// The camera's streams over SOAP. A stream travels as
    /// &lt;stream&gt;&lt;id&gt;0&lt;/id&gt;&lt;encoding&gt;H264&lt;/encoding&gt;&lt;resolution&gt;1920x1080&lt;/resolution&gt;&lt;framerate&gt;30&lt;/framerate&gt;&lt;bitrate&gt;4000000&lt;/bitrate&gt;
    /// &lt;options&gt;...&lt;/options&gt;&lt;/stream&gt; (bitrate in bit/s): the settings it has, then the
    /// values each setting may take, one element per value, or &lt;min&gt;/&lt;max&gt; for a range.
    /// GetStreams(streamType) gives every stream in streamList, GetStream(streamId) one in stream;
    /// SetStream(stream) writes a stream's settings, DeleteStream(streamId) clears them (the stream
    /// stays, with no encoding). A stream's id is its place on the camera, from 0.
    /// </summary>
    public class StreamConfiguration : IStreamConfiguration
    {
        public const string ServiceType = "urn:schemas-dranetia-com:service:StreamConfiguration:1";

        private readonly string _cameraId;
        private readonly IService _service;

        public StreamConfiguration(string cameraId, IService service)
        {
            _cameraId = cameraId;
            _service = service;
        }

        public void Create(IStream stream)
        {
            Update(stream);
        }

        public IStream[] ReadAll()
        {
            return ReadAllAsync().GetAwaiter().GetResult();
        }

        public IStream Read(int id)
        {
            return ReadAsync(id).GetAwaiter().GetResult();
        }

        public bool Update(IStream stream)
        {
            return UpdateAsync(stream).GetAwaiter().GetResult();
        }

        public bool Update(IStream[] streams)
        {
            return UpdateAsync(streams).GetAwaiter().GetResult();
        }

        public void Delete(int id)
        {
            DeleteAsync(id).GetAwaiter().GetResult();
        }

        public Task CreateAsync(IStream stream)
        {
            return UpdateAsync(stream);
        }

        public async Task<IStream[]> ReadAllAsync()
        {
            var list = await InvokeAsync("GetStreams", "streamType", "video", "streamList").ConfigureAwait(false);
            return XElement.Parse("<streamList>" + list + "</streamList>").Elements("stream")
                .Select(e => (IStream)Stream.FromXml(_cameraId, e))
                .ToArray();
        }

        public async Task<IStream> ReadAsync(int id)
        {
            var stream = await InvokeAsync("GetStream", "streamId", id.ToString(CultureInfo.InvariantCulture), "stream").ConfigureAwait(false);
            if (string.IsNullOrEmpty(stream)) return null;
            return Stream.FromXml(_cameraId, XElement.Parse(stream));
        }

        public async Task<bool> UpdateAsync(IStream stream)
        {
            await InvokeAsync("SetStream", "stream", Stream.ToXml(stream).ToString(SaveOptions.DisableFormatting), null).ConfigureAwait(false);
            return true;
        }

        public async Task<bool> UpdateAsync(IStream[] streams)
        {
            foreach (var stream in streams)
                await UpdateAsync(stream).ConfigureAwait(false);
            return true;
        }

        public Task DeleteAsync(int id)
        {
            return InvokeAsync("DeleteStream", "streamId", id.ToString(CultureInfo.InvariantCulture), null);
        }

        private async Task<string> InvokeAsync(string name, string argument, string value, string result)
        {
            var action = _service.AddAction(name);
            action.AddArgument(argument, value);
            await action.InvokeAsync().ConfigureAwait(false);
            return result == null ? null : action.GetArgumentValue(result);
        }
    }

    /// <summary>
    /// One stream as the StreamConfiguration service gives it. Settings are typed by name:
    /// resolution a StreamSize, framerate a float, bitrate an int, the rest strings; the options of
    /// a setting are a List of that type, or a Range.
    /// </summary>
    public class Stream : IStream
    {
        public int Id { get; private set; }

        public string CameraId { get; private set; }

        public StreamSettingCollection Settings { get; set; }

        public StreamSettingCollection SettingOptions { get; set; }

        /// <summary>
        /// Null for a setting the stream does not have; setting one it lacks adds it.
        /// </summary>
        public object this[string name]
        {
            get { return Settings.Contains(name) ? Settings[name].Value : null; }
            set
            {
                if (Settings.Contains(name)) Settings[name].Value = value;
                else Settings.Add(new StreamSetting(name, value));
            }
        }

        public static Stream FromXml(string cameraId, XElement element)
        {
            var stream = new Stream
            {
                Id = (int)element.Element("id"),
                CameraId = cameraId,
                Settings = new StreamSettingCollection(),
                SettingOptions = new StreamSettingCollection()
            };
            foreach (var setting in element.Elements().Where(e => e.Name != "id" && e.Name != "options"))
                stream.Settings.Add(new StreamSetting(setting.Name.LocalName, Value(setting.Name.LocalName, setting.Value)));
            var options = element.Element("options");
            if (options != null)
                foreach (var values in options.Elements().GroupBy(e => e.Name.LocalName))
                    stream.SettingOptions.Add(new StreamSetting(values.Key, Options(values.Key, values.ToArray())));
            return stream;
        }

        /// <summary>
        /// The id and the settings that have a value; options are the camera's and are not sent.
        /// </summary>
        public static XElement ToXml(IStream stream)
        {
            return new XElement("stream", new XElement("id", stream.Id),
                stream.Settings.Where(s => s.Value != null)
                    .Select(s => new XElement(s.Name, Convert.ToString(s.Value, CultureInfo.InvariantCulture))));
        }

        private static object Value(string name, string text)
        {
            switch (name)
            {
                case "resolution": return StreamSize.Parse(text);
                case "framerate": return ParseFloat(text);
                case "bitrate": return ParseInt(text);
                default: return text;
            }
        }

        private static object Options(string name, XElement[] values)
        {
            switch (name)
            {
                case "resolution": return Options(values, StreamSize.Parse);
                case "framerate": return Options(values, ParseFloat);
                case "bitrate": return Options(values, ParseInt);
                default: return Options(values, text => text);
            }
        }

        private static object Options<T>(XElement[] values, Func<string, T> parse)
        {
            var min = values[0].Element("min");
            if (min != null)
                return new Range<T>(parse(min.Value), parse((string)values[0].Element("max")));
            return values.Select(v => parse(v.Value)).ToList();
        }

        private static float ParseFloat(string text)
        {
            return float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        private static int ParseInt(string text)
        {
            return int.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture);
        }
    }
}
