using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using Tamir.SharpSsh;
using Xunit;

namespace SeldaVio.Tests
{
	/// <summary>
	/// Runs the SSH stand-in (stubs/sshd) on 127.0.0.2 for the class, with a fresh root password.
	/// </summary>
	public sealed class SshStandIn : IDisposable
	{
		public const string Address = "127.0.0.2";
		/// <summary>
		/// A "t" followed by the 32 hex digits of a new GUID, so each fixture instance has its own
		/// password.
		/// </summary>
		public readonly string Password = "t" + Guid.NewGuid().ToString("N");
		private readonly string _stubs;
		/// <summary>
		/// State directory for this instance under /var/tmp; both scripts receive it, Dispose
		/// deletes it, and the start failure message points to it.
		/// </summary>
		private readonly string _state = Path.Combine("/var/tmp", "seldavio-tests-sshd-" + Guid.NewGuid().ToString("N"));

		public SshStandIn()
		{
			// CodeBase, not Location: the runner may run a shadow copy from elsewhere.
			var dir = Path.GetDirectoryName(new Uri(typeof(SshStandIn).Assembly.CodeBase).LocalPath);
			// Walks up from the assembly's directory until a folder holds stubs/sshd/start;
			// GetDirectoryName returns null at the filesystem root, which ends the search with an
			// exception.
			while (!File.Exists(Path.Combine(dir, "stubs", "sshd", "start")))
				dir = Path.GetDirectoryName(dir) ?? throw new InvalidOperationException("stubs/sshd not found above the test assembly");
			_stubs = Path.Combine(dir, "stubs", "sshd");
			// The start script gets address, password and state directory; a non-zero exit aborts
			// the fixture, so no test in the class runs.
			if (Run("start", Address, Password, _state) != 0)
				throw new InvalidOperationException("The SSH stand-in did not start; see " + _state);
		}

		public IPAddress IP
		{
			get { return IPAddress.Parse(Address); }
		}

		public void Dispose()
		{
			// The stop script's exit code is ignored and an IOException from the delete is
			// swallowed, so teardown does not fail the class.
			Run("stop", Address, _state);
			try { Directory.Delete(_state, true); } catch (IOException) { }
		}

		private int Run(string script, params string[] args)
		{
			// The script path is quoted and the arguments follow, separated by spaces;
			// UseShellExecute is off so ExitCode is bash's own.
			var info = new ProcessStartInfo("bash", "\"" + Path.Combine(_stubs, script) + "\" " + string.Join(" ", args)) { UseShellExecute = false };
			using (var process = Process.Start(info))
			{
				process.WaitForExit();
				return process.ExitCode;
			}
		}
	}

	public class SshTests : IClassFixture<SshStandIn>
	{
		private readonly SshStandIn _device;
		/// <summary>
		/// xUnit builds a new SshTests for each fact, so each test gets its own SSH instance while
		/// the fixture is shared.
		/// </summary>
		private readonly SSH _ssh = new SSH();

		public SshTests(SshStandIn device)
		{
			_device = device;
			// As the program's settings do with the custom root password.
			_ssh.AddLogins(new[] { new SshLogin("root", new[] { device.Password }) });
		}

		[Fact]
		public void Shell_RunsCommandsAndWritesFiles_AndCopiesGoBothWays()
		{
			var local = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(local);
			try
			{
				using (var shell = _ssh.CreateShell(_device.IP, "root"))
				{
					Assert.True(shell.Connected);
					Assert.Equal("root", SSH.SendCommand(shell, "whoami"));

					// The text mixes quotes, a percent sign, a tab, a backslash, a non-ASCII
					// letter and CRLF line ends; cat's output comes back with LF ends and no
					// trailing newline.
					SSH.WriteFile(shell, "/root/script.sh", "echo \"it's 100%\"\t\\ \u00fc\r\nexit 3\r\n");
					Assert.Equal("echo \"it's 100%\"\t\\ \u00fc\nexit 3", SSH.SendCommand(shell, "cat /root/script.sh"));
					// The script ends with exit 3, so the expected code is the script's exit
					// status, not the echo's.
					Assert.Equal(3, SSH.GetReturnCode(shell, "sh /root/script.sh"));
					Assert.True(SSH.FileExists(shell, "/root/script.sh"));
					// A glob pattern is not expanded: the name is tested as written, so a pattern
					// that matches script.sh still gives false.
					Assert.False(SSH.FileExists(shell, "/root/*.sh"));

					var file = Path.Combine(local, "data.bin");
					File.WriteAllBytes(file, new byte[] { 0, 1, 2, 255 });
					SSH.SendFile(shell, file, "/root/up.bin");
					// Four bytes including 0 and 255 check the upload is byte-exact; stat -c %s
					// prints the remote size.
					Assert.Equal("4", SSH.SendCommand(shell, "stat -c %s /root/up.bin"));

					// The scp channel is created on the shell's existing session instead of a new
					// login.
					var scp = _ssh.CreateScp(shell.Session);
					scp.From("/root/up.bin", local, false);
					scp.Close(false);
					Assert.Equal(new byte[] { 0, 1, 2, 255 }, File.ReadAllBytes(Path.Combine(local, "up.bin")));

					// A second shell on the same session must run commands while the first is
					// still open.
					using (var second = _ssh.CreateShell(shell.Session))
						Assert.Equal("2", SSH.SendCommand(second, "echo $((1+1))"));
				}
			}
			finally
			{
				// Runs even when an assertion fails, so the temporary folder is removed either
				// way.
				Directory.Delete(local, true);
			}
		}

		[Fact]
		public void ImageList_BuildsFromPlaceholders_ForTheDeviceList()
		{
			using (var list = Images.CreateImageList())
				Assert.Equal(29, list.Images.Count);
			Assert.Equal(5, Images.GetImageIndex("urn:schemas-dranetia-com:device:Camera:1", false));
			Assert.Equal(10, Images.GetImageIndex("urn:schemas-dranetia-com:device:Encoder:1", true));
			Assert.NotNull(Images.RenvetecIcon);
		}

		[Fact]
		public void WrongPasswordOrNoLogin_GivesUnconnected_FailedCopyThrows_KilledSessionReturns()
		{
			var wrong = new SSH();
			wrong.AddLogins(new[] { new SshLogin("root", new[] { "not-" + _device.Password }) });
			var shell = wrong.CreateShell(_device.IP, "root");
			// A wrong password gives an unconnected shell rather than an exception.
			Assert.False(shell.Connected);
			Assert.False(wrong.CreateScp(_device.IP, "root").Connected);
			// SendFile on the unconnected shell throws SshTransferException.
			Assert.Throws<SshTransferException>(() => SSH.SendFile(shell, typeof(SshTests).Assembly.Location, "/root/x"));
			// No login is registered for "nobody", so that shell does not connect either.
			Assert.False(_ssh.CreateShell(_device.IP, "nobody").Connected);

			using (var good = _ssh.CreateShell(_device.IP, "root"))
			{
				Assert.Throws<SshTransferException>(() => SSH.SendFile(good, "/no/such/file", "/root/x"));
				// The command blocks for 60 seconds; KillSessions must end it, so the task
				// completes within the 10 second wait and the shell reports disconnected.
				var blocked = SSH.SendCommandAsync(good, "sleep 60");
				_ssh.KillSessions();
				Assert.True(SpinWait.SpinUntil(() => blocked.IsCompleted, 10000));
				Assert.False(good.Connected);
			}
		}
	}
}
