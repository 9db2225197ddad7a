using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Text;
using Renvetec.Core;
using SeldaVio;

namespace UtilitiesBase
{
	/// <summary>
	/// The program's settings, kept in Settings.ini under the private path. A key
	/// "Section.Name" is the line "Name = value" under [Section]; "Section.Sub.Name" sits under
	/// [Section "Sub"]. A list is the same name on several lines. Values are kept as text:
	/// true/false and decimal numbers. Changes are kept in memory until Save.
	/// </summary>
	public class IniConfig : IConfig
	{
		public static readonly string FileName = "Settings.ini";

		private readonly string _path;
		private readonly object _lock = new object();
		private readonly object _publishLock = new object();
		private readonly Dictionary<string, List<string>> _values = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
		/// <summary>
		/// Keys in the order they were first set, so the file keeps its order.
		/// </summary>
		private readonly List<string> _order = new List<string>();
		private readonly Subject<ConfigChangedEventArgs> _changes = new Subject<ConfigChangedEventArgs>();

		/// <summary>
		/// Reads the file at once when it exists, so a Save before any Load keeps what it held.
		/// </summary>
		public IniConfig()
		{
			_path = Path.Combine(Configuration.PrivatePath, FileName);
			if (File.Exists(_path))
				Load();
		}

		/// <summary>
		/// A new subscriber first gets every key it holds as a change from nothing, so a service
		/// that subscribes at start takes up the saved values. Changes are sent one at a time.
		/// </summary>
		public IObservable<ConfigChangedEventArgs> ChangedItems
		{
			get
			{
				return Observable.Create<ConfigChangedEventArgs>(observer =>
				{
					lock (_publishLock)
					{
						List<ConfigChangedEventArgs> current;
						lock (_lock)
							current = _order.Select(k => new ConfigChangedEventArgs(k, new string[0], _values[k])).ToList();
						current.ForEach(observer.OnNext);
						return _changes.Subscribe(observer);
					}
				});
			}
		}

		/// <summary>
		/// Replaces every value with the file's; a missing file leaves the settings empty.
		/// </summary>
		public void Load()
		{
			var read = File.Exists(_path) ? Parse(File.ReadAllText(_path)) : new List<KeyValuePair<string, List<string>>>();
			Apply(read, true);
		}

		/// <summary>
		/// The keys in data replace the same keys here; the others stay.
		/// </summary>
		public void LoadFromString(string data)
		{
			Apply(Parse(data ?? string.Empty), false);
		}

		/// <summary>
		/// Merges as LoadFromString does. Malformed text throws InvalidDataException and changes
		/// nothing.
		/// </summary>
		public void LoadFromFile(string file)
		{
			LoadFromString(File.ReadAllText(file));
		}

		/// <summary>
		/// Writes a new file beside the old one and then replaces it, so a failed write leaves the
		/// old file whole.
		/// </summary>
		public void Save()
		{
			string text;
			lock (_lock)
				text = Format();

			Directory.CreateDirectory(Path.GetDirectoryName(_path));
			var temp = _path + ".tmp";
			File.WriteAllText(temp, text, new UTF8Encoding(false));
			if (File.Exists(_path))
				File.Replace(temp, _path, null);
			else
				File.Move(temp, _path);
		}

		public void Set(string key, string value)
		{
			Set(key, value == null ? null : new[] { value });
		}

		public void Set(string key, bool value)
		{
			Set(key, value ? "true" : "false");
		}

		public void Set(string key, long value)
		{
			Set(key, value.ToString(CultureInfo.InvariantCulture));
		}

		/// <summary>
		/// A null or empty list removes the key.
		/// </summary>
		public void Set(string key, IEnumerable<string> values)
		{
			Split(key);
			var list = values == null ? new List<string>() : values.Select(v => v ?? string.Empty).ToList();
			Publish(() => new List<ConfigChangedEventArgs> { Store(key, list) });
		}

		public void Set(string key, IEnumerable<bool> values)
		{
			Set(key, values == null ? null : values.Select(v => v ? "true" : "false"));
		}

		public void Set(string key, IEnumerable<long> values)
		{
			Set(key, values == null ? null : values.Select(v => v.ToString(CultureInfo.InvariantCulture)));
		}

		/// <summary>
		/// The last value of a list.
		/// </summary>
		public string Read(string key, string defaultValue = null)
		{
			var values = GetStringList(key);
			return values.Count == 0 ? defaultValue : values[values.Count - 1];
		}

