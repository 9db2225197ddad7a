using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using Renvetec.UPnP;
using SeldaVio;
using SeldaVio.Renvetec;

namespace QuaviZa.Tests
{
    /// <summary>
    /// The device stand-ins (stubs/Devices and one SSH stand-in per device) on 127.0.8.x, their
    /// devices added to the program's device list as a search would add them, and the program's
    /// SSH logins given the stand-ins' root password. One site for the test run, started by the
    /// first test that asks for it and stopped when the run ends.
    /// </summary>
    public sealed class StandInSite : IDisposable
    {
        private static StandInSite _site;

        public static StandInSite For(ProgramFixture program)
        {
            lock (typeof(StandInSite))
            {
                if (_site != null) return _site;
                _site = new StandInSite();
                // The test host may end without ProcessExit: the site stops with the window.
                program.Run(() => program.Window.FormClosed += (s, e) => _site.Dispose());
                _site.Join(program.Bootstrapper.Kernel);
                return _site;
            }
        }

        public const string Sm = "127.0.8.10", Nsm = "127.0.8.11", Nsd = "127.0.8.12", Nvr = "127.0.8.13",
            Camera = "127.0.8.20", Sarix = "127.0.8.21", Camera2 = "127.0.8.22";

        private const string SiteXml = @"<site program='127.0.0.1' announce='3600'>
  <device kind='sm' address='127.0.8.10' udn='uuid:t-sm' model='SM-100' name='System Manager' mac='02:00:00:00:08:0a' version='2.8.0.12' />
  <device kind='nsm' address='127.0.8.11' udn='uuid:t-nsm' model='NSM-100' name='NSM Recorder' mac='02:00:00:00:08:0b' version='2.8.0.12' members='uuid:t-nsd' />
  <device kind='nsd' address='127.0.8.12' udn='uuid:t-nsd' model='NSD-100' name='NSD Storage' mac='02:00:00:00:08:0c' version='2.8.0.12' />
  <device kind='nvr' address='127.0.8.13' udn='uuid:t-nvr' model='NVR-100' name='NVR Recorder' mac='02:00:00:00:08:0d' version='2.8.0.12' />
  <device kind='camera' address='127.0.8.20' udn='uuid:t-cam20' model='IPC-200' name='Lobby' mac='02:00:00:00:08:14' version='2.8.0.12' recorder='uuid:t-nsm' location='/Site/Floor 1/' group='Entrances' />
  <device kind='sarix' address='127.0.8.21' udn='uuid:t-cam21' model='IPC-300S' name='Parking' mac='02:00:00:00:08:15' version='1.6.5' recorder='uuid:t-nsm' location='/Site/Outside/' group='Outside' />
  <device kind='camera' address='127.0.8.22' udn='uuid:t-cam22' model='IPC-200' name='Back Door' mac='02:00:00:00:08:16' version='2.8.0.12' recorder='uuid:t-nvr' location='/Site/Floor 1/' group='Entrances' />
  <role name='Administrators' permissions='MonitorLiveVideo PTZ' />
  <role name='Guards' permissions='MonitorLiveVideo' group='Entrances' />
  <user name='admin' roles='Administrators' />
  <user name='guard' roles='Guards' />
</site>";

        private readonly string _dir = Path.Combine("/var/tmp", "standin-site-" + Guid.NewGuid().ToString("N"));
        private readonly string _repo;
        private readonly Process _devices;

        private StandInSite()
        {
            _repo = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(_repo, "QuaviZa.slnx")))
                _repo = Path.GetDirectoryName(_repo.TrimEnd(Path.DirectorySeparatorChar));
            Directory.CreateDirectory(_dir);
            File.WriteAllText(Path.Combine(_dir, "site.xml"), SiteXml);
            Password = Guid.NewGuid().ToString("N").Substring(0, 16);
            var devices = XDocument.Parse(SiteXml).Root.Elements("device").ToArray();
            Addresses = devices.Select(d => (string)d.Attribute("address")).ToArray();
            // The devices' own files and databases first: the device stand-in fills the databases.
            foreach (var device in devices)
                Run("bash", string.Format("\"{0}\" {1} {2} {3} {4}", Path.Combine(_repo, "stubs", "sshd", "start"), device.Attribute("address").Value, Password,
                    Path.Combine(_dir, "ssh-" + device.Attribute("address").Value), device.Attribute("kind").Value));

