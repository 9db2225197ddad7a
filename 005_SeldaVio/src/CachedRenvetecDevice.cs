using Renvetec.Threading;
using SeldaVio.Renvetec;
using Renvetec.UPnP;

namespace SeldaVio
{
    internal class CachedRenvetecDevice : RenvetecDevice
    {
        /// <summary>
        /// A single queue is shared by all cached devices. Its argument of 10 governs how the
        /// description loads are run.
        /// </summary>
        private static readonly TaskQueue Queue = new TaskQueue(10);

        public CachedRenvetecDevice(IDevice device)
            : base(device)
        {
            // The description is loaded after construction. A device whose description cannot be
            // loaded is dropped from DeviceList.
            Queue.StartNew(() =>
            {
                var dev = global::Renvetec.UPnP.Device.LoadDescription(DescriptionURL);
                if (dev != null)
                {
                    Device = dev;
                }
                else DeviceList.Instance.RemoveDevice(this);
            });
        }
    }
}
