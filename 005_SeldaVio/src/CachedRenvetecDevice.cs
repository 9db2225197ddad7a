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

        private readonly DeviceList _list;

        /// <summary>
        /// A device read back from the device cache; Load fetches its live description.
        /// </summary>
        public CachedRenvetecDevice(DeviceList list)
            : base(null)
        {
            _list = list;
        }

        /// <summary>
        /// The description is loaded in the background. A device whose description cannot be
        /// loaded is dropped from the list.
        /// </summary>
        public void Load()
        {
            Queue.StartNew(() =>
            {
                var dev = RenvetecCommon.LoadDescription(DescriptionURL);
                if (dev != null)
                {
                    Device = dev;
                }
                else _list.RemoveDevice(this);
            });
        }
    }
}
