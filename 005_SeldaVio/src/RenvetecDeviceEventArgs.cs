/*
 * Event data carrying one RenvetecDevice, stored by the constructor and exposed read-only.
 */
using System;
using SeldaVio.Renvetec;

namespace SeldaVio
{
	public class RenvetecDeviceEventArgs : System.EventArgs
	{
		private readonly RenvetecDevice _device;

		public RenvetecDeviceEventArgs(RenvetecDevice device)
		{
			_device= device;
		}
		
		public RenvetecDevice RenvetecDevice
		{
			get { return _device; }
		}
	}
}
