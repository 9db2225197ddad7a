/*
 * List entry for an NVR that shows its friendly name, its associated camera count and its IP
 * address, with an icon that reflects whether it is online. The count comes from the shared
 * associations object when one is supplied.
 */
using System.Windows.Forms;
using Renvetec.Controls;
using SeldaVio.Renvetec;
using Renvetec.UPnP;

namespace QuaviZa.Layer3
{
    class NVRItem : DeviceItem
    {
        private readonly IAssociations _associations;

        public NVRItem(ISmRegistrationInfo smRegistrationInfo, IAssociations associations, RenvetecDevice nvr, IDevice device)
            : base(smRegistrationInfo, null, nvr, device)
        {
            _associations = associations;
            // _associations is assigned before this call because UpdateSubItems ends in
            // UpdateCount, which reads it.
            UpdateSubItems();
        }

        protected override void CreateSubItems()
        {
            // These two empty entries are the ones UpdateSubItems fills at indexes 1 and 2.
            SubItems.Add(string.Empty);
            SubItems.Add(string.Empty);
        }

        protected override void UpdateSubItems()
        {
            // With no device, only the name and icon are set and the address column stays empty.
            if (Device == null)
            {
                SubItems[0].Text = SmRegistrationInfo.GetFriendlyName(RenvetecDevice);
                ImageIndex = 14;
            }
            else
            {
                SubItems[0].Text = SmRegistrationInfo.GetFriendlyName(Device, "");
                SubItems[2].Text = RenvetecDevice.IPAddress.ToString();
                // Icon 14 marks an online NVR and 15 an offline one.
                ImageIndex = RenvetecDevice.IsOnline ? 14 : 15;
            }
            UpdateCount();
        }

        private void UpdateCount()
        {
            // Without an associations object the count column keeps its previous text.
            if (_associations != null)
            {
                SubItems[1].Text = _associations.GetAssociatedCameraCount(DeviceUdn).ToString();
            }
        }

    }
}
