// A small stand-in for the SharpSSH library (Tamir.SharpSsh), written from its callers here,
// handing on to SSH.NET: file and folder copies both ways over SCP (ScpClient).
using System;
using System.IO;
using Tamir.SharpSsh.jsch;

namespace Tamir.SharpSsh
{
	public class Scp : SshBase
	{
		private Renci.SshNet.ScpClient _client;

		public Scp(string host, string user, string password) : base(host, user, password)
		{
		}

		/// <summary>
		/// Copies with the login of another shell's session (SCP opens a connection of its own).
		/// </summary>
		public Scp(Session session) : base(session)
		{
		}

		public override bool Connected
		{
			get { return base.Connected && _client != null && _client.IsConnected; }
		}

		protected override void OpenChannel()
		{
			if (_client != null && _client.IsConnected) return;
			if (_client != null) _client.Dispose();
			_client = new Renci.SshNet.ScpClient(Session.CreateConnectionInfo());
			try
			{
				_client.Connect();
			}
			catch (Exception ex)
			{
				throw new JSchException(ex.Message, ex);
			}
		}

		protected override void CloseChannel()
		{
			if (_client != null) _client.Dispose();
		}

		/// <summary>
		/// Copies a local file, or with recursive a local folder, to remotePath. As with scp, a
		/// remote path that is a folder receives it under its own name.
		/// </summary>
		public void To(string localPath, string remotePath, bool recursive)
		{
			Transfer(() =>
			{
				if (File.Exists(localPath))
				{
					var target = RemoteIsFolder(remotePath) ? InFolder(remotePath, Path.GetFileName(localPath)) : remotePath;
					_client.Upload(new FileInfo(localPath), target);
				}
				else if (Directory.Exists(localPath))
				{
					if (!recursive) throw new SshTransferException(localPath + " is a folder; it is copied only with recursive.");
					var name = new DirectoryInfo(localPath).Name;
					var target = RemoteIsFolder(remotePath) ? InFolder(remotePath, name) : remotePath;
					Run("mkdir -p " + Quote(target));
					_client.Upload(new DirectoryInfo(localPath), target);
				}
				else
					throw new SshTransferException("No such local file or folder: " + localPath);
			});
		}

		/// <summary>
		/// Copies a remote file, or with recursive a remote folder, to localPath. As with scp, a
		/// local path that is a folder receives it under its own name.
		/// </summary>
		public void From(string remotePath, string localPath, bool recursive)
		{
			Transfer(() =>
			{
				if (!Directory.Exists(localPath))
					_client.Download(remotePath, new FileInfo(localPath));
				else if (recursive && RemoteIsFolder(remotePath))
				{
					// ScpClient puts a folder's contents straight into the target.
					var target = Directory.CreateDirectory(Path.Combine(localPath, RemoteName(remotePath)));
					_client.Download(remotePath, target);
				}
				else
					_client.Download(remotePath, new FileInfo(Path.Combine(localPath, RemoteName(remotePath))));
			});
		}

		/// <summary>
		/// Runs a copy on a connected client; every failure comes out as SshTransferException.
		/// </summary>
		private void Transfer(Action copy)
		{
			try
			{
				if (!Connected) Connect();
				copy();
			}
			catch (SshTransferException)
			{
				throw;
			}
			catch (Exception ex)
			{
				throw new SshTransferException(ex.Message, ex);
			}
		}

		private bool RemoteIsFolder(string path)
		{
			return path.EndsWith("/") || Run("test -d " + Quote(path)) == 0;
		}

		private int Run(string command)
		{
			using (var cmd = Session.Client.RunCommand(command))
				return cmd.ExitStatus;
		}

		private static string InFolder(string folder, string name)
		{
			return folder.TrimEnd('/') + "/" + name;
		}

		private static string RemoteName(string path)
		{
			var trimmed = path.TrimEnd('/');
			return trimmed.Substring(trimmed.LastIndexOf('/') + 1);
		}

		private static string Quote(string path)
		{
			return "'" + path.Replace("'", "'\\''") + "'";
		}
	}
}
