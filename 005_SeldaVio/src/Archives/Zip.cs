using System;
using System.IO;
using System.IO.Compression;

namespace SeldaVio.Archives
{
	/// <summary>
	/// Reads zip archives, handing on to the framework's ZipArchive.
	/// </summary>
	public static class Zip
	{
		/// <summary>
		/// Extracts every entry of zipFile into folder, which is created when missing; existing
		/// files are overwritten. An entry whose path would land outside folder is refused with an
		/// IOException.
		/// </summary>
		public static void ExtractTo(string zipFile, string folder)
		{
			if (zipFile == null) throw new ArgumentNullException("zipFile");
			if (folder == null) throw new ArgumentNullException("folder");

			string root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
			Directory.CreateDirectory(root);

			using (ZipArchive zip = new ZipArchive(File.OpenRead(zipFile), ZipArchiveMode.Read))
			{
				foreach (ZipArchiveEntry entry in zip.Entries)
				{
					string name = entry.FullName.Replace('\\', '/');
					string target = Path.GetFullPath(Path.Combine(root, name.Replace('/', Path.DirectorySeparatorChar)));
					if (!target.StartsWith(root, StringComparison.Ordinal))
						throw new IOException(string.Format("The archive entry '{0}' lies outside the target folder.", entry.FullName));

					// A name ending in '/' is a folder entry.
					if (name.EndsWith("/", StringComparison.Ordinal))
					{
						Directory.CreateDirectory(target);
						continue;
					}

					Directory.CreateDirectory(Path.GetDirectoryName(target));
					using (Stream input = entry.Open())
					using (Stream output = File.Create(target))
						input.CopyTo(output);
				}
			}
		}
	}
}
