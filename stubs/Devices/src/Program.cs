// Device stand-in for the test LAN: the program. It reads the site (site.xml beside it, or the
// file given), serves every unit on its own address (HTTP, SOAP, REST, SSDP, SM key
// registration), fills the devices' databases (on the servers stubs/sshd runs) and runs until
// its standard input closes or Ctrl+C, then says byebye for all.
// The camera web login takes the password in STANDIN_ROOT_PASSWORD (any when it is unset).
// Usage: mono Devices.exe [site.xml]   (as root: it binds port 80 on each unit's address)
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Devices
{
	public static class Program
	{
		private static readonly object LogLock = new object();
		private static Ssdp _ssdp;

		public static int Main(string[] args)
		{
			var path = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "site.xml");
			Site site;
			Web[] webs;
			try
			{
				site = Site.Load(path);
				foreach (var unit in site.Units.Where(u => u.Kind == "sm"))
					unit.Sm = SmState.Create(unit);
				foreach (var unit in site.Units.Where(u => u.Kind == "nsm"))
					Rest.Seed(unit);
				Database.Create(site);
				webs = site.Units.Select(u => new Web(u)).ToArray();
				foreach (var unit in site.Units.Where(u => u.Kind == "sm"))
					SmServices.ListenForKeys(unit);
				_ssdp = new Ssdp(site);
			}
			catch (Exception ex) when (ex is IOException || ex is HttpListenerException || ex is SocketException ||
			                           ex is System.Xml.XmlException || ex is FormatException || ex is InvalidDataException)
			{
				Console.Error.WriteLine("devices: cannot start from " + path + ": " + ex.Message);
				return 1;
			}

			foreach (var unit in site.Units)
				_ssdp.Notify(unit, true);
			Console.WriteLine("devices: {0} units up ({1}); stops when standard input closes", site.Units.Count,
				string.Join(", ", site.Units.Select(u => u.Kind + " " + u.Address)));

			var stop = new ManualResetEvent(false);
			Console.CancelKeyPress += (s, e) =>
			{
				e.Cancel = true;
				stop.Set();
			};
			new Thread(() =>
			{
				while (Console.In.ReadLine() != null)
				{
				}
				stop.Set();
			}) { IsBackground = true }.Start();
			stop.WaitOne();

			foreach (var unit in site.Units)
			{
				unit.Online = false;
				_ssdp.Notify(unit, false);
			}
			foreach (var web in webs)
				web.Stop();
			Console.WriteLine("devices: byebye sent, stopped");
			return 0;
		}

		public static void Log(Unit unit, string message)
		{
			lock (LogLock)
				Console.WriteLine("{0:HH:mm:ss} {1} {2}", DateTime.Now, unit.Address, message);
		}

		/// <summary>
		/// The unit leaves (byebye), does the work of the restart if any (fetching a new
		/// description or an update), and comes back (alive). The SOAP answer goes out first.
		/// </summary>
		public static void Restart(Unit unit, Action work)
		{
			ThreadPool.QueueUserWorkItem(_ =>
			{
				Thread.Sleep(200);
				unit.Online = false;
				_ssdp.Notify(unit, false);
				try
				{
					if (work != null)
						work();
				}
				catch (Exception ex)
				{
					Log(unit, "restart work failed: " + ex.Message);
				}
				Thread.Sleep(1000);
				unit.Online = true;
				_ssdp.Notify(unit, true);
				Log(unit, "restarted");
			});
		}
	}
}
