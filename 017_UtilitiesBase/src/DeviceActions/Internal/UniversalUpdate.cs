/*
 * Lets internal users push any update package to a device that has a SoftwareUpdate service,
 * including packages built for another model. RealPerformAction first runs PreparePackage for the
 * first selected device. When the package's model differs from the device's, PreparePackage writes
 * a temporary copy whose manifest catalog carries the device's model, and stores that copy in
 * args.Data. RealPerformAction then adopts it as SelectedPackage and runs the base update, but
 * only when the preparation dialog closed with OK and logged nothing.
 */
using System.IO;
using SeldaVio;
using SeldaVio.Renvetec;
using UPnP = Renvetec.UPnP;

namespace UtilitiesBase.DeviceActions.Internal
{
	public class UniversalUpdate : UpdateAction
	{
		public UniversalUpdate(IUpdateAgent updateAgent, IDeviceList deviceList, ISettings settings, Packages packages)
			: base(updateAgent, deviceList, settings, packages)
		{
		}

		public override System.Type ParentActionType
		{
			get { return typeof(InternalDeviceActions); }
		}

		public override bool InternalOnly
		{
			get { return true; }
		}

		public override string Name
		{
			get { return "Universal Update..."; }
		}

		public override bool CanPerform(DevicePair device)
		{
			return UPnP.Common.GetService(device.Device, "urn:schemas-dranetia-com:service:SoftwareUpdate:1") != null;
		}

		protected override Package[] GetAvailablePackages(DevicePair device)
		{
			// Offers every update package, whatever the device model.
			return _packages.UpdatePackages;
		}

		protected override void RealPerformAction(DevicePair[] devices)
		{
			// Only the first device is used for preparation, so its model is written into the
			// manifest used for all selected devices.
			var args = new UpdateArgs(devices[0].RenvetecDevice, SelectedPackage);

			UpdateAgent.AddUpdate(args);

			MainWindow.UpdateDialog.Message = "Preparing update package...";
			MainWindow.StartUpdate(PreparePackage);

			// Either the original package or the rewritten copy, depending on what PreparePackage
			// stored.
			SelectedPackage = (Package)args.Data;

			if (MainWindow.UpdateDialog.DialogResult == System.Windows.Forms.DialogResult.OK && !MainWindow.UpdateDialog.HasLogs)
				base.RealPerformAction(devices);
		}

		protected override void PreparePackage(UpdateArgs args)
		{
			string payloadPath = Path.Combine(Packages.Path, "UniversalUpdate.tmp.ppm");
			string manifestPath = Path.Combine(Packages.Path, "UniversalUpdate.tmp.xml");

			try
			{
				var package = (Package)args.Data;

				package.ReadManifest();

				// A package already built for this model is used unchanged and no temporary files
				// are written.
				if (package.ModuleCatalog.ModelName != args.RenvetecDevice.Model)
				{
					ModuleCatalog catalog = null;

					try
					{
						// Prefers the device's own module catalog; a SOAP failure leaves it null
						// so the package's catalog is used instead.
						catalog = args.RenvetecDevice.Device.GetModules();
					}
					catch (UPnP.SoapException) { }
					if (catalog == null || catalog.ModelName != args.RenvetecDevice.Model)
						catalog = (ModuleCatalog)package.ModuleCatalog.Clone();

					Package newPackage = package.CopyTo(payloadPath);

					newPackage.ManifestPath = manifestPath;

					catalog.ModelName = args.RenvetecDevice.Model;
					newPackage.UpdateManifest(catalog);
					args.Data = newPackage;
				}
			}
			catch
			{
				//Cleanup if anything goes wrong
				try
				{
					// Removes both temporary files before rethrowing; IOException from either
					// delete is swallowed so the original exception is the one that propagates.
					File.Delete(payloadPath);
				}
				catch (IOException) { }

				try
				{
					File.Delete(manifestPath);
				}
				catch (IOException) { }

				throw;
			}
		}
	}
}
