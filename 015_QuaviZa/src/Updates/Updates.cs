/*
 * Lists the software update packages held in a shared Packages collection and shows the model,
 * version and modules of the one selected package. Packages can be added through a file dialog or
 * by dropping files, removed, renamed, and, in the internal version, offered as download URLs.
 * Both add paths load files through a PackageDialog that is created on first use, then swap out
 * any list row with the same package name. List rows are PackageItem objects, found by package
 * name. The list is rebuilt each time the page becomes active and emptied when it is left.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Windows.Forms;

namespace QuaviZa.Updates
{
    [Renvetec.Core.UsedImplicitly]
    public partial class Updates : UtilitiesBase.UtilitiesModule
    {
        /// <summary>
        /// Created on first use by the PackageDialog property and added to components, so the
        /// designer's Dispose override disposes it with the module.
        /// </summary>
        private PackageDialog _packageDialog;
        private OpenFileDialog _packageOpenDialog;
        private readonly UtilitiesBase.IUpdateAgent _updateAgent;
        public Updates(UtilitiesBase.IUpdateAgent updateAgent, SeldaVio.IDeviceList deviceList, UtilitiesBase.ISettings settings, UtilitiesBase.IAuthorization authorization, SeldaVio.IDeviceFilterProvider deviceFilterProvider, UtilitiesBase.Packages packages)
            : base(deviceList, settings, authorization, deviceFilterProvider)
        {
            // Runs first so that the list views and buttons exist before any later member touches
            // them.
            InitializeComponent();
            _updateAgent = updateAgent;
            Packages = packages;
        }
 

        public override string ModuleName
        {
            get { return "Software Packages"; }
        }

        public override int ModuleOrder
        {
            get { return 2; }
        }

        public override bool RequiresAdmin
        {
            get { return true; }
        }

        /// <summary>
        /// Builds the dialog only on first access, so pages that never load packages never create
        /// one.
        /// </summary>
        public PackageDialog PackageDialog
        {
            get
            {
                if (_packageDialog == null)
                {
                    _packageDialog = new PackageDialog();
                    AddComponent(_packageDialog);
                }
                return _packageDialog;
            }
        }

        public UtilitiesBase.Packages Packages { get; private set; }

        /// <summary>
        /// Returns an item only when exactly one row is selected. With zero or several rows
        /// selected it is null, so rename, the details panel and the URL menu treat a
        /// multi-selection the same as no selection.
        /// </summary>
        public UtilitiesBase.PackageItem SelectedPackage
        {
            get
            {
                if (lvPackages.SelectedItems.Count == 1)
                    return (UtilitiesBase.PackageItem)lvPackages.SelectedItems[0];
                return null;
            }
        }

        /// <summary>
        /// Built on first access. It accepts several existing .ppm or .zip files, and its FileNames
        /// are handed to PackageDialog.LoadPackages.
        /// </summary>
        public OpenFileDialog PackageOpenDialog
        {
            get
            {
                if (_packageOpenDialog == null)
                {
                    _packageOpenDialog = new OpenFileDialog();
                    AddComponent(_packageOpenDialog);
                    _packageOpenDialog.CheckFileExists = true;
                    _packageOpenDialog.Multiselect = true;
                    _packageOpenDialog.Filter = "Dranetia Update Package (*.ppm)|*.ppm|Zipped PPM Files (*.zip)|*.zip";
                }
                return _packageOpenDialog;
            }
        }

        protected override void OnInit()
        {
            // Both lists are sorted on their first column before any rows arrive.
            Renvetec.Controls.ListViewColumnSorter.PerformSort(lvPackages, 0);
            Renvetec.Controls.ListViewColumnSorter.PerformSort(lvModules, 0);
            // The login state in force at start decides the buttons before any login event.
            OnLoginInfoChanged(this, EventArgs.Empty);
        }

        /// <summary>
        /// Clearing on deactivation means each activation rebuilds the rows from
        /// Packages.UpdatePackages. Without the clear, AddPackage would keep stale rows under names
        /// that were already listed.
        /// </summary>
        protected override void OnActiveChanged()
        {
            base.OnActiveChanged();
            if (IsActive)
            {
                PopulatePackages();
            }
            else
            {
                Renvetec.Controls.ListViewHelper.Clear(lvPackages);
                Renvetec.Controls.ListViewHelper.Clear(lvModules);
            }
        }
        /// <summary>
        /// Called once from OnInit and again on login changes. The folder button and the URL button
        /// are visible only when the authorization reports the internal version.
        /// </summary>
        protected override void OnLoginInfoChanged(object sender, EventArgs e)
        {
            btnFolder.Visible = _authorization.InternalVersion;
            lbCopyUrl.Visible = _authorization.InternalVersion;
        }

        /// <summary>
        /// Only admins dragging files get the Copy effect. Anyone else leaves the effect unset, so
        /// the drop is refused.
        /// </summary>
        private void lvPackages_DragEnter(object sender, DragEventArgs e)
        {
            if (!_authorization.IsAdmin)
                return;
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
                e.Effect = DragDropEffects.Copy;
        }

        /// <summary>
        /// Delegate type used to pass the dropped file list through BeginInvoke.
        /// </summary>
        public delegate void StringArrayMethod(string[] values);
        /// <summary>
        /// The admin check is repeated here, and a null or empty file array is ignored. Each loaded
        /// package replaces any row with the same name: the old row is removed first, because
        /// AddPackage alone would keep it. Dropping a new file for package "A" therefore swaps the
        /// old "A" row for one built from the new Package.
        /// </summary>
        void OnDragDrop(string[] files)
        {
            if (!_authorization.IsAdmin)
                return;
            if (files == null || files.Length <= 0)
                return;

            PackageDialog.LoadPackages(this, Packages, files);

            UtilitiesBase.Package p;
            foreach (var package in PackageDialog.PackagesLoaded)
            {
                p = package;
                RemovePackage(p.ModuleCatalog.PackageName);
                AddPackage(p);
            }

        }

        /// <summary>
        /// BeginInvoke posts the loading to the message loop, so this handler returns before
        /// PackageDialog reads the files. The as-cast yields null for data that is not a file list,
        /// and OnDragDrop ignores null.
        /// </summary>
        private void lvPackages_DragDrop(object sender, DragEventArgs e)
        {
            //attempt to move to front
            MainWindow.Activate();

            //get the files
            var files = e.Data.GetData(DataFormats.FileDrop, false) as string[];

            //do it async
            BeginInvoke(new StringArrayMethod(OnDragDrop), new object[] { files });
        }

        /// <summary>
        /// Creates the container if the designer left it null, so dialogs added here are disposed
        /// with the module.
        /// </summary>
        public void AddComponent(System.ComponentModel.IComponent c)
        {
            if (components == null)
                components = new System.ComponentModel.Container();
            components.Add(c);
        }

        /// <summary>
        /// Adds one row per package. If two packages share a name, only the first gets a row.
        /// </summary>
        private void PopulatePackages()
        {
            UtilitiesBase.Package p;
            foreach (UtilitiesBase.Package package in Packages.UpdatePackages)
            {
                p = package;
                AddPackage(p);
            }
        }

        /// <summary>
        /// When the name is already listed, the existing row is returned and stays bound to its
        /// older Package. Callers that want a replacement call RemovePackage first.
        /// </summary>
        internal UtilitiesBase.PackageItem AddPackage(UtilitiesBase.Package p)
        {
            UtilitiesBase.PackageItem pi = GetPackage(p.ModuleCatalog.PackageName);
            if (pi == null)
            {
                pi = new UtilitiesBase.PackageItem(p);
                lvPackages.Items.Add(pi);
            }
            return pi;
        }

        /// <summary>
        /// Removes only the list row and leaves the Packages collection unchanged, unlike
        /// btnRemovePackage_Click.
        /// </summary>
        internal void RemovePackage(string packageName)
        {
            UtilitiesBase.PackageItem pi = GetPackage(packageName);
            if (pi != null)
                pi.Remove();
        }

        /// <summary>
        /// Linear scan comparing names with string ==, which is ordinal and case-sensitive. The
        /// first match wins and null means no row.
        /// </summary>
        private UtilitiesBase.PackageItem GetPackage(string packageName)
        {
            foreach (UtilitiesBase.PackageItem pi in lvPackages.Items)
            {
                if (pi.Package.ModuleCatalog.PackageName == packageName)
                {
                    return pi;
                }
            }

            return null;
        }

        /// <summary>
        /// Only a Win32Exception from starting the folder is caught and shown as an error. Other
        /// exceptions propagate.
        /// </summary>
        private void btnFolder_Click(object sender, EventArgs e)
        {
            try
            {
                Renvetec.Core.Utilities.StartProcess(UtilitiesBase.Packages.Path);
            }
            catch (System.ComponentModel.Win32Exception x)
            {
                MainWindow.ShowError(x.Message, "Error");
            }
        }

        private void cmCopyUrl_Popup(object sender, CancelEventArgs e)
        {
            cmCopyUrl.Items.Clear();
            System.Net.IPEndPoint[] ips = _updateAgent.UpdateDevice.LocalIPEndPoints;
            if (ips.Length == 0)
                MainWindow.ShowError("The web server may not be running.", "Error");

            string uri;
            var p = SelectedPackage;
            if (p == null)
                uri = _updateAgent.UpdateDevice.GetRelativeUrl(UtilitiesBase.Packages.Path);
            else
                uri = _updateAgent.UpdateDevice.GetRelativeUrl(p.Package.PpmPath);
            foreach (var ip in ips)
            {
                ToolStripMenuItem mi = new ToolStripMenuItem(
                    string.Format("http://{0}/{1}", ip, uri.TrimStart(new char[] { '/' })),
                    null,
                    OnPackageUrlClick
                    );
                cmCopyUrl.Items.Add(mi);
            }
        }

        /// <summary>
        /// The item text is the whole URL, so that text is what gets copied. Any clipboard failure
        /// is shown as an error.
        /// </summary>
        private void OnPackageUrlClick(object sender, EventArgs e)
        {
            ToolStripMenuItem mi = sender as ToolStripMenuItem;
            if (mi == null)
                return;
            try
            {
                Clipboard.SetText(mi.Text);
            }
            catch (Exception x)
            {
                MainWindow.ShowError(x.Message, "Error");
            }
        }
        /// <summary>
        /// The selection is cleared, then each newly added row is selected. If more than one
        /// package loaded, the selection is cleared again. With one package loaded, its row stays
        /// selected and its details show.
        /// </summary>
        private void btnAddPackage_Click(object sender, EventArgs e)
        {
            if (!(PackageOpenDialog.ShowDialog(this) == DialogResult.OK))
                return;

            PackageDialog.LoadPackages(this, Packages, PackageOpenDialog.FileNames);
            lvPackages.SelectedItems.Clear();
            UtilitiesBase.Package p;
            UtilitiesBase.PackageItem pi;
            foreach (var package in PackageDialog.PackagesLoaded)
            {
                p = package;
                RemovePackage(p.ModuleCatalog.PackageName);
                pi = AddPackage(p);
                pi.Selected = true;
            }
            if (lvPackages.SelectedItems.Count > 1)
                lvPackages.SelectedItems.Clear();
        }

        private void btnRemovePackage_Click(object sender, EventArgs e)
        {
            // The selection is copied into an array first, because removing rows changes
            // SelectedItems while it is being iterated. Each package leaves both the list and the
            // Packages collection.
            foreach (UtilitiesBase.PackageItem pi in Renvetec.Core.Utilities.ToArray(lvPackages.SelectedItems, typeof(UtilitiesBase.PackageItem)))
            {
                pi.Remove();
                Packages.RemovePackage(pi.Package);
            }
        }

        private void lvPackages_SelectedIndexChanged(object sender, EventArgs e)
        {
            var pi = SelectedPackage;
            // The module list is always emptied. It and the labels are refilled only when a single
            // row is selected.
            lvModules.Items.Clear();
            if (pi != null)
            {
                lblPackageModel.Text = pi.Package.ModuleCatalog.ModelName;
                lblPackageVersion.Text = pi.Package.ModuleCatalog.PackageVersion;
                foreach (var m in pi.Package.ModuleCatalog.Modules)
                {
                    lvModules.Items.Add(
                        new ListViewItem(
                            new string[]
                            {
                                m.Name,
                                m.Version
                            }));
                }
            }
            else
            {
                lblPackageModel.Text = string.Empty;
                lblPackageVersion.Text = string.Empty;
            }
        }

        private void lvPackages_ColumnClick(object sender, ColumnClickEventArgs e)
        {
            ListView lv = (ListView)sender;
            // Every column is sorted as text.
            Renvetec.Controls.ListViewColumnSorter.PerformSort(lv, e.Column, typeof(string), null);
        }

        private void lvModules_ColumnClick(object sender, ColumnClickEventArgs e)
        {
            ListView lv = (ListView)sender;
            Renvetec.Controls.ListViewColumnSorter.PerformSort(lv, e.Column, typeof(string), null);
        }

        private void cmPackages_Popup(object sender, CancelEventArgs e)
        {
            // Only Remove depends on the selection. Rename and Select All stay enabled, and rename
            // returns early when SelectedPackage is null.
            miRemovePackage.Enabled = lvPackages.SelectedItems.Count > 0;
        }

        private void miRemovePackage_Click(object sender, EventArgs e)
        {
            btnRemovePackage_Click(btnRemovePackage, EventArgs.Empty);
        }

        private void miSelectAllPackages_Click(object sender, EventArgs e)
        {
            foreach (ListViewItem lvi in lvPackages.Items)
                lvi.Selected = true;
        }

        private void lvPackages_DoubleClick(object sender, EventArgs e)
        {
            // A double-click opens the same rename flow as the menu item.
            miRenamePackage_Click(sender, e);
        }

        private void miRenamePackage_Click(object sender, EventArgs e)
        {

            if (SelectedPackage == null)
                return;
            using (UtilitiesBase.InputDialog id = new UtilitiesBase.InputDialog())
            {
                id.Text = "Rename Package";
                id.Prompt = "Please enter a new package name:";
                id.Value = SelectedPackage.Package.ModuleCatalog.PackageName;
                // The dialog reopens until the user cancels, submits an unchanged name, or a
                // rename succeeds. An invalid name or a failed rename shows an error and loops, so
                // the user can edit again. Submitting the current name returns without calling
                // RenamePackage.
                while (id.ShowDialog(this) == DialogResult.OK)
                {
                    if (id.Value == SelectedPackage.Package.ModuleCatalog.PackageName)
                        return;

                    if (Renvetec.Core.Utilities.IsValidFileName(id.Value))
                    {
                        if (Packages.RenamePackage(
                            SelectedPackage.Package,
                            id.Value))
                        {
                            // Refreshes the row's text after Packages has accepted the new name.
                            SelectedPackage.UpdateItem();
                            break;
                        }
                        else
                        {
                            MessageBox.Show(this, "Unable to rename package.", "Unable to rename package.", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                    }
                    else
                    {
                        // The message lists every character from Path.GetInvalidFileNameChars,
                        // joined with commas.
                        string format = string.Format(
                            "Name contains invalid characters. Please do not use any of the following characters ({0})",
                            Renvetec.Core.Utilities.Join(", ", Path.GetInvalidFileNameChars()));
                        MessageBox.Show(this, format, "Invalid name.", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }
        }
    }
}
