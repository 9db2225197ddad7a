/*
 * Keeps the list of installed update packages, each stored under Packages in a folder named
 * "<PackageName>_<ModelName>" holding update.ppm and Manifest.xml. The constructor creates that
 * root and loads each folder containing update.ppm, extracting the manifest from the archive when
 * it is missing. Each add first removes any listed package with the same PackageName, so the
 * latest one replaces it.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using SeldaVio.Archives;
using Renvetec.Core;

// ReSharper disable ConvertToLambdaExpression
// ReSharper disable PossibleMultipleEnumeration
namespace UtilitiesBase
{
	public class Packages
	{
		public static readonly string Path = System.IO.Path.Combine(SeldaVio.Configuration.PublicPath, "Packages");

		private readonly List<Package> _packages;

		public Packages()
		{
			_packages = new List<Package>();

			EnsurePath();
			LoadPackages();
		}

		private static void EnsurePath()
		{
			if (!Directory.Exists(Path))
				Directory.CreateDirectory(Path);
		}

		private void LoadPackages()
		{
			LoadPackages(Path);
		}

		/// <summary>
		/// An IOException in one folder is logged and that folder skipped; other exceptions
		/// propagate out of the constructor.
		/// </summary>
		private void LoadPackages(string path)
		{
			if (!Directory.Exists(path)) return;
			
			foreach(string folder in Directory.GetDirectories(path))
			{
				try
				{
					string manifestPath = System.IO.Path.Combine(folder, "Manifest.xml");
					string ppmPath = System.IO.Path.Combine(folder, "update.ppm");
					
					if (!File.Exists(ppmPath)) continue;
					if (File.Exists(manifestPath)) AddPackageInternal(manifestPath, ppmPath);
					else AddPackageInternal(ppmPath);
				}
				catch(IOException e)
				{
					ErrorLog.WriteEntry(e);
				}
			}
		}
		
		/// <summary>
		/// Moves the package folder to the name-derived location, then updates the catalog name and
		/// paths and rewrites the manifest there. Returns false on IO or access errors, including
		/// the IOException GetPackageDirectory throws for an invalid name; a failed move leaves the
		/// package unchanged.
		/// </summary>
		public bool RenamePackage(Package p, string name)
		{
			string origDirectory = System.IO.Path.GetDirectoryName(p.ManifestPath);
			try
			{
				string newDirectory = GetPackageDirectory(name, p.ModuleCatalog.ModelName);
				
				Directory.Move(origDirectory, newDirectory);
				
				p.ModuleCatalog.PackageName = name;
				p.PpmPath = newDirectory + System.IO.Path.DirectorySeparatorChar + "update.ppm";
				p.ManifestPath = newDirectory + System.IO.Path.DirectorySeparatorChar + "Manifest.xml";
				p.ModuleCatalog.WriteModuleCatalog(p.ManifestPath);
				
				return true;
			}
			catch(IOException)
			{
			}
			catch(UnauthorizedAccessException)
			{
			}
			
			return false;
		}
		
		public Package[] AddZippedPackages(string zipFile)
		{
			// The fixed temporary folder is cleared before and after use, so leftover files from
			// an earlier run are never added.
			string source = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "UtilitiesZipPackageFolder");
			
			if (Directory.Exists(source)) Directory.Delete(source, true);
			
			try
			{
				Directory.CreateDirectory(source);
				Zip.ExtractTo(zipFile, source);
			
				List<Package> packages = new List<Package>();
			
				// Only top-level .ppm files are added; if one AddPackage throws, packages added
				// before it stay listed.
				foreach(string ppmPath in Directory.GetFiles(source, "*.ppm")) packages.Add(AddPackage(ppmPath));
			
				return packages.ToArray();
			}
			finally
			{
				if (Directory.Exists(source)) Directory.Delete(source, true);
			}
		}
		
		public Package AddPackage(string ppmPath)
		{
			// The manifest is staged in the Packages root because the package folder name comes
			// from the manifest itself.
			string temp = System.IO.Path.Combine(Path, "Manifest.xml");
			
			Tar.ExtractTo(ppmPath, Tar.CompressionType.GZip, "Manifest.xml", temp);
			
			if (!File.Exists(temp)) throw new FileNotFoundException("No Manifest.xml file found in the package.");

			Package package = new Package(temp, string.Empty);
			package.ReadManifest();

			string directory = GetPackageDirectory(package.ModuleCatalog.PackageName, package.ModuleCatalog.ModelName);
			string manifestPath = System.IO.Path.Combine(directory, "Manifest.xml");
			string packagePath = System.IO.Path.Combine(directory, "update.ppm");
			
			Directory.CreateDirectory(directory);
			File.Copy(temp, manifestPath, true);
			File.Copy(ppmPath, packagePath, true);
			File.Delete(temp);

			package.ManifestPath = manifestPath;
			package.PpmPath = packagePath;
			
			_packages.Remove(GetPackage(package.ModuleCatalog.PackageName));
			_packages.Add(package);
			
			return package;
		}
		
		/// <summary>
		/// For name "Cam" and model "X1" this returns Packages\Cam_X1. A name like "..\Cam"
		/// resolves beside Packages and fails the prefix test; a result resolving to the root
		/// itself fails the length test. The trailing separator on root stops a sibling like
		/// "Packages2" from matching.
		/// </summary>
		private static string GetPackageDirectory(string packageName, string modelName)
		{
			char separator = System.IO.Path.DirectorySeparatorChar;
			string root = System.IO.Path.GetFullPath(Path).TrimEnd(separator) + separator;
			string directory = Path + separator + packageName + "_" + modelName;
			string fullDirectory = System.IO.Path.GetFullPath(directory).TrimEnd(separator);

			if (!fullDirectory.StartsWith(root, StringComparison.OrdinalIgnoreCase) || fullDirectory.Length <= root.Length)
				throw new IOException("The package folder name is not valid.");

			return directory;
		}
		
		private void AddPackageInternal(string ppmPath)
		{
			Package package = new Package(ppmPath);
			package.ManifestPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(ppmPath), "Manifest.xml");
			package.ExtractManifest();
			package.ReadManifest();
			
			CheckRenamedPackage(package);
			
			_packages.Remove(GetPackage(package.ModuleCatalog.PackageName));
			_packages.Add(package);
		}

		private void AddPackageInternal(string manifestPath, string ppmPath)
		{
			Package package = new Package(manifestPath, ppmPath);
			package.ReadManifest();
			
			CheckRenamedPackage(package);
			
			_packages.Remove(GetPackage(package.ModuleCatalog.PackageName));
			_packages.Add(package);
		}

		/// <summary>
		/// Lets the folder name override the manifest's package name. With ModelName "X1": folder
		/// "Cam_X1" gives "Cam" (model and the character before it cut), "X1" gives "X1", "X1_X1"
		/// keeps the manifest's name, and a folder not ending in "X1" changes nothing.
		/// </summary>
		private static void CheckRenamedPackage(Package p)
		{
			string folder = System.IO.Path.GetDirectoryName(p.ManifestPath);
			folder = System.IO.Path.GetFileName(folder);
			
			if (!folder.EndsWith(p.ModuleCatalog.ModelName)) return;
			if (folder.Length == p.ModuleCatalog.ModelName.Length)
			{
				p.ModuleCatalog.PackageName = p.ModuleCatalog.ModelName;
			}
			else
			{
				folder = folder.Substring(0, folder.Length - p.ModuleCatalog.ModelName.Length - 1);
				if (folder != p.ModuleCatalog.ModelName) p.ModuleCatalog.PackageName = folder;
			}
		}
		
		/// <summary>
		/// The package leaves the list first; delete errors are ignored, so files may stay on disk.
		/// </summary>
		public void RemovePackage(Package package)
		{
			ArgHelper.AssertNotNull(package, "package");
			
			_packages.Remove(package);
			
			try
			{
				File.Delete(package.ManifestPath);
				File.Delete(package.PpmPath);
				Directory.Delete(System.IO.Path.GetDirectoryName(package.PpmPath), true);	//Remove directory
			}
			catch(IOException)
			{
			}
			catch(UnauthorizedAccessException)
			{
			}
		}

		public Package GetPackage(string packageName)
		{
			return _packages.FirstOrDefault(package => package.ModuleCatalog.PackageName == packageName);
		}

		public Package[] GetPackages(string modelName)
		{
			return _packages.Where(package => package.MatchesModelName(modelName)).ToArray();
		}

		/// <summary>
		/// Returns a copy, so adding or removing entries in it leaves the internal list unchanged.
		/// </summary>
		public Package[] UpdatePackages
		{
			get
			{
				return _packages.ToArray();
			}
		}
	}
}
