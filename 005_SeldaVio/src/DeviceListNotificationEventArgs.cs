/*
 * Event data for a device-list notification: carries the affected RenvetecDevice, through the base
 * class, and the action passed to the constructor.
 */
using System;
using Renvetec.UPnP;
using SeldaVio.Renvetec;

namespace SeldaVio
{
	public class DeviceListNotificationEventArgs : RenvetecDeviceEventArgs
	{
		public DeviceListNotificationAction Action { get; private set; }

		public DeviceListNotificationEventArgs(RenvetecDevice device, DeviceListNotificationAction action)
			: base(device)
		{
			Action = action;
		}
	}
}
