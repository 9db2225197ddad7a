using System.Windows.Forms;

namespace UtilitiesBase
{
	/// <summary>
	/// List row for one update package: package name, model and version.
	/// </summary>
	public class PackageItem : ListViewItem
	{
		public PackageItem(Package package)
		{
			Package = package;
			SubItems.Add(string.Empty);
			SubItems.Add(string.Empty);
			UpdateItem();
		}

		public Package Package { get; private set; }

		/// <summary>
		/// Rewrites the columns from the package's catalog, e.g. after a rename.
		/// </summary>
		public void UpdateItem()
		{
			Text = Package.ModuleCatalog.PackageName;
			SubItems[1].Text = Package.ModuleCatalog.ModelName;
			SubItems[2].Text = Package.ModuleCatalog.PackageVersion;
		}
	}
}
