/*
 * Holds the application's fixed name and the file paths built from it. Init applies these to
 * logging, error logging and thread-pool limits. The paths are static readonly fields worked out
 * once, from Configuration's public and private folders and from the assembly's location.
 */
using System.IO;
using System.Threading;
using Renvetec.Core;
using SeldaVio;

namespace UtilitiesBase
{
	public sealed class AppConfig
	{
		public static readonly string Name = "QuaviZa";
		public static readonly string PublicPath = Configuration.PublicPath;
		public static readonly string PrivatePath = Configuration.PrivatePath;
		/// <summary>
		/// For example, the license file is PrivatePath, a separator, then QuaviZa.lic, while
		/// SMLicenseFile is just the bare file name with no folder.
		/// </summary>
		public static readonly string LicenseFile = PrivatePath + Path.DirectorySeparatorChar + Name + ".lic";
		public static readonly string SMLicenseFile = Name + ".lic";
		public static readonly string LogPath = PublicPath + Path.DirectorySeparatorChar + "Log.txt";
		public static readonly string SMLogPath = PublicPath + Path.DirectorySeparatorChar + "SmLog.txt";
		public static readonly string SMLogUrl = "/" + Name + "_SMLog.txt";
		public static readonly string SMLogRemotePath = "/Dranetia/SM5000/Public/" + Name + "_SMLog.txt";
		public static readonly string ModulePath = Path.GetDirectoryName(typeof(AppConfig).Assembly.Location) + Path.DirectorySeparatorChar + "Modules";

		public static void Init()
		{
			Logging.LogPath = LogPath;
			Logging.SmLogPath = SMLogPath;
			Logging.SmLogUrl = SMLogUrl;
			Logging.SmLogRemotePath = SMLogRemotePath;

			ErrorLog.Enabled = true;
			ErrorLog.EventSourceName = Name;
			// If logging could not be enabled under the application's own event source, it falls
			// back to the Application source.
			if (!ErrorLog.Enabled)
			{
				ErrorLog.Enabled = true;
				ErrorLog.EventSourceName = "Application";
			}

			try
			{
				// These set 200 worker and 2000 I/O completion threads as the maximum, and 10 of
				// each as the minimum.
				ThreadPool.SetMaxThreads(200, 2000);
				ThreadPool.SetMinThreads(10, 10);
			}
			catch (System.Runtime.InteropServices.COMException ex)
			{
				ErrorLog.WriteEntry("Unable to increase maximum threads.", ex);
			}
		}

		public static string AssemblyGuid
		{
			get
			{
				// Get the attributes of the application.
				object[] attr = System.Reflection.Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(System.Runtime.InteropServices.GuidAttribute), false);
				// An empty string is returned when the executing assembly carries no Guid
				// attribute.
				if (attr != null && attr.Length > 0)
					return ((System.Runtime.InteropServices.GuidAttribute)attr[0]).Value;
				else
					return string.Empty;
			}
		}
	}
}
