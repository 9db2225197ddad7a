/*
 * Opens an SSH terminal to each selected device whose IP address parses, after prompting once for
 * credentials. On Windows, PuTTY is started with the password. Elsewhere, RunProcess tries putty,
 * then gnome-terminal running ssh, then xterm running ssh, and moves to the next device as soon as
 * one of them reports success. Credentials are refused up front when they contain characters that
 * the command lines built here cannot carry.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Windows.Forms;
using Renvetec.Core;
using SeldaVio.Renvetec;

namespace UtilitiesBase.DeviceActions
{
	public class SshInto : DeviceAction
	{
		/// <summary>
		/// Characters that would end the password argument or split it in two on the command line.
		/// </summary>
		private static readonly char[] ArgumentBreakingCharacters = { ' ', '\t', '\r', '\n', '"' };
		/// <summary>
		/// The user name is also embedded in the quoted ssh command given to gnome-terminal and
		/// xterm, so quotes, escapes and shell operators are refused as well.
		/// </summary>
		private static readonly char[] ShellCharacters = { ' ', '\t', '\r', '\n', '"', '\'', '\\', ';', '&', '|', '`', '$', '<', '>', '(', ')' };

		public SshInto(IUpdateAgent updateAgent)
			: base(updateAgent)
		{
		}

		public override string Name
		{
			get { return "SSH Into"; }
		}

		protected override void RealPerformAction(DevicePair[] devices)
		{
			string user = string.Empty;
			string password = string.Empty;

			// A cancelled login prompt ends the action before any device is touched.
			if (!MainWindow.PromptForLogin(ref user, ref password))
				return;

			// Null credentials are treated as empty strings for this check.
			if ((user ?? string.Empty).IndexOfAny(ShellCharacters) >= 0 || (password ?? string.Empty).IndexOfAny(ArgumentBreakingCharacters) >= 0)
			{
				MainWindow.ShowError("The user name or password contains characters that cannot be passed to the SSH client.", "Unable to SSH");
				return;
			}

			try
			{
				foreach (var device in devices)
				{
					IPAddress address;

					// Devices whose IP text does not parse are skipped with no message.
					if (!IPAddress.TryParse(Convert.ToString(device.RenvetecDevice.IPAddress), out address))
						continue;

					if (Utilities.IsWindows)
						Utilities.StartProcess("putty.exe", $"-pw {password} {user}@{device.RenvetecDevice.IPAddress}");
					else
					{
						// Each fallback runs only after the previous command has exited with a
						// non-zero code, since RunProcess blocks until exit.
						if (RunProcess($"putty -pw {password} {user}@{device.RenvetecDevice.IPAddress}"))
							continue;

						if (RunProcess($"gnome-terminal -e \"ssh {user}@{device.RenvetecDevice.IPAddress}\""))
							continue;

						if (RunProcess($"xterm -e \"ssh {user}@{device.RenvetecDevice.IPAddress}\""))
							continue;

						MainWindow.ShowError("Failed to open SSH terminal.", "Unable to SSH");
					}
				}
			}
			catch (Win32Exception)
			{
				// Raised when an executable cannot be started; it ends the whole loop, so the
				// remaining devices are skipped.
				MainWindow.ShowError("Unable to open PuTTY. Please ensure it is located in a folder included in the PATH environment variable.",
					"Unable to start PuTTY");
			}
		}

		/// <summary>
		/// Runs a command line (through the shell where not on Windows) and blocks until it exits.
		/// Returns true when no process is given back.
		/// </summary>
		protected bool RunProcess(string procStartInfo)
		{
			Process p = null;

			try
			{
				p = Utilities.StartProcess(procStartInfo);

				if (p != null)
				{
					p.WaitForExit();

					return p.ExitCode == 0;
				}
			}
			finally
			{
				if (p != null)
					p.Dispose();
			}

			return true;
		}

		public override DeviceActionMenuItem GetMenuItem()
		{
			DeviceActionMenuItem item = base.GetMenuItem();

			// Ctrl+S opens SSH for the current selection.
			item.Shortcut = Shortcut.CtrlS;

			return item;
		}
	}
}
