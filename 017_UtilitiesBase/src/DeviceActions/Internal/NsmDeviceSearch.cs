using System.Linq;
using System.Net;
using SeldaVio;
using SeldaVio.Renvetec;
using SeldaVio.Renvetec.Nsm;
using Renvetec.UPnP;

namespace UtilitiesBase.DeviceActions.Internal
{
	public class NsmDeviceSearch : InternalDeviceAction
	{
		private readonly ISmartControlPoint _smartControlPoint;
		private readonly INsmActionProvider _nsmActionProvider;

		public NsmDeviceSearch(IUpdateAgent updateAgent, ISmartControlPoint smartControlPoint, INsmActionProvider nsmActionProvider) : base(updateAgent)
		{
			_smartControlPoint = smartControlPoint;
			_nsmActionProvider = nsmActionProvider;
		}

		public override string Name
		{
			get { return "NSM Device Search"; }
		}

		/// <summary>
		/// Requires the renvetec device.
		/// </summary>
		public override bool RequiresRenvetec
		{
			get { return true; }
		}

		public override bool CanPerform(DevicePair device)
		{
			var renvetec = device.Device ?? device.RenvetecDevice.Device;
			// Only NSM units are offered, since their device lists are queried on port 10000.
			return renvetec != null && device.RenvetecDevice.IsNsm();
		}

		/// <summary>
		/// There are two phases. The second StartUpdate needs the Results filled by the first, so
		/// the order matters.
		/// </summary>
		protected override void RealPerformAction(DevicePair[] devices)
		{
			// Collect all nsm devices from the NSM
			var args = PerformGetDeviceResults(devices);

			// And then actually do the device search
			PerformDeviceSearch(args);
		}

		private System.Collections.Generic.List<NsmDeviceResultsUpdateArgs> PerformGetDeviceResults(DevicePair[] devices)
		{
			var list = new System.Collections.Generic.List<NsmDeviceResultsUpdateArgs>();

			// Add all of the sm attributes found to the update agent
			foreach (var device in devices)
			{
				var args = new NsmDeviceResultsUpdateArgs(device.RenvetecDevice);
				list.Add(args);
				UpdateAgent.AddUpdate(args);
			}

			// And also add results to the update agent
			MainWindow.UpdateDialog.Message = "Getting list of devices from the NSM...";
			MainWindow.StartUpdate(GetNsmDevices);
			return list;
		}

		private void PerformDeviceSearch(System.Collections.Generic.List<NsmDeviceResultsUpdateArgs> list)
		{
			foreach (var args in list)
			{
				if (args.Results == null)
					continue;

				// Each result with an IP becomes its own update, with the result as Data, so the
				// searches run as separate updates.
				foreach (var result in args.Results.Where(r => !string.IsNullOrEmpty(r.IP)))
					UpdateAgent.AddUpdate(new UpdateArgs(args.RenvetecDevice, result));
			}

			// Find the devices at an IP space
			MainWindow.UpdateDialog.Message = "Searching for devices on the network...";
			MainWindow.StartUpdate(FindDevices);
		}

		private void GetNsmDevices(UpdateArgs args)
		{
			var e = args as NsmDeviceResultsUpdateArgs;
			if (e == null)
				return;

			// The NSM is queried on port 10000 of the unit's address.
			e.Results = _nsmActionProvider.GetDevices(new IPEndPoint(args.RenvetecDevice.IPAddress, 10000));
		}

		private void FindDevices(UpdateArgs args)
		{
			var result = args.Data as NsmDeviceResult;
			if (result == null)
				return;

			// Only concerned with results that have an IP
			if (string.IsNullOrEmpty(result.IP))
				return;

			IPAddress ip;
			// A value that is not an IP is resolved by DNS and the first address is used. An
			// unresolvable name throws out of this update.
			if (!IPAddress.TryParse(result.IP, out ip))
			{
				// Anything specified should have a DNS entry, this adds that type of support
				// Don't bother with a try/catch, it'll just fail if the hostname is wrong
				// And we want to migrate the accidental bug before moving forward with a fix
				var entry = System.Net.Dns.GetHostEntry(result.IP);
				ip = entry.AddressList.FirstOrDefault();
			}

			// Don't do anything if we didn't find an IP, log an error about it
			if (ip == null)
			{
				UpdateAgent.LogError(args.RenvetecDevice, string.Format("Failed to resolved IP Address when searching for device '{0}' at {1}.", result.Id, result.IP));
				return;
			}

			var devices = _smartControlPoint.FindDevices(ip);
			// Every device answering at that address is added, not just the one named by
			// result.Id.
			foreach (var device in devices)
				_smartControlPoint.AddDevice(device);
		}

		private class NsmDeviceResultsUpdateArgs : UpdateArgs
		{
			public NsmDeviceResultsUpdateArgs(RenvetecDevice renvetec)
				: base(renvetec)
			{
			}
			
			public NsmDeviceResults Results { get; set; }
		}
	}
}
