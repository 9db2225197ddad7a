using System;

namespace Renvetec.UPnP
{
    /// <summary>
    /// Names the device a control point event is about.
    /// </summary>
    public class DeviceEventArgs : EventArgs
    {
        public DeviceEventArgs(IDevice device)
        {
            Device = device;
        }

        public IDevice Device { get; private set; }
    }
}
