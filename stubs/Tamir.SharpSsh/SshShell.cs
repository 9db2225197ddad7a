// A small stand-in for the SharpSSH library (Tamir.SharpSsh), written from its callers here,
// handing on to SSH.NET: an interactive shell (ShellStream) driven by writing lines and reading
// up to the prompt.
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Tamir.SharpSsh.jsch;

namespace Tamir.SharpSsh
{
	public class SshShell : SshBase
	{
		/// <summary>
		/// The prompt set on connect, so that the end of each command's output is known.
		/// </summary>
		private const string Prompt = "[SharpSsh]# ";

		/// <summary>
		/// Sent once the shell is open: no echo of what is written, and the known prompt (split
		/// in two so that its own echo cannot match).
		/// </summary>
		private const string Setup = "stty -echo 2>/dev/null; unset PROMPT_COMMAND; PS1='[Sharp''Ssh]# '";

		private const int SetupTimeout = 15000;

		// SSH.NET 2020.0.2 nulls this field when the channel closes and has no event for it.
		private static readonly FieldInfo ChannelField =
			typeof(Renci.SshNet.ShellStream).GetField("_channel", BindingFlags.NonPublic | BindingFlags.Instance);

		private static readonly Regex TerminalCodes =
			new Regex(@"\x1b(?:\[[0-?]*[ -/]*[@-~]|\][^\x07\x1b]*(?:\x07|\x1b\\)|[ -/]*[0-~])", RegexOptions.Compiled);

		// The start of a control code that more data may still complete.
		private static readonly Regex TerminalCodeStart =
			new Regex(@"^\x1b(?:\[[0-?]*[ -/]*|\][^\x07\x1b]*\x1b?|[ -/]*)$", RegexOptions.Compiled);

		private readonly AutoResetEvent _dataReceived = new AutoResetEvent(false);
		private readonly StringBuilder _pending = new StringBuilder();
		private string _carry = string.Empty;
		private Decoder _decoder;
		private Renci.SshNet.ShellStream _stream;

		public SshShell(string host, string user, string password) : base(host, user, password)
		{
			ExpectPattern = Regex.Escape(Prompt);
		}

		/// <summary>
		/// A second shell over another shell's session.
		/// </summary>
		public SshShell(Session session) : base(session)
		{
			ExpectPattern = Regex.Escape(Prompt);
		}

		/// <summary>
		/// The regular expression that Expect() reads up to; by default the prompt set on connect.
		/// </summary>
		public string ExpectPattern { get; set; }

		public override bool Connected
		{
			get { return base.Connected && _stream != null && ChannelOpen; }
		}

		private bool ChannelOpen
		{
			get { return ChannelField == null || ChannelField.GetValue(_stream) != null; }
		}

		protected override void OpenChannel()
		{
			if (_stream != null) return;
			// A wide "dumb" terminal: no colours, no cut lines.
			_stream = Session.Client.CreateShellStream("dumb", 1000, 50, 0, 0, 4096);
			_decoder = new UTF8Encoding(false).GetDecoder();
			_stream.DataReceived += (sender, e) => _dataReceived.Set();

			// A shell that does not take the setup (not sh-like) is left as it is, with whatever
			// ExpectPattern the caller sets.
			WriteLine(Setup);
			ReadUntil(new Regex(Regex.Escape(Prompt)), SetupTimeout);
		}

		protected override void CloseChannel()
		{
			var stream = _stream;
			if (stream == null) return;
			try
			{
				stream.Dispose();
			}
			catch (Exception)
			{
				// The channel may be gone with its connection already.
			}
		}

		public void WriteLine(string line)
		{
			if (_stream == null || !ChannelOpen) throw new IOException("The shell is not connected.");
			try
			{
				_stream.WriteLine(line);
			}
			catch (Exception ex) when (ex is NullReferenceException || ex is ObjectDisposedException || ex is Renci.SshNet.Common.SshException)
			{
				throw new IOException("The shell is not connected.", ex);
			}
		}

		/// <summary>
		/// Reads up to and including the first match of ExpectPattern and returns the text read,
		/// without terminal control codes. If the shell closes first, returns what was left.
		/// </summary>
		public string Expect()
		{
			return Expect(ExpectPattern);
		}

		public string Expect(string pattern)
		{
			return ReadUntil(new Regex(pattern), Timeout.Infinite);
		}

		/// <summary>
		/// Runs command and returns its output up to the next prompt, lines ending in "\n", with
		/// no final line break. Output not read before is dropped first.
		/// </summary>
		public string SendCommand(string command)
		{
			Pump();
			_pending.Length = 0;
			WriteLine(command);

			int end;
			var text = ReadUntil(new Regex(ExpectPattern), Timeout.Infinite, out end);
			if (end >= 0) text = text.Substring(0, end);
			text = text.Replace("\r\n", "\n");
			// A shell that still echoes gives the command back first.
			if (text.StartsWith(command + "\n", StringComparison.Ordinal))
				text = text.Substring(command.Length + 1);
			return text.TrimEnd('\n', '\r');
		}

		/// <summary>
		/// Runs command and returns its exit status ("echo $?"), or -1 when that cannot be read.
		/// </summary>
		public int GetReturnCode(string command)
		{
			SendCommand(command);
			int code;
			return int.TryParse(SendCommand("echo $?").Trim(), out code) ? code : -1;
		}

		private string ReadUntil(Regex pattern, int timeout)
		{
			int end;
			return ReadUntil(pattern, timeout, out end);
		}

		/// <summary>
		/// Reads until pattern matches, the shell closes, or timeout (ms) passes (then null).
		/// end is where the match starts in the returned text, or -1 with no match.
		/// </summary>
		private string ReadUntil(Regex pattern, int timeout, out int end)
		{
			var started = Environment.TickCount;
			while (true)
			{
				Pump();
				var text = _pending.ToString();
				var match = pattern.Match(text);
				if (match.Success)
				{
					var length = match.Index + match.Length;
					_pending.Remove(0, length);
					end = match.Index;
					return text.Substring(0, length);
				}

				end = -1;
				if (_stream == null || !ChannelOpen || !Session.isConnected())
				{
					_pending.Length = 0;
					return text;
				}
				if (timeout != Timeout.Infinite && Environment.TickCount - started > timeout) return null;
				_dataReceived.WaitOne(200);
			}
		}

		/// <summary>
		/// Moves what has arrived into the pending text, decoded and without terminal control
		/// codes. A control code cut between two reads is kept back until it is whole.
		/// </summary>
		private void Pump()
		{
			if (_stream == null) return;
			var buffer = new byte[4096];
			var chars = new char[4096 + 8];
			var text = new StringBuilder(_carry);
			int read;
			while ((read = _stream.Read(buffer, 0, buffer.Length)) > 0)
			{
				var count = _decoder.GetChars(buffer, 0, read, chars, 0);
				text.Append(chars, 0, count);
			}
			if (text.Length == 0) return;

			var s = text.ToString();
			_carry = string.Empty;
			var esc = s.LastIndexOf('\x1b');
			if (esc >= 0 && s.Length - esc < 64 && TerminalCodeStart.IsMatch(s.Substring(esc)))
			{
				_carry = s.Substring(esc);
				s = s.Substring(0, esc);
			}
			_pending.Append(TerminalCodes.Replace(s, string.Empty));
		}
	}
}
