/*
 * Represents one update package: a gzip-compressed tar archive (.ppm) plus an optional separately
 * stored Manifest.xml, with the ModuleCatalog read from that manifest. The catalog stays empty
 * until ReadManifest runs, which needs ManifestPath to name an existing file, for example after
 * ExtractManifest.
 */
using System;
using System.IO;
using System.Xml;

using Renvetec.Core;
using SeldaVio.Archives;
using SeldaVio.Renvetec;

namespace UtilitiesBase
{
	public class Package
	{
		public Package(string ppmPath)
		: this (string.Empty, ppmPath)
		{
		}

		public Package(string manifestPath, string ppmPath)
		{
			ManifestPath  = manifestPath;
			PpmPath = ppmPath;
			ModuleCatalog = new ModuleCatalog();
		}

		/// <summary>
		/// Overwrites any file at the target; the returned package has an empty manifest path and
		/// an unread catalog.
		/// </summary>
		public Package CopyTo(string ppmPath)
		{
			File.Copy(PpmPath, ppmPath, true);

			return new Package(ppmPath);
		}

		public void UpdateManifest(ModuleCatalog catalog)
		{
			// GetTempFileName creates an empty file that later receives the rebuilt archive; the
			// sibling ".folder" path holds the extracted contents.
			string tempPath = Path.GetTempFileName();
			string folder = tempPath + ".folder";
			
			if (folder.StartsWith(("."))) folder = "_" + folder;
			
			try
			{
				string manifestPath = Path.Combine(folder, "Manifest.xml");
				
				Tar.ExtractTo(PpmPath, Tar.CompressionType.GZip, folder);
				catalog.WriteModuleCatalog(manifestPath);
				Tar.ArchiveFolder(folder, Tar.CompressionType.GZip, false, tempPath, 33279);
				// The old files are deleted first because File.Move does not overwrite an existing
				// destination.
				if (!string.IsNullOrEmpty(ManifestPath))
					File.Delete(ManifestPath);
				File.Delete(PpmPath);
				
				if (!string.IsNullOrEmpty(ManifestPath))
					File.Move(manifestPath, ManifestPath);
				
				File.Move(tempPath, PpmPath);
			}
			finally
			{
				// After a successful move tempPath is gone, and File.Delete ignores a missing
				// file.
				File.Delete(tempPath);
				Directory.Delete(folder, true);
			}
		}

		public void ReadManifest()
		{
			XmlTextReader reader = null;

			try
			{
				reader = new XmlTextReader(File.OpenRead(ManifestPath));
				ModuleCatalog.ReadModuleCatalog(reader);
			}
			finally
			{
				if (reader != null) reader.Close();
			}
		}

		public void ExtractManifest()
		{
			ExtractFile("Manifest.xml", ManifestPath);
		}

		public void ExtractFile(string file, string destinationPath)
		{
			Tar.ExtractTo(PpmPath, Tar.CompressionType.GZip, file, destinationPath);
		}

		public bool MatchesModelName(string modelName)
		{
			// Matches either the primary model name or any entry in SupportedModels.
			if (ModuleCatalog.ModelName == modelName) return true;
			if (Array.IndexOf(ModuleCatalog.SupportedModels, modelName) >= 0) return true;

			return false;
		}

		public ModuleCatalog ModuleCatalog { get; private set; }
		public string ManifestPath { get; set; }
		public string PpmPath { get; set; }
	}
}
