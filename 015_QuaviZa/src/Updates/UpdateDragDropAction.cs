/*
 * Adds an "Update" drag-and-drop action for administrators that appears only when exactly one .ppm
 * file is dropped onto at least one device. Performing it loads that file through a PackageDialog,
 * replaces any same-named package in the Updates module, and when exactly one package results,
 * runs the UpdateAction on the dropped devices.
 */
using System;
using System.Linq;
using UtilitiesBase;
using UtilitiesBase.DragDropActions;
using UtilitiesBase.DeviceActions;
using QuaviZa;

namespace QuaviZa.Updates
{
    public class UpdateDragDropAction : DragDropAction
    {
        private readonly Packages _packages;
        private PackageDialog _packageDialog;
        private Updates _updates;

        public UpdateDragDropAction(ISettings settings, IAuthorization authorization, Packages packages) : base(settings, authorization)
        {
            _packages = packages;
        }

        public override string Name
        {
            get
            {
                return "Update";
            }
        }

        public override bool InternalOnly
        {
            get { return false; }
        }

        public override bool RequiresAdmin
        {
            get { return true; }
        }

        /// <summary>
        /// Created once and then reused for every drop, and registered with the Updates module when
        /// it is first created.
        /// </summary>
        public PackageDialog PackageDialog
        {
            get
            {
                if (_packageDialog == null)
                {
                    _packageDialog = new PackageDialog();
                    Updates.AddComponent(_packageDialog);
                }

                return _packageDialog;
            }
        }

        public Updates Updates
        {
            get 
            {
                // The first Updates module found is cached; if none is found, null is returned and
                // the lookup runs again on the next call.
                return _updates ?? (_updates = MainWindow.Modules
                    .OfType<Updates>()
                    .FirstOrDefault());
            }
        }

        public override bool ShowAction(DragDropData data)
        {
            return base.ShowAction(data)
                   && GetPpmFile(data) != null;
        }

        private static string GetPpmFile(DragDropData data)
        {
            var files = GetFilesFrom(data);
            // Multiple files, no files, or no target devices all turn the action off.
            if (files == null || files.Length != 1 || data.Devices.Length == 0)
                return null;
            var name = files[0].ToLower();
            // The case-insensitive test matches "Pkg.PPM", but the path is returned with its
            // original casing.
            if(name.EndsWith(".ppm")) return files[0];
            return null;
        }

        public override void PerformAction(DragDropData data)
        {
            // Checked here as well as through RequiresAdmin, so non-admins never load a package.
            if (!Authorization.IsAdmin) return;
            var file = GetPpmFile(data);
            if (file == null) return;
            PackageDialog.LoadPackages(MainWindow, _packages, new [] { file });
            foreach (var package in PackageDialog.PackagesLoaded)
            {
                // Removing by package name first means a dropped package replaces an existing one
                // with the same name instead of sitting beside it.
                Updates.RemovePackage(package.ModuleCatalog.PackageName);
                Updates.AddPackage(package);
            }
        	var packagesLoaded = PackageDialog.PackagesLoaded;
        	// The update is run automatically only when the file produced exactly one package.
        	if (packagesLoaded.Length != 1) return;
        	var action = MainWindow.GetAction<UpdateAction>();
				if (action != null) action.PerformAction(data.Devices, packagesLoaded[0]);
        }
    }
}
