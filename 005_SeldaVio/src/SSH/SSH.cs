using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Tamir.SharpSsh;
using Tamir.SharpSsh.jsch;

namespace SeldaVio
{
	/// <summary>
	/// Shells and copies to devices over SSH (port 22). Logins are the ones given to AddLogins
	/// (from the program's settings), so one SSH object is meant to be shared by all its users.
	/// Creating a shell or a copy does not throw when no login works: the result is simply not
	/// Connected. Failed copies throw SshTransferException.
	/// </summary>
	public class SSH
	{
		/// <summary>
		/// Longest escaped text that WriteFile sends in one command line (a terminal line holds
		/// at most 4095 characters).
		/// </summary>
		private const int WriteChunkLength = 1000;

		private static readonly Regex ControlCharacters = new Regex(@"[\x00-\x1f\x7f]+", RegexOptions.Compiled);

		private readonly object _lock = new object();
		private readonly Dictionary<string, List<string>> _passwords = new Dictionary<string, List<string>>();
		private readonly List<Session> _sessions = new List<Session>();

		/// <summary>
		/// Adds passwords for their users. The passwords added last are tried first; one given
		/// again moves to the front.
		/// </summary>
		public void AddLogins(IEnumerable<SshLogin> logins)
		{
			lock (_lock)
			{
				foreach (var login in logins)
				{
					List<string> passwords;
					if (!_passwords.TryGetValue(login.User, out passwords))
						_passwords[login.User] = passwords = new List<string>();
					passwords.RemoveAll(p => Array.IndexOf(login.Passwords, p) >= 0);
					passwords.InsertRange(0, login.Passwords);
				}
			}
		}

		public SshShell CreateShell(IPAddress address, string user)
		{
			return Login(address, user, password => new SshShell(address.ToString(), user, password));
		}

		/// <summary>
		/// Another shell over the connection of an existing one.
		/// </summary>
		public SshShell CreateShell(Session session)
		{
			return Open(new SshShell(session));
		}

		public Scp CreateScp(IPAddress address, string user)
		{
			return Login(address, user, password => new Scp(address.ToString(), user, password));
		}

		/// <summary>
		/// Copies with the login of an existing shell.
		/// </summary>
		public Scp CreateScp(Session session)
		{
			return Open(new Scp(session));
		}

		/// <summary>
		/// Disconnects every session opened here, so that commands still waiting on a device
		/// return and their shells are no longer Connected.
		/// </summary>
		public void KillSessions()
		{
			Session[] sessions;
			lock (_lock)
			{
				sessions = _sessions.ToArray();
				_sessions.Clear();
			}
			foreach (var session in sessions)
				session.disconnect();
		}

		/// <summary>
		/// Tries the user's passwords in turn and returns the first client that connects. A host
		/// that cannot be reached is not tried again. With no password, or none accepted, the
		/// client returned is not connected.
		/// </summary>
		private T Login<T>(IPAddress address, string user, Func<string, T> create) where T : SshBase
		{
			string[] passwords;
			lock (_lock)
			{
				List<string> list;
				passwords = _passwords.TryGetValue(user, out list) ? list.ToArray() : new string[0];
			}

			T client = null;
			foreach (var password in passwords)
			{
				client = create(password);
				var error = Connect(client);
				if (error == null) return client;
				client.Close();
				Trace.TraceWarning("SSH login as {0} to {1} failed: {2}", user, address, error.Message);
				if (error.InnerException is SocketException) break;
			}
			if (passwords.Length == 0)
				Trace.TraceWarning("No SSH login is set for {0}.", user);
			return client ?? create(null);
		}

		private T Open<T>(T client) where T : SshBase
		{
			var error = Connect(client);
			if (error != null)
				Trace.TraceWarning("SSH connection failed: {0}", error.Message);
			return client;
		}

		/// <summary>
		/// Connects client and keeps its session for KillSessions; returns the error, if any.
		/// </summary>
		private Exception Connect(SshBase client)
		{
			try
			{
				client.Connect();
			}
			catch (Exception ex) when (ex is JSchException || ex is IOException)
			{
				return ex;
			}

			lock (_lock)
			{
				_sessions.RemoveAll(s => !s.isConnected());
				if (!_sessions.Contains(client.Session)) _sessions.Add(client.Session);
			}
			return null;
		}

		public static string SendCommand(SshShell shell, string command)
		{
			return shell.SendCommand(command);
		}

		/// <summary>
		/// Runs command on a thread of its own; the task ends with its output.
		/// </summary>
		public static Task<string> SendCommandAsync(SshShell shell, string command)
		{
			return Task.Factory.StartNew(() => shell.SendCommand(command), TaskCreationOptions.LongRunning);
		}

		public static int GetReturnCode(SshShell shell, string command)
		{
			return shell.GetReturnCode(command);
		}

		/// <summary>
		/// Whether path exists on the device. The path is taken literally (no wildcards).
		/// </summary>
		public static bool FileExists(SshShell shell, string path)
		{
			return shell.GetReturnCode("test -e " + Quote(path)) == 0;
		}

		/// <summary>
		/// Writes contents (UTF-8, Windows line ends made Unix ones) to path through the shell,
		/// with printf and every unsafe byte escaped, so no terminal key or long line gets in
		/// the way. A failed write shows only in the shell's output, not as an exception.
		/// </summary>
		public static void WriteFile(SshShell shell, string path, string contents)
		{
			var bytes = Encoding.UTF8.GetBytes((contents ?? string.Empty).Replace("\r\n", "\n"));
			var redirect = " > ";
			var chunk = new StringBuilder();
			for (var i = 0; i < bytes.Length; i++)
			{
				var b = bytes[i];
				if (b == '\\') chunk.Append(@"\\");
				else if (b == '%') chunk.Append("%%");
				else if (b == '\'') chunk.Append(@"'\''");
				else if (b < 0x20 || b >= 0x7f) chunk.Append('\\').Append(Convert.ToString(b, 8).PadLeft(3, '0'));
				else chunk.Append((char) b);

				if (chunk.Length >= WriteChunkLength || i == bytes.Length - 1)
				{
					shell.SendCommand("printf '" + chunk + "'" + redirect + Quote(path));
					redirect = " >> ";
					chunk.Length = 0;
				}
			}
			if (bytes.Length == 0)
				shell.SendCommand(": > " + Quote(path));
		}

		/// <summary>
		/// Copies a local file to remotePath (a file, or a folder to put it in) over the shell's
		/// login. Throws SshTransferException when the copy fails.
		/// </summary>
		public static void SendFile(SshBase shell, string localPath, string remotePath)
		{
			var scp = new Scp(shell.Session);
			try
			{
				scp.To(localPath, remotePath, false);
			}
			finally
			{
				scp.Close(false);
			}
		}

		/// <summary>
		/// Writes a line to the device's system log with logger; options are passed to logger as
		/// given (e.g. a tag), the message is formatted from format and args.
		/// </summary>
		public static void LogMessage(SshShell shell, string options, string format, params object[] args)
		{
			// One log line: line breaks and other control characters would reach the shell as keys.
			var message = ControlCharacters.Replace(string.Format(format, args), " ");
			shell.SendCommand("logger " + options + " " + Quote(message));
		}

		private static string Quote(string text)
		{
			return "'" + text.Replace("'", @"'\''") + "'";
		}
	}
}
