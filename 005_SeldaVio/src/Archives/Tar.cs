using System;
using System.IO;
using System.Text;
using ICSharpCode.SharpZipLib.GZip;
using ICSharpCode.SharpZipLib.Tar;

namespace SeldaVio.Archives
{
	/// <summary>
	/// Reads and writes tar archives (the .ppm update packages are gzipped tars). The tar format
	/// itself is handed on to SharpZipLib.
	/// </summary>
	public static class Tar
	{
		public enum CompressionType
		{
			GZip
		}

		/// <summary>
		/// Extracts every entry into folder, which is created when missing. An entry whose path
		/// would land outside folder ("../x", "/etc/x") is refused with an IOException; links and
		/// other special entries are skipped.
		/// </summary>
		public static void ExtractTo(string archive, CompressionType compression, string folder)
		{
			if (archive == null) throw new ArgumentNullException("archive");
			if (folder == null) throw new ArgumentNullException("folder");

			string root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
			Directory.CreateDirectory(root);

			using (TarInputStream tar = OpenRead(archive, compression))
			{
				TarEntry entry;
				while ((entry = tar.GetNextEntry()) != null)
				{
					string name = GetEntryName(entry);
					if (name.Length == 0) continue;

					string target = Path.GetFullPath(Path.Combine(root, name.Replace('/', Path.DirectorySeparatorChar)));
					if (!target.StartsWith(root, StringComparison.Ordinal))
						throw new IOException(string.Format("The archive entry '{0}' lies outside the target folder.", entry.Name));

					if (entry.IsDirectory)
					{
						Directory.CreateDirectory(target);
						continue;
					}
					if (!IsRegularFile(entry)) continue;

					Directory.CreateDirectory(Path.GetDirectoryName(target));
					WriteEntry(tar, target);
				}
			}
		}

		/// <summary>
		/// Extracts the one entry named file (a path inside the archive, "./" prefix ignored) to
		/// destinationPath, overwriting it. Nothing is written when the archive has no such entry:
		/// callers check File.Exists afterwards.
		/// </summary>
		public static void ExtractTo(string archive, CompressionType compression, string file, string destinationPath)
		{
			if (archive == null) throw new ArgumentNullException("archive");
			if (file == null) throw new ArgumentNullException("file");
			if (destinationPath == null) throw new ArgumentNullException("destinationPath");

			string wanted = NormalizeName(file);

			using (TarInputStream tar = OpenRead(archive, compression))
			{
				TarEntry entry;
				while ((entry = tar.GetNextEntry()) != null)
				{
					if (entry.IsDirectory || !IsRegularFile(entry)) continue;
					if (!string.Equals(GetEntryName(entry), wanted, StringComparison.Ordinal)) continue;

					string directory = Path.GetDirectoryName(Path.GetFullPath(destinationPath));
					if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);

					WriteEntry(tar, destinationPath);
					return;
				}
			}
		}

		/// <summary>
		/// Writes everything under folder (recursively) to a new archive at destinationPath,
		/// replacing it. With includeBaseFolder the entries are named "folderName/...", otherwise
		/// they sit at the top of the archive, as extracted. fileMode is the full Unix mode
		/// written for files (33279 = 0100777, a regular file readable, writable and executable
		/// by all); folders get the same permission bits with the directory type.
		/// </summary>
		public static void ArchiveFolder(string folder, CompressionType compression, bool includeBaseFolder, string destinationPath, int fileMode)
		{
			if (folder == null) throw new ArgumentNullException("folder");
			if (destinationPath == null) throw new ArgumentNullException("destinationPath");
			if (!Directory.Exists(folder)) throw new DirectoryNotFoundException(folder);

			int directoryMode = DirectoryType | (fileMode & PermissionBits);
			string prefix = includeBaseFolder ? Path.GetFileName(Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar)) + "/" : string.Empty;

			using (Stream file = File.Create(destinationPath))
			using (TarOutputStream tar = new TarOutputStream(Compress(file, compression), Encoding.UTF8))
			{
				tar.IsStreamOwner = true;

				if (prefix.Length > 0) PutDirectory(tar, prefix, Directory.GetLastWriteTimeUtc(folder), directoryMode);
				AddFolder(tar, folder, prefix, fileMode, directoryMode);
			}
		}

		private const int PermissionBits = 0xFFF;		// 07777
		private const int DirectoryType = 0x4000;		// 040000

		private static void AddFolder(TarOutputStream tar, string folder, string prefix, int fileMode, int directoryMode)
		{
			// Sorted, so the same folder always gives the same archive.
			string[] files = Directory.GetFiles(folder);
			Array.Sort(files, StringComparer.Ordinal);

			foreach (string path in files)
			{
				FileInfo info = new FileInfo(path);
				TarEntry entry = TarEntry.CreateTarEntry(prefix + info.Name);
				entry.Size = info.Length;
				entry.ModTime = info.LastWriteTimeUtc;
				entry.TarHeader.Mode = fileMode;

				tar.PutNextEntry(entry);
				using (Stream input = info.OpenRead()) input.CopyTo(tar);
				tar.CloseEntry();
			}

			string[] folders = Directory.GetDirectories(folder);
			Array.Sort(folders, StringComparer.Ordinal);

			foreach (string path in folders)
			{
				string name = prefix + Path.GetFileName(path) + "/";
				PutDirectory(tar, name, Directory.GetLastWriteTimeUtc(path), directoryMode);
				AddFolder(tar, path, name, fileMode, directoryMode);
			}
		}

		private static void PutDirectory(TarOutputStream tar, string name, DateTime modified, int mode)
		{
			TarEntry entry = TarEntry.CreateTarEntry(name);
			entry.TarHeader.TypeFlag = TarHeader.LF_DIR;
			entry.TarHeader.Mode = mode;
			entry.Size = 0;
			entry.ModTime = modified;

			tar.PutNextEntry(entry);
			tar.CloseEntry();
		}

		private static TarInputStream OpenRead(string archive, CompressionType compression)
		{
			Stream file = File.OpenRead(archive);
			try
			{
				TarInputStream tar = new TarInputStream(Decompress(file, compression), Encoding.UTF8);
				tar.IsStreamOwner = true;
				return tar;
			}
			catch
			{
				file.Dispose();
				throw;
			}
		}

		private static Stream Decompress(Stream stream, CompressionType compression)
		{
			switch (compression)
			{
				case CompressionType.GZip:
					return new GZipInputStream(stream);
				default:
					throw new ArgumentOutOfRangeException("compression");
			}
		}

		private static Stream Compress(Stream stream, CompressionType compression)
		{
			switch (compression)
			{
				case CompressionType.GZip:
					return new GZipOutputStream(stream);
				default:
					throw new ArgumentOutOfRangeException("compression");
			}
		}

		private static void WriteEntry(TarInputStream tar, string path)
		{
			using (Stream output = File.Create(path))
				tar.CopyEntryContents(output);
		}

		private static bool IsRegularFile(TarEntry entry)
		{
			byte type = entry.TarHeader.TypeFlag;
			return type == TarHeader.LF_NORMAL || type == TarHeader.LF_OLDNORM || type == TarHeader.LF_CONTIG;
		}

		private static string GetEntryName(TarEntry entry)
		{
			return NormalizeName(entry.Name);
		}

		/// <summary>
		/// "./a\b/" gives "a/b": separators as '/', no leading "./" or trailing '/'.
		/// </summary>
		private static string NormalizeName(string name)
		{
			name = name.Replace('\\', '/');
			while (name.StartsWith("./", StringComparison.Ordinal)) name = name.Substring(2);
			return name.TrimEnd('/');
		}
	}
}
