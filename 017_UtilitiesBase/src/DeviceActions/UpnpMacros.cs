/*
 * Two device actions that switch a camera-side service on or off for the selected devices. Each
 * one shows an enable/disable dialog owned by the main window, presets it to enabled, and on OK
 * passes the selection's Renvetec devices to UpdateAgent's matching enable or disable method
 * through the main window's update runner. The audio action accepts pairs that contain an encoder
 * device, and the motion action accepts pairs that contain a camera device.
 */
using System.Net.Sockets;
using System.Windows.Forms;
using SeldaVio;
using SeldaVio.Renvetec;
using Renvetec.Core;

namespace UtilitiesBase.DeviceActions
{
    [UsedImplicitly]
    public class EnableCameraAudioAction : DeviceMacro
    {
        #region Constructors

        public EnableCameraAudioAction(IUpdateAgent updateAgent)
            : base(updateAgent)
        {

        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Each read asks the main window for an owned form of this type and creates and registers
        /// one only when none comes back, so later reads reuse the same dialog.
        /// </summary>
        public EnableDisableDialog EnableDisableDialog
        {
            get
            {
                var dialog = MainWindow.GetOwnedForm(typeof(EnableDisableDialog)) as EnableDisableDialog;
                if (dialog == null)
                {
                    dialog = new EnableDisableDialog();
                    MainWindow.AddOwnedForm(dialog);
                }

                return dialog;
            }
        }

        public override string Name
        {
            get { return "Enable/disable camera audio..."; }
        }

        /// <summary>
        /// Uses the pair's Device, falling back to the Renvetec device's Device; a pair with
        /// neither is rejected before the encoder search.
        /// </summary>
        public override bool CanPerform(DevicePair device)
        {
            var baseDevice = device.Device ?? device.RenvetecDevice.Device;
            if (baseDevice == null)
                return false;
            var encoder = Renvetec.UPnP.Common.GetDevice(baseDevice, "urn:schemas-dranetia-com:device:Encoder:1");
            return !(encoder == null);
        }

        protected override void RealPerformAction(DevicePair[] devices)
        {
            EnableDisableDialog.SettingLabel = "Camera Audio Service:";

            // Preset before each showing, so the dialog opens with enable chosen whatever the user
            // picked last time.
            EnableDisableDialog.EnableSetting = true;

            // Cancel or any result other than OK leaves every device unchanged.
            if (EnableDisableDialog.ShowDialog(MainWindow) != DialogResult.OK)
                return;

            // The user's choice in the dialog decides whether the enable or the disable method is
            // run on every selected device.
            if (EnableDisableDialog.EnableSetting)
            {
                MainWindow.UpdateDialog.Message = "Enabling camera audio on selected devices...";
                MainWindow.StartUpdate(DevicePair.GetRenvetecDevices(devices), UpdateAgent.EnableCameraAudio);
            }
            else
            {
                MainWindow.UpdateDialog.Message = "Disabling camera audio on selected devices...";
                MainWindow.StartUpdate(DevicePair.GetRenvetecDevices(devices), UpdateAgent.DisableCameraAudio);
            }
        }

        #endregion
    }

    [UsedImplicitly]
    public class EnableMotionAction : DeviceMacro
    {
        #region Constructors

        public EnableMotionAction(IUpdateAgent updateAgent)
            : base(updateAgent)
        {

        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Same lookup-or-create pattern as the audio action: an owned form of this type is reused
        /// when the main window returns one.
        /// </summary>
        public EnableDisableDialog EnableDisableDialog
        {
            get
            {
                var dialog = MainWindow.GetOwnedForm(typeof(EnableDisableDialog)) as EnableDisableDialog;
                if (dialog == null)
                {
                    dialog = new EnableDisableDialog();
                    MainWindow.AddOwnedForm(dialog);
                }

                return dialog;
            }
        }

        public override string Name
        {
            get { return "Enable/disable motion service..."; }
        }

        /// <summary>
        /// Needs a camera device under the pair's base device; a pair with no base device is
        /// rejected.
        /// </summary>
        public override bool CanPerform(DevicePair device)
        {
            var baseDevice = device.Device ?? device.RenvetecDevice.Device;
            if (baseDevice == null)
                return false;
            var camera = Renvetec.UPnP.Common.GetDevice(baseDevice, "urn:schemas-dranetia-com:device:Camera:1");
            return !(camera == null);
        }

        protected override void RealPerformAction(DevicePair[] devices)
        {
            EnableDisableDialog.SettingLabel = "Motion Detection Service:";

            // Reset to enabled on every run so the dialog doesn't keep the previous answer.
            EnableDisableDialog.EnableSetting = true;

            if (EnableDisableDialog.ShowDialog(MainWindow) != DialogResult.OK)
                return;

            // The dialog value read back after OK selects the enable or the disable method for all
            // selected devices.
            if(EnableDisableDialog.EnableSetting)
            {
                MainWindow.UpdateDialog.Message = "Enabling motion detection on selected devices...";
                MainWindow.StartUpdate(DevicePair.GetRenvetecDevices(devices), UpdateAgent.EnableMotionDetection);
            }
            else
            {
                MainWindow.UpdateDialog.Message = "Disabling motion detection on selected devices...";
                MainWindow.StartUpdate(DevicePair.GetRenvetecDevices(devices), UpdateAgent.DisableMotionDetection);
            }
        }

        #endregion
    }

}
