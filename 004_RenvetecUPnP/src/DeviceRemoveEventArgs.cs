namespace Renvetec.UPnP
{
    /// <summary>
    /// Raised when a device goes offline; a handler sets RemoveDevice to have the control point
    /// drop the device's whole root tree as well.
    /// </summary>
    public class DeviceRemoveEventArgs : DeviceEventArgs
    {
        public DeviceRemoveEventArgs(IDevice device) : base(device)
        {
        }

        public bool RemoveDevice { get; set; }
    }
}
