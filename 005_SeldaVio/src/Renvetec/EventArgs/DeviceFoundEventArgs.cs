/*
 * Carries a found device to event handlers, checking it with ArgHelper.AssertNotNull before
 * storing it.
 */
using System;

using Renvetec.Core;
using Renvetec.UPnP;

namespace SeldaVio.Renvetec.EventArgs
{
	public class DeviceFoundEventArgs : System.EventArgs
	{
		private readonly IDevice	_device;

		public DeviceFoundEventArgs(IDevice device)
		{
			ArgHelper.AssertNotNull( device, "device" );
			_device = device;
		}
		public IDevice Device
		{
			get { return _device; }
		}
	}
}