		public bool Read(string key, bool defaultValue)
		{
			bool value;
			return TryParse(Read(key), out value) ? value : defaultValue;
		}

		public long Read(string key, long defaultValue)
		{
			long value;
			return long.TryParse(Read(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : defaultValue;
		}

		/// <summary>
		/// Empty when the key is missing.
		/// </summary>
		public List<string> GetStringList(string key)
		{
			lock (_lock)
			{
				List<string> values;
				return _values.TryGetValue(key, out values) ? new List<string>(values) : new List<string>();
			}
		}

		/// <summary>
		/// Items that are not a truth value are left out.
		/// </summary>
		public List<bool> GetBoolList(string key)
		{
			var result = new List<bool>();
			foreach (var text in GetStringList(key))
			{
				bool value;
				if (TryParse(text, out value))
					result.Add(value);
			}
			return result;
		}

		/// <summary>
		/// Items that are not a number are left out.
		/// </summary>
		public List<long> GetLongList(string key)
		{
			var result = new List<long>();
			foreach (var text in GetStringList(key))
			{
				long value;
				if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
					result.Add(value);
			}
			return result;
		}

		public void DeleteSection(string section, string subsection = null)
		{
			ArgHelper.AssertNotNullOrEmpty(section, "section");
			Publish(() =>
			{
				var changes = new List<ConfigChangedEventArgs>();
				foreach (var key in _order.ToArray())
				{
					var parts = Split(key);
					if (string.Equals(parts[0], section, StringComparison.OrdinalIgnoreCase) &&
					    (subsection == null || string.Equals(parts[1], subsection, StringComparison.OrdinalIgnoreCase)))
						changes.Add(Store(key, new List<string>()));
				}
				return changes;
			});
		}

		public void Clear()
		{
			Publish(() => _order.ToArray().Select(key => Store(key, new List<string>())).ToList());
		}

		/// <summary>
		/// Sets the key to values (none removes it) and gives the change, or null when nothing
		/// changed. Called under the lock.
		/// </summary>
		private ConfigChangedEventArgs Store(string key, List<string> values)
		{
			List<string> old;
			if (!_values.TryGetValue(key, out old))
				old = new List<string>();
			if (old.SequenceEqual(values))
				return null;

			if (values.Count == 0)
			{
				_values.Remove(key);
				_order.RemoveAll(k => string.Equals(k, key, StringComparison.OrdinalIgnoreCase));
			}
			else
			{
				if (!_values.ContainsKey(key))
					_order.Add(key);
				_values[key] = values;
			}
			return new ConfigChangedEventArgs(key, old, values);
		}

		private void Apply(List<KeyValuePair<string, List<string>>> read, bool replaceAll)
		{
			Publish(() =>
			{
				var changes = new List<ConfigChangedEventArgs>();
				if (replaceAll)
					foreach (var key in _order.ToArray())
						if (!read.Any(r => string.Equals(r.Key, key, StringComparison.OrdinalIgnoreCase)))
							changes.Add(Store(key, new List<string>()));
				foreach (var pair in read)
					changes.Add(Store(pair.Key, pair.Value));
				return changes;
			});
		}

		/// <summary>
		/// Makes the changes under the lock and sends them after it, in order and before any later
		/// change is made.
		/// </summary>
		private void Publish(Func<List<ConfigChangedEventArgs>> change)
		{
			lock (_publishLock)
			{
				List<ConfigChangedEventArgs> changes;
				lock (_lock)
					changes = change();
				changes.ForEach(Raise);
			}
		}

		private void Raise(ConfigChangedEventArgs change)
		{
			if (change != null)
				_changes.OnNext(change);
		}

		/// <summary>
		/// Section, subsection (null when none) and name of a key; a key without a section throws.
		/// </summary>
		private static string[] Split(string key)
		{
			ArgHelper.AssertNotNull(key, "key");
			var first = key.IndexOf('.');
			var last = key.LastIndexOf('.');
			if (first <= 0 || last == key.Length - 1 || key.IndexOfAny(new[] { '=', '[', ']', '"', '\n', '\r' }) >= 0)
				throw new ArgumentException("A settings key is Section.Name or Section.Subsection.Name: " + key, "key");
			return new[]
			{
				key.Substring(0, first),
				first == last ? null : key.Substring(first + 1, last - first - 1),
				key.Substring(last + 1)
			};
		}

		private static bool TryParse(string text, out bool value)
		{
			switch ((text ?? string.Empty).Trim().ToLowerInvariant())
			{
				case "true": case "yes": case "on": case "1":
					value = true;
					return true;
				case "false": case "no": case "off": case "0":
					value = false;
					return true;
			}
			value = false;
			return false;
		}

		/// <summary>
		/// Keys grouped by section in first-set order. Called under the lock.
		/// </summary>
		private string Format()
		{
			var text = new StringBuilder();
			foreach (var group in _order.GroupBy(k =>
			{
				var parts = Split(k);
				return parts[1] == null ? "[" + parts[0] + "]" : "[" + parts[0] + " \"" + Escape(parts[1]) + "\"]";
			}, StringComparer.OrdinalIgnoreCase))
			{
				text.Append(group.Key).Append('\n');
				foreach (var key in group)
					foreach (var value in _values[key])
						text.Append('\t').Append(Split(key)[2]).Append(" = ").Append(Quote(value)).Append('\n');
			}
			return text.ToString();
		}

		/// <summary>
		/// A value is written bare unless it has outer spaces, quotes, backslashes, line breaks or
		/// starts a comment.
		/// </summary>
		private static string Quote(string value)
		{
			if (value.Length > 0 && value.Trim() == value && value.IndexOfAny(new[] { '"', '\\', '\n', '\r', '\t' }) < 0 && value[0] != '#' && value[0] != ';')
				return value;
			return "\"" + Escape(value) + "\"";
		}

		private static string Escape(string value)
		{
			return value.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");
		}

		private static List<KeyValuePair<string, List<string>>> Parse(string data)
		{
			var result = new List<KeyValuePair<string, List<string>>>();
			string section = null;
			var number = 0;
			foreach (var raw in data.Split('\n'))
			{
				number++;
				var line = raw.Trim();
				if (line.Length == 0 || line[0] == '#' || line[0] == ';')
					continue;

				if (line[0] == '[')
				{
					section = ParseSection(line, number);
					continue;
				}

				var equals = line.IndexOf('=');
				if (section == null || equals <= 0)
					throw new InvalidDataException(string.Format("Settings line {0} is not a value of a section: {1}", number, line));

				var key = section + "." + line.Substring(0, equals).Trim();
				var value = ParseValue(line.Substring(equals + 1).Trim(), number);
				var index = result.FindIndex(p => string.Equals(p.Key, key, StringComparison.OrdinalIgnoreCase));
				if (index < 0)
					result.Add(new KeyValuePair<string, List<string>>(key, new List<string> { value }));
				else
					result[index].Value.Add(value);
			}
			return result;
		}

		private static string ParseSection(string line, int number)
		{
			if (line[line.Length - 1] != ']')
				throw new InvalidDataException(string.Format("Settings line {0} opens a section without closing it: {1}", number, line));
			var inner = line.Substring(1, line.Length - 2).Trim();
			var space = inner.IndexOf(' ');
			if (space < 0)
			{
				if (inner.Length == 0 || inner.IndexOf('.') >= 0 || inner.IndexOf('"') >= 0)
					throw new InvalidDataException(string.Format("Settings line {0} names no section: {1}", number, line));
				return inner;
			}

			var sub = inner.Substring(space + 1).Trim();
			if (sub.Length < 2 || sub[0] != '"' || sub[sub.Length - 1] != '"')
				throw new InvalidDataException(string.Format("Settings line {0} has an unquoted subsection: {1}", number, line));
			return inner.Substring(0, space) + "." + Unescape(sub.Substring(1, sub.Length - 2), number);
		}

		private static string ParseValue(string text, int number)
		{
			if (text.Length == 0 || text[0] != '"')
				return text;
			if (text.Length < 2 || text[text.Length - 1] != '"')
				throw new InvalidDataException(string.Format("Settings line {0} has an unclosed quote.", number));
			return Unescape(text.Substring(1, text.Length - 2), number);
		}

		private static string Unescape(string text, int number)
		{
			var result = new StringBuilder();
			for (var i = 0; i < text.Length; i++)
			{
				if (text[i] != '\\')
				{
					result.Append(text[i]);
					continue;
				}
				if (++i == text.Length)
					throw new InvalidDataException(string.Format("Settings line {0} ends in a backslash.", number));
				switch (text[i])
				{
					case 'n': result.Append('\n'); break;
					case 'r': result.Append('\r'); break;
					case 't': result.Append('\t'); break;
					case '\\': case '"': result.Append(text[i]); break;
					default:
						throw new InvalidDataException(string.Format("Settings line {0} has an unknown escape \\{1}.", number, text[i]));
				}
			}
			return result.ToString();
		}
	}
}
