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
        /// The description is loaded in the background; the device joins the list once it has
        /// one, so every listed device has its Device.
        /// </summary>
        public void Load()
        {
            Queue.StartNew(() =>
            {
                var dev = RenvetecCommon.LoadDescription(DescriptionURL);
                if (dev != null)
                {
                    Device = dev;
                    _list.AddDevice(this);
                }
            });
        }
    }
}
