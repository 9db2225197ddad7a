// A small stand-in for the SharpSSH library (Tamir.SharpSsh), written from its callers here,
// handing on to SSH.NET: what shells and copies share (the session, connect, close).
using System;
using Tamir.SharpSsh.jsch;

namespace Tamir.SharpSsh
{
	public abstract class SshBase : IDisposable
	{
		private readonly Session _session;
		private bool _closed;

		/// <summary>
		/// Logs in to host as user with password on Connect, over a session of its own.
		/// </summary>
		protected SshBase(string host, string user, string password)
			: this(new Session(host, user, password))
		{
		}

		/// <summary>
		/// Works over an existing session (another shell's), sharing its connection.
		/// </summary>
		protected SshBase(Session session)
		{
			if (session == null) throw new ArgumentNullException("session");
			_session = session;
			_session.Hold();
		}

		public Session Session
		{
			get { return _session; }
		}

		public virtual bool Connected
		{
			get { return !_closed && _session.isConnected(); }
		}

		public void Connect()
		{
			Connect(22);
		}

		/// <summary>
		/// Connects the session if needed (on port, unless it is connected already), then opens
		/// this object's channel. Throws JSchException when the connection or login fails.
		/// </summary>
		public void Connect(int port)
		{
			if (_closed) throw new ObjectDisposedException(GetType().Name);
			_session.Connect(port);
			try
			{
				OpenChannel();
			}
			catch (Renci.SshNet.Common.SshException ex)
			{
				// For example a server that takes no more channels on one connection.
				throw new JSchException(ex.Message, ex);
			}
		}

		protected abstract void OpenChannel();

		protected abstract void CloseChannel();

		public void Close()
		{
			Close(true);
		}

		/// <summary>
		/// Closes this object's channel. With closeSession, the session is disconnected too once
		/// nothing else holds it; without, it stays open for the others.
		/// </summary>
		public void Close(bool closeSession)
		{
			if (_closed) return;
			_closed = true;
			try
			{
				CloseChannel();
			}
			finally
			{
				_session.Release(closeSession);
			}
		}

		public void Dispose()
		{
			Close(true);
		}
	}
}
