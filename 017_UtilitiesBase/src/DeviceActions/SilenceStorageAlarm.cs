/*
 * Silences storage alarms by running a shell script on each selected recorder-type device.
 * CanPerform accepts only devices whose main device is an NVR, NSD or NSM type. RealPerformAction
 * queues the NSM script for devices that NsmActions identifies as NSM and the NVR script for all
 * others. It then runs each queued script through a runner from the factory.
 */
using System.Text;
using SeldaVio.Renvetec;
using SeldaVio.Renvetec.Nsm;

namespace UtilitiesBase.DeviceActions
{
	[Renvetec.Core.UsedImplicitly]
	public class SilenceStorageAlarm : DeviceMacro
	{
		private readonly IScriptRunnerFactory _scriptRunnerFactory;
	    
        public SilenceStorageAlarm(IUpdateAgent updateAgent, IScriptRunnerFactory scriptRunnerFactory)
			: base(updateAgent)
		{
			_scriptRunnerFactory = scriptRunnerFactory;
		}

		/// <summary>
		/// Builds a new script on every access, silencing RAID adapters 0 and 1 with megarc.
		/// </summary>
		public Script NVRScript
		{
			get
			{
				Script script = new Script();
				StringBuilder contents = new StringBuilder();
				contents.AppendLine(@"echo ""Silencing alarm on adapter 0...""");
				contents.AppendLine(@"megarc -silenceAlarm -a0");
				contents.AppendLine(@"echo ""Silencing alarm on adapter 1...""");
				contents.AppendLine(@"megarc -silenceAlarm -a1");
				script.Contents = contents.ToString();
				return script;
			}
		}

		/// <summary>
		/// The quoted argument to stuff spans a line break, so the text sent into the screen
		/// session is "beepoff" followed by a newline.
		/// </summary>
		public Script NSMScript
		{
			get
			{
				Script script = new Script();
				StringBuilder contents = new StringBuilder();
				contents.AppendLine(@"echo ""Silencing alarm on adapter...""");
				contents.AppendLine(@"screen -S palRuntime -p0 -X stuff ""beepoff");
				contents.AppendLine(@"""");
				script.Contents = contents.ToString();
				return script;
			}
		}

		public override string Name
		{
			get { return "Silence Storage Alarm"; }
		}

		/// <summary>
		/// Only recorder, NSD and NSM main devices qualify. A missing Renvetec or main device gives
		/// false.
		/// </summary>
		public override bool CanPerform(SeldaVio.Renvetec.DevicePair device)
		{
			RenvetecDevice renvetecDevice = device.RenvetecDevice;
			if (renvetecDevice == null)
				return false;
			Renvetec.UPnP.IDevice mainDevice = renvetecDevice.MainDevice;
			if (mainDevice == null)
				return false;
			if (mainDevice.DeviceType == "urn:schemas-dranetia-com:device:NetworkVideoRecorder:1")
				return true;
            if (mainDevice.DeviceType == "urn:schemas-dranetia-com:device:NSD:1")
                return true;
			if (mainDevice.DeviceType == "urn:schemas-dranetia-com:device:NSM:1")
				return true;
			return false;
		}

		protected override void RealPerformAction(SeldaVio.Renvetec.DevicePair[] devices)
        {
            // Each script is built once and the same object is shared by all queued updates.
            Script nvrScript = NVRScript;
		    Script nsmScript = NSMScript;
            MainWindow.UpdateDialog.Message = "Silencing Storage Alarms on selected devices...";
			foreach (var device in devices)
			{
				// NSD devices, and any others not identified as NSM, get the NVR script.
				if (NsmActions.IsNsm(device.RenvetecDevice))
					MainWindow.AddUpdate(new UpdateArgs(device.RenvetecDevice, nsmScript));
				else
					MainWindow.AddUpdate(new UpdateArgs(device.RenvetecDevice, nvrScript));
				
			}
			// The script travels as args.Data, and the factory picks a runner for each script.
			MainWindow.StartUpdate(args =>
			{
				var script = (Script)args.Data;
				_scriptRunnerFactory.GetRunner(script).Execute(args);
			});
		}
	}
}
