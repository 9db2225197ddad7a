/*
 * Opens SSH shells and records them per IP address, so a new shell can reuse an existing connected
 * session. CreateShell fills the table and CloseSessions empties it, both under a lock on the
 * shared SSH object. The static SendCommand overloads return null when bash reports the command
 * missing or the pattern does not match.
 */
using System;
using System.Collections;
using System.Net;
using System.Text.RegularExpressions;
using SeldaVio;
using SeldaVio.Renvetec;
using Tamir.SharpSsh;

namespace QuaviZa.Diagnostics.Services
{
	public class SshManager : ISshManager
	{
		private readonly SSH _ssh;
		/// <summary>
		/// Maps each IPAddress to an ArrayList of every SshShell created for it.
		/// </summary>
		private Hashtable _connections;
		private static readonly Regex commandNotFound = new Regex(@"bash:\s+(\w+):\scommand not found(.*)", RegexOptions.Compiled);

		public SshManager(SSH ssh)
		{
			_ssh = ssh;
			_connections = new Hashtable();
		}

		public void Dispose()
		{
			CloseSessions();
			_connections = null;
		}

		public SshShell CreateShell(RenvetecDevice device)
		{
			return CreateShell(device.IPAddress);
		}

		public SshShell CreateShell(IPAddress address)
		{
			SshShell shell;
			lock (_ssh)
			{
				// Reuses the session of the first connected shell at this address; otherwise a new
				// connection is opened as root.
				var session = GetSession(address);
				if (session != null)
				{
					shell = _ssh.CreateShell(session);
				}
				else
				{
					shell = _ssh.CreateShell(address, "root");
				}

				if (!_connections.ContainsKey(address)) _connections.Add(address, new ArrayList());
				((ArrayList)_connections[address]).Add(shell);
			}

			return shell;
		}

		private Tamir.SharpSsh.jsch.Session GetSession(IPAddress address)
		{
			if (!_connections.ContainsKey(address)) return null;
			var list = (ArrayList)_connections[address];
			foreach (SshShell shell in list)
			{
				if (shell.Connected) return shell.Session;
			}

			return null;
		}

		public void CloseSessions()
		{
			lock (_ssh)
			{
				foreach (ArrayList list in _connections.Values)
				{
					foreach (SshShell shell in list)
					{
						shell.Dispose();
					}
				}

				_connections.Clear();
			}
		}

		public static string SendCommand(SshShell shell, string command, string patternString, string replacePattern)
		{
			var output = SendCommand(shell, command);
			if (output == null) return null;
			var pattern = new Regex(patternString, RegexOptions.IgnoreCase);
			// Replace changes only the matched text: pattern "v(\d+)" with "$1" on "v5 ok" gives
			// "5 ok".
			if (!pattern.IsMatch(output)) return null;
			return pattern.Replace(output, replacePattern);
		}

		public static string SendCommand(SshShell shell, string command, string patternString)
		{
			return SendCommand(shell, command, patternString, "$1");
		}

		public static string SendCommand(SshShell shell, string command)
		{
			var output = SSH.SendCommand(shell, command);
			if (commandNotFound.IsMatch(output)) return null;
			return output;
		}
	}
}
