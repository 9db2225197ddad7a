/*
 * Backs up device databases and configuration files. The user picks a local folder, a script is
 * built from an embedded resource, and a runner from the factory runs it on each selected device,
 * with that folder as the output path. The static PerformAction accepts any DeviceAction, so
 * another action can reuse this whole flow with its own window.
 */
using System;
using System.Windows.Forms;
using SeldaVio.Renvetec;

namespace UtilitiesBase.DeviceActions
{
	public class UnifiedBackup : DeviceMacro
	{
		readonly IScriptRunnerFactory _factory;

		public UnifiedBackup(IUpdateAgent updateAgent, IScriptRunnerFactory factory)
			: base(updateAgent)
		{
			_factory = factory;
		}

		public override string Name
		{
			get
			{
				return "Backup Configuration...";
			}
		}

		public override bool CanPerform(DevicePair device)
		{
			// Peregrine cameras are excluded before the base check is asked.
			if (device.Device.IsPeregrineCamera())
				return false;

			return base.CanPerform(device);
		}

		public override void PerformAction(DevicePair[] devices)
		{
			PerformAction(this, devices, _factory);
		}
		

		public static void PerformAction(DeviceAction action, DevicePair[] devices, IScriptRunnerFactory factory)
		{
			using (var browser = new FolderBrowserDialog())
			{
				browser.RootFolder = Environment.SpecialFolder.Desktop;
				browser.Description = "Please select the local folder to save to.";

				// Cancelling the folder dialog ends the action before any script is built or any
				// update is started.
				if (browser.ShowDialog(action.MainWindow) != DialogResult.OK)
					return;

				var sd = CreateScriptData();
				sd.OutputPath = browser.SelectedPath;
				sd.ParentWindow = action.MainWindow;

				IScriptRunner runner = factory.GetRunner(sd.Script);

				action.MainWindow.UpdateDialog.Message = "Backing up databases and configuration files...";
				action.MainWindow.StartUpdate(DevicePair.GetRenvetecDevices(devices), runner.Execute, sd);
			}
		}

		public static ScriptData CreateScriptData()
		{
			var script = new Script();
			script.Name = "Unified Backup";
			// Two remote archive paths are registered as script outputs, each flagged Delete.
			script.AddOutput(new ScriptOutput { Delete = true, RemotePath = "/tmp/UtilitiesBackup.tgz" });
			script.AddOutput(new ScriptOutput { Delete = true, RemotePath = "/root/UtilitiesBackup.tgz" });
			script.Contents = Resources.GetEmbeddedText("Scripts.UnifiedBackup.txt");

			return new ScriptData(script);
		}
	}
}
