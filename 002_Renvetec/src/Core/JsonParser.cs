using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Renvetec.Core
{
	/// <summary>
	/// Reads JSON text into plain objects: an object becomes a Dictionary&lt;string, object&gt;
	/// (a repeated key keeps its last value), an array an object[], a string a string, an integer
	/// a long (a decimal or double when it does not fit), any other number a double, true/false a
	/// bool and null a null reference.
	/// </summary>
	public static class Json
	{
		/// <summary>
		/// Deeper nesting than this is refused, so a hostile document cannot exhaust the stack.
		/// </summary>
		private const int MaxDepth = 256;

		/// <summary>
		/// Parses one JSON value from reader; only whitespace may follow it.
		/// </summary>
		/// <exception cref="InvalidDataException">The text is not valid JSON.</exception>
		public static object Parse(TextReader reader)
		{
			if (reader == null) throw new ArgumentNullException("reader");

			Parser parser = new Parser(reader);
			object value = parser.ReadValue(0);
			parser.SkipWhitespace();
			if (parser.Peek() != -1) throw parser.Error("Unexpected text after the JSON value");

			return value;
		}

		private sealed class Parser
		{
			private readonly TextReader _reader;
			private long _position;

			public Parser(TextReader reader)
			{
				_reader = reader;
			}

			public int Peek()
			{
				return _reader.Peek();
			}

			private int Read()
			{
				int c = _reader.Read();
				if (c != -1) _position++;
				return c;
			}

			public InvalidDataException Error(string message)
			{
				return new InvalidDataException(string.Format(CultureInfo.InvariantCulture, "{0} at character {1}.", message, _position));
			}

			public void SkipWhitespace()
			{
				while (true)
				{
					int c = Peek();
					if (c != ' ' && c != '\t' && c != '\r' && c != '\n') return;
					Read();
				}
			}

			public object ReadValue(int depth)
			{
				SkipWhitespace();
				int c = Peek();
				switch (c)
				{
					case '{':
						return ReadObject(depth + 1);
					case '[':
						return ReadArray(depth + 1);
					case '"':
						return ReadString();
					case 't':
						ReadWord("true");
						return true;
					case 'f':
						ReadWord("false");
						return false;
					case 'n':
						ReadWord("null");
						return null;
					case -1:
						throw Error("Unexpected end of the JSON text");
				}
				if (c == '-' || (c >= '0' && c <= '9')) return ReadNumber();

				throw Error(string.Format(CultureInfo.InvariantCulture, "Unexpected character '{0}'", (char)c));
			}

			private Dictionary<string, object> ReadObject(int depth)
			{
				if (depth > MaxDepth) throw Error("The JSON text is nested too deeply");
				Read();	// '{'

				Dictionary<string, object> result = new Dictionary<string, object>();
				SkipWhitespace();
				if (Peek() == '}')
				{
					Read();
					return result;
				}

				while (true)
				{
					SkipWhitespace();
					if (Peek() != '"') throw Error("Expected a property name");
					string key = ReadString();

					SkipWhitespace();
					if (Read() != ':') throw Error("Expected ':'");

					result[key] = ReadValue(depth);

					SkipWhitespace();
					int c = Read();
					if (c == '}') return result;
					if (c != ',') throw Error("Expected ',' or '}'");
				}
			}

			private object[] ReadArray(int depth)
			{
				if (depth > MaxDepth) throw Error("The JSON text is nested too deeply");
				Read();	// '['

				List<object> result = new List<object>();
				SkipWhitespace();
				if (Peek() == ']')
				{
					Read();
					return result.ToArray();
				}

				while (true)
				{
					result.Add(ReadValue(depth));

					SkipWhitespace();
					int c = Read();
					if (c == ']') return result.ToArray();
					if (c != ',') throw Error("Expected ',' or ']'");
				}
			}

			private string ReadString()
			{
				Read();	// '"'

				StringBuilder result = new StringBuilder();
				while (true)
				{
					int c = Read();
					if (c == -1) throw Error("Unterminated string");
					if (c == '"') return result.ToString();
					if (c < 0x20) throw Error("Control character in a string");
					if (c != '\\')
					{
						result.Append((char)c);
						continue;
					}

					c = Read();
					switch (c)
					{
						case '"': result.Append('"'); break;
						case '\\': result.Append('\\'); break;
						case '/': result.Append('/'); break;
						case 'b': result.Append('\b'); break;
						case 'f': result.Append('\f'); break;
						case 'n': result.Append('\n'); break;
						case 'r': result.Append('\r'); break;
						case 't': result.Append('\t'); break;
						case 'u': result.Append(ReadHexChar()); break;
						default: throw Error("Invalid escape in a string");
					}
				}
			}

			private char ReadHexChar()
			{
				int value = 0;
				for (int i = 0; i < 4; i++)
				{
					int c = Read();
					int digit;
					if (c >= '0' && c <= '9') digit = c - '0';
					else if (c >= 'a' && c <= 'f') digit = c - 'a' + 10;
					else if (c >= 'A' && c <= 'F') digit = c - 'A' + 10;
					else throw Error("Invalid \\u escape");
					value = value * 16 + digit;
				}
				return (char)value;
			}

			private void ReadWord(string word)
			{
				foreach (char expected in word)
				{
					if (Read() != expected) throw Error(string.Format(CultureInfo.InvariantCulture, "Expected '{0}'", word));
				}
			}

			private object ReadNumber()
			{
				StringBuilder text = new StringBuilder();
				bool integral = true;

				if (Peek() == '-') text.Append((char)Read());

				// No leading zeros: "0" alone or a non-zero digit first.
				if (Peek() == '0') text.Append((char)Read());
				else if (!ReadDigits(text)) throw Error("Invalid number");

				if (Peek() == '.')
				{
					integral = false;
					text.Append((char)Read());
					if (!ReadDigits(text)) throw Error("Invalid number");
				}
				if (Peek() == 'e' || Peek() == 'E')
				{
					integral = false;
					text.Append((char)Read());
					if (Peek() == '+' || Peek() == '-') text.Append((char)Read());
					if (!ReadDigits(text)) throw Error("Invalid number");
				}

				string s = text.ToString();
				if (integral)
				{
					long l;
					if (long.TryParse(s, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out l)) return l;
					decimal m;
					if (decimal.TryParse(s, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out m)) return m;
				}

				double d;
				if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d) && !double.IsInfinity(d)) return d;

				throw Error("Number out of range");
			}

			private bool ReadDigits(StringBuilder text)
			{
				bool any = false;
				while (Peek() >= '0' && Peek() <= '9')
				{
					text.Append((char)Read());
					any = true;
				}
				return any;
			}
		}
	}
}
