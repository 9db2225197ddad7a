using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using SeldaVio;
using SeldaVio.Renvetec;

namespace UtilitiesBase
{
	/// <summary>
	/// Tells when a device that was taken down (a reboot, an update) is seen online again: either
	/// the same list entry turns online, or the list reports an online device at its address (a
	/// device may come back under a new UDN).
	/// </summary>
	public class DeviceMonitor
	{
		private readonly IDeviceList _deviceList;

		public DeviceMonitor(IDeviceList deviceList)
		{
			_deviceList = deviceList;
		}

		/// <summary>
		/// True as soon as the device is online (at once if it already is), false when the timeout
		/// passes first.
		/// </summary>
		public Task<bool> WaitToComeOnline(RenvetecDevice device, TimeSpan timeout)
		{
			var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
			var cleanup = new CompositeDisposable();
			Action<bool> finish = result =>
			{
				if (done.TrySetResult(result))
					cleanup.Dispose();
			};
			var address = device.IPAddress;

			EventHandler onlineChanged = (sender, e) =>
			{
				if (device.IsOnline)
					finish(true);
			};
			device.OnlineStateChanged += onlineChanged;
			cleanup.Add(Disposable.Create(() => device.OnlineStateChanged -= onlineChanged));

			cleanup.Add(_deviceList.Changed
				.Where(e => e.RenvetecDevice != null && e.RenvetecDevice.IsOnline && Equals(e.RenvetecDevice.IPAddress, address))
				.Subscribe(e => finish(true)));

			// Checked before the timer starts, so a zero timeout can't win over a device already online.
			if (device.IsOnline)
				finish(true);
			else
				cleanup.Add(new Timer(state => finish(false), null, timeout, Timeout.InfiniteTimeSpan));

			return done.Task;
		}
	}
}
