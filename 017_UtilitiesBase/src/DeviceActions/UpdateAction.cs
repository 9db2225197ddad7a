/*
 * Installs an update package on selected devices. Both public PerformAction overloads settle on a
 * package, store it in SelectedPackage and then call base.PerformAction; the ConfirmAction and
 * RealPerformAction overrides read that field, so it must be set first. RealPerformAction widens
 * the selection to devices in the device list that share serial number, device type and model. If
 * the package was built for another model, PreparePackage rewrites its manifest first. Update then
 * pushes the package and manifest to each device and waits for the device to fetch them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Renvetec;
using Renvetec.UPnP;
using Renvetec.Core;
using SeldaVio;
using SeldaVio.Renvetec;

namespace UtilitiesBase.DeviceActions
{
    public class UpdateAction : DeviceMacro
    {
        /// <summary>
        /// Package for the current run. The package overload clears it after base.PerformAction
        /// returns; the other overload leaves it set.
        /// </summary>
        protected Package SelectedPackage;
        private readonly IDeviceList _deviceList;
        protected readonly ISettings Settings;
        protected readonly Packages _packages;

        public UpdateAction(IUpdateAgent updateAgent, IDeviceList deviceList, ISettings settings, Packages packages)
            : base(updateAgent)
        {
            _deviceList = deviceList;
            Settings = settings;
            _packages = packages;
        }

        /// <summary>
        /// Reuses the main window's owned PackageSelection form, creating and registering it on
        /// first access, so later calls show the same dialog instance.
        /// </summary>
        public PackageSelection PackageSelectionDialog
        {
            get
            {
                var form = MainWindow.GetOwnedForm(typeof(PackageSelection)) as PackageSelection;
                if (form == null)
                {
                    form = new PackageSelection();
                    MainWindow.AddOwnedForm(form);
                }

                return form;
            }
        }

        public override string Name
        {
            get { return "Update..."; }
        }

        public override bool RequiresConfirmation
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// A null package fails the assertion. An empty or null device array shows a message. Only
        /// devices whose model equals the package's catalog model are kept: with devices of models
        /// A and B and a package for A, only the A device proceeds.
        /// </summary>
        public virtual void PerformAction(DevicePair[] devices, Package package)
        {
            ArgHelper.AssertNotNull(package, "package");
            if (devices == null ||
                devices.Length <= 0)
            {
                ShowNoDevicesMessage();
                return;
            }

            var filteredDevices = devices.Where(pair => pair.RenvetecDevice.Model == package.ModuleCatalog.ModelName).ToList();
            if (filteredDevices.Count == 0)
            {
                MainWindow.ShowInfo("This package specified is not meant for the device(s) selected.", "Wrong package");
                return;
            }

            SelectedPackage = package;

            base.PerformAction(filteredDevices.ToArray());

            // Cleared so a later run cannot reuse this caller-supplied package.
            SelectedPackage = null;
        }

        protected virtual Package[] GetAvailablePackages(DevicePair device)
        {
            return _packages.GetPackages(device.RenvetecDevice.Model);
        }

        /// <summary>
        /// Runs through MainWindow.StartUpdate. When the catalog model differs from the device
        /// model, it copies the package to fixed temporary files and writes a manifest with the
        /// model name set to the device's model. It then replaces args.Data so RealPerformAction
        /// can read the new package back.
        /// </summary>
        protected virtual void PreparePackage(UpdateArgs args)
        {
            var tempPpm = Path.Combine(Packages.Path, "UniversalUpdate.tmp.ppm");
            var tempXml = Path.Combine(Packages.Path, "UniversalUpdate.tmp.xml");

            try
            {
                var package = (Package)args.Data;
                package.ReadManifest();

                if (package.ModuleCatalog.ModelName != args.RenvetecDevice.Model)
                {
                    ModuleCatalog modules = null;
                    // A SOAP failure is treated like a missing catalog, so the code falls back to
                    // cloning the package's catalog.
                    try
                    {
                        modules = RenvetecCommon.GetModules(args.RenvetecDevice.Device);
                    }
                    catch (SoapException)
                    {
                    }

                    // The device's own catalog is used only when it reports the same model;
                    // otherwise a clone keeps the original package catalog unchanged.
                    if (modules == null || modules.ModelName != args.RenvetecDevice.Model)
                        modules = (ModuleCatalog)package.ModuleCatalog.Clone();

                    var updatePackage = package.CopyTo(tempPpm);
                    updatePackage.ManifestPath = tempXml;
                    modules.ModelName = args.RenvetecDevice.Model;
                    updatePackage.UpdateManifest(modules);

                    args.Data = updatePackage;
                }
            }
            catch
            {
                // On any failure, both temporary files are deleted where possible, IO errors are
                // ignored, and the original exception is rethrown.
                try
                {
                    File.Delete(tempPpm);
                }
                catch (IOException)
                {
                }

                try
                {
                    File.Delete(tempXml);
                }
                catch (IOException)
                {
                }

                throw;
            }
        }

        protected override void RealPerformAction(DevicePair[] devices)
        {
            var matches = FindRelatedDevices(devices);
            devices = CheckToUpdateRelatedDevices(devices, matches);

            // Only devices[0] is compared, and the package is prepared once through a single
            // queued UpdateArgs for that device.
            if (SelectedPackage.ModuleCatalog.ModelName != devices[0].RenvetecDevice.Model)
            {
                var updateArgs = new UpdateArgs(devices[0].RenvetecDevice, SelectedPackage);
                UpdateAgent.AddUpdate(updateArgs);

                // Allow the update package to be properly updated for a different model before sending it.
                MainWindow.UpdateDialog.Message = "Preparing update package...";
                MainWindow.StartUpdate(PreparePackage);

                // Picks up the Package that PreparePackage may have stored in Data.
                SelectedPackage = updateArgs.Data as Package;

                // If preparation logged anything, nothing is sent to the devices.
                if (MainWindow.UpdateDialog.HasLogs)
                    return;
            }

            MainWindow.UpdateDialog.ShowCompletionMessage = true;
            MainWindow.UpdateDialog.CompletionMessage = "Update has been received by the device(s). The device may take up to 15 minutes to complete the update process. "
                + "Please verify that the selected devices were updated successfully when they come back online.";
            MainWindow.UpdateDialog.Message = "Updating selected devices...";
            // Each device receives the same two-element array; Update reads it as paths[0] for the
            // package and paths[1] for the manifest.
            MainWindow.StartUpdate(DevicePair.GetRenvetecDevices(devices), Update, new[] { SelectedPackage.PpmPath, SelectedPackage.ManifestPath });
        }

        protected override bool ConfirmAction()
        {
            return MessageBox.Show(String.Format("Are you sure you want to install the update package {0}?", SelectedPackage.ModuleCatalog.PackageName),
                "Are you sure?", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
        }

        /// <summary>
        /// Packages are looked up from the first device's model only. With none, an info message is
        /// shown. With exactly one, it is used directly. With several, the user picks in the
        /// dialog, and cancelling stops the run.
        /// </summary>
        public override void PerformAction(DevicePair[] devices)
        {
            if (devices == null ||
                devices.Length <= 0)
            {
                ShowNoDevicesMessage();
                return;
            }

            var packages = GetAvailablePackages(devices[0]);

            if (packages.Length <= 0)
            {
                MainWindow.ShowInfo("No update package found for selected devices.", "No Updates");
                return;
            }

            if (packages.Length > 1)
            {
                PackageSelectionDialog.SetPackageList(packages);

                if (PackageSelectionDialog.ShowDialog() != DialogResult.OK)
                    return;

                // The dialog returns a name, so the package is resolved again through _packages.
                SelectedPackage = _packages.GetPackage(PackageSelectionDialog.PackageName);
            }
            else
            {
                SelectedPackage = packages[0];
            }

            base.PerformAction(devices);
        }

        /// <summary>
        /// Prompts only when the related set has a different count than the selection. For example,
        /// 2 selected and 3 matched triggers the prompt. Answering yes rebuilds pairs from every
        /// matched device and its Device; any other case returns the original array.
        /// </summary>
        private DevicePair[] CheckToUpdateRelatedDevices(DevicePair[] devices, IReadOnlyCollection<RenvetecDevice> matches)
        {
            return matches.Count != devices.Length && MainWindow.Confirm(
                "We have detected multiple devices matching your selection. Would you like to update all of them?", "Update All?") ? matches.Select(device => new DevicePair(device, device.Device)).ToArray() : devices;
        }

        /// <summary>
        /// Selected devices come first, followed by matching list devices. The Contains checks drop
        /// duplicates, including a list device that FindDevices yields more than once.
        /// </summary>
        private List<RenvetecDevice> FindRelatedDevices(DevicePair[] devices)
        {
            var results = new List<RenvetecDevice>();

            foreach (var pair in devices)
            {
                if (!results.Contains(pair.RenvetecDevice))
                    results.Add(pair.RenvetecDevice);
            }

            foreach (var device in FindDevices(devices))
            {
                if (!results.Contains(device))
                    results.Add(device);
            }

            return results;
        }

        /// <summary>
        /// SelectMany yields a list device once for each selected pair it matches, so one device
        /// can appear several times.
        /// </summary>
        private IEnumerable<RenvetecDevice> FindDevices(IEnumerable<DevicePair> devices)
        {
            return _deviceList.GetRenvetecDevices().SelectMany(device => devices.Where(x => IsMatch(x, device)),
                                                 (device, pair) => device);
        }

        /// <summary>
        /// A match needs both Device objects non-null, both serial numbers non-empty and equal, the
        /// same main device type and the same model.
        /// </summary>
        private static bool IsMatch(DevicePair pair1, RenvetecDevice device)
        {
            var localDevice = pair1.RenvetecDevice;
            if (device.Device == null || localDevice.Device == null)
                return false;

            if (String.IsNullOrEmpty(device.Device.SerialNumber) || String.IsNullOrEmpty(localDevice.Device.SerialNumber))
                return false;

            if (device.Device.SerialNumber != localDevice.Device.SerialNumber)
                return false;

            if (device.MainDevice.DeviceType != localDevice.MainDevice.DeviceType)
                return false;

            if (device.Model != localDevice.Model)
                return false;

            return true;
        }

        private void Update(UpdateArgs args)
        {
            var paths = (string[])args.Data;
            // Local file paths are turned into URLs relative to the update device, which the
            // target device fetches from.
            var committedPath = UpdateAgent.UpdateDevice.GetRelativeUrl(paths[0]);
            var manifestPath = UpdateAgent.UpdateDevice.GetRelativeUrl(paths[1]);

            // If either the device description or the software update service cannot be ensured,
            // the device is skipped without further logging here.
            if (!UpdateAgent.EnsureDeviceDescription(args.RenvetecDevice) ||
                !UpdateAgent.EnsureSoftwareUpdate(args.RenvetecDevice))
                return;

            // The helper is built with the manifest URL before the update command is sent, so a
            // request arriving soon after the command is still observed.
            using (var sus = new SoftwareUpdateHelper(UpdateAgent.UpdateDevice, manifestPath))
            {
                if (!RenvetecCommon.Update(args.RenvetecDevice.Device, manifestPath, committedPath, UpdateAgent.UpdateDevice.LocalIPEndPoints))
                {
                    UpdateAgent.LogError(args.RenvetecDevice, "Software update failed to update the specified device.");
                    return;
                }

                // Returns false when no successful request arrives within ten minutes.
                // RequestSuccessful separately reports whether the transfer itself succeeded.
                if (!sus.WaitForSuccessfulRequest(TimeSpan.FromMinutes(10)))
                {
                    UpdateAgent.LogError(args.RenvetecDevice, "Device did not finish downloading the update within the expected time. " +
                                                "Please wait for the device to come back online. This may take up to 20 minutes.");
                    return;
                }

                if (!sus.RequestSuccessful)
                {
                    UpdateAgent.LogError(args.RenvetecDevice, "Device failed to download the update or there was an error transferring the update.");
                    return;
                }

                // Reached only after a successful download request, and the device is marked
                // offline, in line with the completion message that devices must come back online.
                args.RenvetecDevice.IsOnline = false;
            }
        }
    }
}
