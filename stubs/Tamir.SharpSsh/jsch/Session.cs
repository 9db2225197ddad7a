// A small stand-in for the SharpSSH library (Tamir.SharpSsh), written from its callers here,
// handing on to SSH.NET: one SSH connection that several shells and copies can share.
using System;
using System.Net.Sockets;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace Tamir.SharpSsh.jsch
{
	/// <summary>
	/// An SSH connection (an SSH.NET SshClient) with a login by password. Each SshBase built over
	/// it holds it; it disconnects when the last holder closes with closeSession.
	/// </summary>
	public class Session
	{
		private readonly object _lock = new object();
		private readonly string _host;
		private readonly string _user;
		private readonly string _password;
		private int _holders;
		private int _port = 22;

		internal Session(string host, string user, string password)
		{
			_host = host;
			_user = user;
			_password = password;
		}

		internal SshClient Client { get; private set; }

		/// <summary>
		/// Connects to port unless already connected. Failures (refused, timed out, login refused)
		/// are thrown as JSchException.
		/// </summary>
		internal void Connect(int port)
		{
			lock (_lock)
			{
				if (isConnected()) return;
				if (Client != null) Client.Dispose();
				_port = port;
				Client = new SshClient(CreateConnectionInfo());
				try
				{
					Client.Connect();
				}
				catch (Exception ex) when (ex is SshException || ex is SocketException || ex is InvalidOperationException)
				{
					throw new JSchException(ex.Message, ex);
				}
			}
		}

		/// <summary>
		/// The same login again, for a client that needs a connection of its own (SCP).
		/// </summary>
		internal ConnectionInfo CreateConnectionInfo()
		{
			// Devices that take passwords through keyboard-interactive get the same password for
			// every prompt.
			var interactive = new KeyboardInteractiveAuthenticationMethod(_user);
			interactive.AuthenticationPrompt += (sender, e) =>
			{
				foreach (var prompt in e.Prompts)
					prompt.Response = _password;
			};
			return new ConnectionInfo(_host, _port, _user,
				new PasswordAuthenticationMethod(_user, _password), interactive);
		}

		internal void Hold()
		{
			lock (_lock) _holders++;
		}

		internal void Release(bool disconnect)
		{
			lock (_lock)
			{
				if (_holders > 0) _holders--;
				if (disconnect && _holders == 0) this.disconnect();
			}
		}

		public bool isConnected()
		{
			var client = Client;
			return client != null && client.IsConnected;
		}

		/// <summary>
		/// Ends the connection, and with it every shell on it.
		/// </summary>
		public void disconnect()
		{
			lock (_lock)
			{
				try
				{
					if (isConnected()) Client.Disconnect();
				}
				catch (Exception)
				{
					// A connection already lost has nothing more to close.
				}
			}
		}
	}
}