            var info = new ProcessStartInfo("mono", "\"" + Path.Combine(_repo, "stubs", "Devices", "bin", "Devices.exe") + "\" site.xml")
            {
                WorkingDirectory = _dir, UseShellExecute = false, RedirectStandardInput = true,
                RedirectStandardOutput = true, RedirectStandardError = true
            };
            info.EnvironmentVariables["STANDIN_ROOT_PASSWORD"] = Password;
            _devices = Process.Start(info);
            _devices.OutputDataReceived += (s, e) => { if (e.Data != null) lock (Log) Log.Add(e.Data); };
            _devices.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (Log) Log.Add(e.Data); };
            _devices.BeginOutputReadLine();
            _devices.BeginErrorReadLine();
        }

        public string Password { get; private set; }
        public string[] Addresses { get; private set; }
        public readonly List<string> Log = new List<string>();

        /// <summary>
        /// Joins the site to the program: its SSH logins, and every device in its device list.
        /// </summary>
        private void Join(Envelop.Kernel kernel)
        {
            kernel.Get<SSH>().AddLogins(new[] { new SshLogin("root", new[] { Password }) });
            var deviceList = kernel.Get<DeviceList>();
            foreach (var address in Addresses)
            {
                IRoot root = null;
                for (var i = 0; i < 50 && root == null; i++)
                {
                    root = RenvetecCommon.Factory.FromDescription(new Uri("http://" + address + "/description.xml"));
                    if (root == null) Thread.Sleep(200);
                }
                deviceList.AddDevice(root.RootDevice);
            }
        }

        /// <summary>
        /// The device at an address, as the program lists it.
        /// </summary>
        public DevicePair Pair(DeviceList deviceList, string address)
        {
            var device = deviceList.GetRenvetecDevices().First(d => d.IPAddress.ToString() == address);
            return new DevicePair(device, device.MainDevice);
        }

        /// <summary>
        /// The private /root of the SSH stand-in at an address, as seen from outside it.
        /// </summary>
        public string RootOf(string address)
        {
            return Path.Combine(_dir, "ssh-" + address, "root");
        }

        /// <summary>
        /// A file of the device at an address, by its path in the device's folder (its overlays'
        /// upper folders, commands.log), as seen from outside it.
        /// </summary>
        public string FileOf(string address, string path)
        {
            return File.ReadAllText(Path.Combine(_dir, "ssh-" + address, path));
        }

        /// <summary>
        /// What psql prints of sql on a database of the device at an address (as dranetia, the
        /// values alone, rows on lines of their own).
        /// </summary>
        public string Query(string address, string database, string sql)
        {
            using (var process = Process.Start(new ProcessStartInfo("psql", "-h " + address + " -U dranetia -At -c \"" + sql + "\" " + database)
                { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output.Trim();
            }
        }

        /// <summary>
        /// Lines the device stand-in logged (requests it served) since the given count.
        /// </summary>
        public string[] LogSince(int count)
        {
            lock (Log) return Log.Skip(count).ToArray();
        }

        public void Dispose()
        {
            _devices.StandardInput.Close();
            _devices.WaitForExit(10000);
            foreach (var address in Addresses)
                Run("bash", "\"" + Path.Combine(_repo, "stubs", "sshd", "stop") + "\" " + address + " " + Path.Combine(_dir, "ssh-" + address));
            Directory.Delete(_dir, true);
        }

        private static void Run(string file, string arguments)
        {
            using (var process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                process.StandardOutput.ReadToEnd();
                process.WaitForExit();
            }
        }
    }

    /// <summary>
    /// Answers the program's modal dialogs while an action runs on the test's thread: each
    /// answer is given to the first open dialog it takes (a Form of that type, or a message box).
    /// </summary>
    public sealed class Answers : IDisposable
    {
        private readonly System.Windows.Forms.Timer _timer = new System.Windows.Forms.Timer { Interval = 100 };
        private readonly List<Func<Form, bool>> _answers = new List<Func<Form, bool>>();

        public Answers()
        {
            _timer.Tick += (s, e) => Answer();
            _timer.Start();
        }

        /// <summary>
        /// Fills a dialog of type T and accepts it.
        /// </summary>
        public Answers Fill<T>(Action<T> fill) where T : Form
        {
            _answers.Add(form =>
            {
                if (!(form is T)) return false;
                fill((T)form);
                form.DialogResult = DialogResult.OK;
                return true;
            });
            return this;
        }

        /// <summary>
        /// Answers the next message box (Yes for a question, OK otherwise).
        /// </summary>
        public Answers Confirm()
        {
            _answers.Add(form =>
            {
                if (!form.GetType().Name.Contains("MessageBox")) return false;
                // Mono's message box buttons carry no DialogResult: its Yes is found by its text.
                var yes = form.Controls.OfType<Button>().FirstOrDefault(b => b.DialogResult == DialogResult.Yes || b.DialogResult == DialogResult.OK || b.Text == "Yes" || b.Text == "OK");
                if (yes != null) yes.PerformClick();
                else form.Close();
                return true;
            });
            return this;
        }

        private void Answer()
        {
            foreach (var form in Application.OpenForms.Cast<Form>().Where(f => f.Visible && f.Modal).ToArray())
            {
                // The update dialog is closed once its run has ended (its button then reads Close).
                var close = form.Controls.OfType<Button>().FirstOrDefault(b => b.Text == "Close");
                if (form is UtilitiesBase.UpdateDialog && close != null)
                {
                    close.PerformClick();
                    continue;
                }
                var answer = _answers.FirstOrDefault(a => a(form));
                if (answer != null) _answers.Remove(answer);
            }
        }

        public void Dispose()
        {
            _timer.Dispose();
        }
    }
}
