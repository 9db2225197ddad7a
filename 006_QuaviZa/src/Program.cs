/*
 * Initialises AppConfig and WinForms rendering, logs exceptions left unhandled on the UI thread,
 * then runs the bootstrapper's window until it closes, disposing the bootstrapper afterwards.
 */
using System;
using System.Windows.Forms;
using Renvetec.Core;
using UtilitiesBase;

namespace QuaviZa
{
	static class Program
	{
		[STAThread]
		static void Main()
		{
			AppConfig.Init();
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
			Application.ThreadException += (sender, e) => ErrorLog.WriteEntry(e.Exception);

			using (IUtilitiesBootstrapper bootstrapper = new Bootstrapper())
			{
				bootstrapper.Initialize();
				Application.Run((Form)bootstrapper.GetUtilities());
			}
		}
	}
}
