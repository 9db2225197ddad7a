/*
 * Pairs an IDevice, found by its UDN inside a RenvetecDevice, with that RenvetecDevice and keeps
 * the pairing current. The constructor records the UDN, then subscribes weakly to the
 * RenvetecDevice's Removed and Changed events. On each change the device is looked up again by
 * UDN, Changed is raised, and Removed follows if the lookup failed.
 */
using System;
using Renvetec.Core;
using Renvetec.UPnP;

namespace SeldaVio.Renvetec
{
	public class DevicePair
	{
		private readonly string _udn;
		private IDevice _device;

		public IDevice Device
		{
			get
			{
				// Resolves lazily: a null device is looked up again by UDN, but only while the
				// RenvetecDevice exposes a device.
				if (_device == null && RenvetecDevice.Device != null)
					_device = Common.GetDeviceByUDN(RenvetecDevice.Device, _udn);
				return _device;
			}
			private set
			{
				_device = value;
			}
		}

		public RenvetecDevice RenvetecDevice { get; private set; }

		/// <summary>
		/// The unique id the pair follows.
		/// </summary>
		public string DeviceUdn
		{
			get { return _udn; }
		}

		public DevicePair(RenvetecDevice renvetec, IDevice device)
		{
			RenvetecDevice = renvetec;
			Device = device ?? RenvetecDevice.Device;
			// Falls back to the RenvetecDevice's own UDN when no device is known, so later lookups
			// still have a key.
			_udn = Device.Try(d => d.UDN) ?? RenvetecDevice.UDN;

			RenvetecDevice.Removed += new WeakEventHandler(OnRenvetecDeviceRemoved, @delegate => RenvetecDevice.Removed -= @delegate);
			RenvetecDevice.Changed += new WeakEventHandler(OnChanged, @delegate => RenvetecDevice.Changed -= @delegate);
		}

		private void OnChanged(object sender, System.EventArgs e)
		{
			if (RenvetecDevice.Device == null)
				return;
			Device = Common.GetDeviceByUDN(RenvetecDevice.Device, _udn);
			// Changed is raised before the removal check, so listeners see Changed and then
			// Removed when the UDN is no longer found.
			OnChanged();
			if (Device != null)
				return;
			OnRemoved();
		}

		private void OnRenvetecDeviceRemoved(object sender, System.EventArgs eventArgs)
		{
			OnRemoved();
		}

		public event EventHandler Changed;

		private void OnChanged()
		{
			var changed = Changed;
			if (changed != null)
				changed(this, System.EventArgs.Empty);
		}

		public event EventHandler Removed;
		private void OnRemoved()
		{
			var removed = Removed;
			if (removed != null)
				removed(this, System.EventArgs.Empty);
		}

		public static RenvetecDevice[] GetRenvetecDevices(DevicePair[] pairs)
		{
			RenvetecDevice[] result = new RenvetecDevice[pairs.Length];
			for (int i = 0; i < pairs.Length; i++)
				result[i] = pairs[i].RenvetecDevice;
			return result;
		}

		public static IDevice[] GetDevices(DevicePair[] pairs)
		{
			IDevice[] result = new IDevice[pairs.Length];
			for (int i = 0; i < pairs.Length; i++)
				result[i] = pairs[i].Device;
			return result;
		}
	}
}
