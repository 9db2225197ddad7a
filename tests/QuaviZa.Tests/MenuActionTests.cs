/*
 * Drives the program's device actions end to end through its main window and checks what they
 * leave behind: the processes they start, clipboard text, list filtering, files copied over SCP to
 * or from each device's root folder, and the device list. Each test turns addresses into
 * DevicePair values through the shared StandInSite. It then runs the action on the UI thread
 * through ProgramFixture.Run, while an Answers instance fills or confirms the modal dialogs the
 * action raises. Desk supplies the shared waiting, /proc scanning, process killing, Mono dialog
 * picking, control walking and temp files. All tests share one program through the Program
 * collection, so the tests that change the filter or the device list restore them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Renvetec.Controls;
using SeldaVio;
using SeldaVio.Renvetec;
using UtilitiesBase;
using UtilitiesBase.DeviceActions;
using UtilitiesBase.DragDropActions;
using Xunit;

namespace QuaviZa.Tests
{
    /// <summary>
    /// The top-level device actions, the copy and filter sub-actions, the SCP actions and the
    /// drag-drop copy, each run as its menu item runs it against the stand-ins.
    /// </summary>
    [Collection("Program")]
    public class MenuActionTests
    {
        private readonly ProgramFixture _program;
        private readonly StandInSite _site;
        /// <summary>
        /// The program's single DeviceList from its kernel, shared with every other test in the
        /// collection.
        /// </summary>
        private readonly DeviceList _deviceList;

        public MenuActionTests(ProgramFixture program)
        {
            _program = program;
            // StandInSite.For builds the site only on its first call in the run, so every test
            // class gets the same devices and password.
            _site = StandInSite.For(program);
            _deviceList = program.Bootstrapper.Kernel.Get<DeviceList>();
        }

        private DevicePair[] Pairs(params string[] addresses)
        {
            // Each address must already be listed: Pair uses First, so an unknown address throws
            // InvalidOperationException rather than giving a null pair.
            return addresses.Select(a => _site.Pair(_deviceList, a)).ToArray();
        }

        private void Perform<T>(Func<Answers, Answers> answers, params string[] addresses) where T : class, IDeviceAction
        {
            // Looks the action up on the window by type and runs it through Desk.Perform, dropping
            // the log it returns; a => a adds no dialog answers.
            Desk.Perform(_program, _program.Window.GetAction<T>(), Pairs(addresses), answers);
        }

        [Fact]
        public void ContinuouslyPingPingsTheDeviceInATerminal()
        {
            // Perform returns while the terminal still runs, so the processes are found afterwards
            // and killed, leaving no terminal behind.
            Perform<ContinuouslyPing>(a => a, StandInSite.Camera);

            // Command lines must match exactly: the xterm and the ping it started are matched
            // separately, and both must appear before either is ended.
            Assert.True(Desk.EndProcesses("xterm -e ping 127.0.8.20", "ping 127.0.8.20"));
        }

        [Fact]
        public void TraceRouteTracesThePathInATerminal()
        {
            Perform<TraceRoute>(a => a, StandInSite.Camera);

            Assert.True(Desk.EndProcesses("xterm -e tracepath 127.0.8.20; read"));
        }

        [Fact]
        public void OpenWebInterfaceOpensTheDevicePageInTheBrowser()
        {
            // Taking the log length first lets LogSince return only the lines written after the
            // action starts, not earlier requests to the same address.
            var count = _site.Log.Count;
            Perform<OpenWebInterface>(a => a, StandInSite.Camera);

            // The browser's request arrives some time after the action returns, so Until polls for
            // up to ten seconds for a served GET / line for 127.0.8.20.
            Assert.True(Desk.Until(() => _site.LogSince(count).Any(l => l.EndsWith("127.0.8.20 GET / -> 200"))));
            // xdg-open runs as a shell script, so its command line starts with /bin/sh; both it
            // and the browser it launched are ended.
            Assert.True(Desk.EndProcesses("/bin/sh /usr/bin/xdg-open http://127.0.8.20/", "x-www-browser http://127.0.8.20/"));
        }

        [Fact]
        public void SshIntoOpensAnSshTerminalWithTheGivenUser()
        {
            var pairs = Pairs(StandInSite.Camera);
            // Running in a task leaves the test thread free to find and kill the terminal. Answers
            // is built inside the UI call so its Forms timer ticks on the UI thread's message loop
            // and fills the user and password dialog.
            var run = Task.Run(() => _program.Run(() =>
            {
                using (new Answers().Fill<UserPassDialog>(d => { d.User = "root"; d.Password = _site.Password; }).Confirm())
                    _program.Window.GetAction<SshInto>().PerformAction(pairs);
            }));

            // The action waits for the terminal; once it is closed the action says it failed.
            Assert.True(Desk.EndProcesses("xterm -e ssh root@127.0.8.20"));
            // Twenty seconds covers the kill, the message box answered by Confirm and the return
            // of Invoke.
            Assert.True(run.Wait(20000));
        }

        [Theory]
        [InlineData(typeof(DeviceCopyMac), "02:00:00:00:08:14\n02:00:00:00:08:16")]
        [InlineData(typeof(DeviceCopyUdn), "uuid:t-cam20\nuuid:t-cam22")]
        [InlineData(typeof(DeviceCopyUrl), "http://127.0.8.20/description.xml\nhttp://127.0.8.22/description.xml")]
        public void CopyPutsTheValuesOnTheClipboard(Type type, string expected)
        {
            // Two devices show that the values are joined with a newline, in the order of the
            // pairs, with none after the last.
            var pairs = Pairs(StandInSite.Camera, StandInSite.Camera2);
            var text = _program.Run(() =>
            {
                // Clearing first keeps an earlier test's clipboard text from passing; clipboard
                // calls need the STA UI thread, hence Run.
                Clipboard.Clear();
                // The non-generic GetAction is used because the type arrives from InlineData.
                _program.Window.GetAction(type).PerformAction(pairs);
                return Clipboard.GetText();
            });

            Assert.Equal(expected, text);
        }

        [Fact]
        public void FilterByFriendlyNameListsOnlyThatDevice()
        {
            // The ListView inside the first DeviceListControl found in a depth-first walk of the
            // window's controls.
            var list = _program.Run(() => Desk.All(_program.Window).OfType<DeviceListControl>().First().Controls.OfType<ListView>().First());
            try
            {
                Perform<FriendlyNameDeviceFilter>(a => a, StandInSite.Camera);

                // The filter reaches the list through the message loop, so Pump rechecks the row
                // count on the UI thread until one row is left.
                Assert.True(ProgramFixture.Pump(() => list.Items.Count == 1));
                Assert.Equal("uuid:t-cam20", _program.Run(() => ((DeviceItem)list.Items[0]).RenvetecDevice.UDN));
            }
            finally
            {
                // Clearing the filter in finally brings every row back even after a failed
                // assertion, for the later tests in the shared program.
                _program.Run(() => _program.Window.SetFilter(string.Empty));
            }
        }

        [Fact]
        public void AddVirtualDevicesFromTheToolbarAddsTheGoodAddressOnceTheBadOneIsSkipped()
        {
            // Single throws unless exactly one toolbar button has this text.
            var button = _program.Run(() => Desk.All(_program.Window).OfType<ToolStrip>().SelectMany(t => t.Items.OfType<ToolStripButton>()).Single(b => b.Text == "Add Virtual Devices..."));
            // BeginInvoke returns at once, whereas Run would block while the dialog is shown
            // modally; the Answers made on the UI thread lives through that modal loop, and its
            // Confirm answers the question about the bad address.
            _program.Window.BeginInvoke((Action)(() => { using (new Answers().Confirm()) button.PerformClick(); }));
            Assert.True(ProgramFixture.Pump(() => Application.OpenForms.OfType<AddVirtualDevices>().Any(f => f.Visible)));
            var dialog = _program.Run(() => Application.OpenForms.OfType<AddVirtualDevices>().Single());
            _program.Window.BeginInvoke((Action)(() =>
            {
                // One usable and one unparsable address; the accept click is queued too, because
                // it leads to the message box that Confirm answers.
                dialog.Controls.OfType<TextBox>().Single().Lines = new[] { "127.0.8.99", "no address" };
                ((Button)dialog.AcceptButton).PerformClick();
            }));
            Assert.True(ProgramFixture.Pump(() => !dialog.Visible));

            // The bad address was asked about (answered Yes) and skipped.
            var added = _deviceList.GetRenvetecDevices().SingleOrDefault(d => d.UDN == "uuid:VirtualDevice_127.0.8.99-Basic");
            // The added device's UDN is VirtualDevice_, the address and -Basic; removing it
            // afterwards leaves the shared list as it was.
            Assert.NotNull(added);
            _deviceList.RemoveDevice(added);
        }

        [Fact]
        public void ScpFilesToCopiesTheFileToTheDevice()
        {
            // TempFile puts the file in a new folder, so its name cannot clash with files of other
            // tests or runs.
            var file = Desk.TempFile("scp-to.txt", "to the device");
            // The local file is picked in Mono's file dialog, and the remote folder /root/ is the
            // folder RootOf gives on the host.
            Perform<ScpFilesToAction>(a => a.Fill<Form>(Desk.Pick(file)).Fill<RemoteFileDialog>(d => d.DefaultPath = "/root/"), StandInSite.Camera);

            Assert.Equal("to the device", File.ReadAllText(Path.Combine(_site.RootOf(StandInSite.Camera), "scp-to.txt")));
        }

        [Fact]
        public void ScpFilesFromCopiesTheMatchingFilesIntoAFolderPerDevice()
        {
            var root = _site.RootOf(StandInSite.Camera);
            File.WriteAllText(Path.Combine(root, "from-a.log"), "a");
            File.WriteAllText(Path.Combine(root, "from-b.log"), "b");
            var local = Desk.TempFolder();
            // The wildcard must match both files; each device's copies go under a subfolder named
            // by its address.
            Perform<ScpFilesFromAction>(a => a.Fill<RemoteFileDialog>(d => d.DefaultPath = "/root/from-*.log").Fill<Form>(Desk.Pick(local)), StandInSite.Camera);

            // Sorting the paths puts from-a before from-b, so the contents read a then b.
            Assert.Equal(new[] { "a", "b" }, Directory.GetFiles(Path.Combine(local, StandInSite.Camera)).OrderBy(f => f).Select(File.ReadAllText));
        }

        [Fact]
        public void ScpFolderToCopiesTheFolderToTheDevice()
        {
            // The file's parent is a new folder named folder-to, and that whole folder is what
            // gets copied.
            var folder = Path.GetDirectoryName(Desk.TempFile("folder-to/inside.txt", "in a folder"));
            Perform<ScpFolderToAction>(a => a.Fill<Form>(Desk.Pick(folder)).Fill<RemoteFileDialog>(d => d.DefaultPath = "/root/"), StandInSite.Camera2);

            Assert.Equal("in a folder", File.ReadAllText(Path.Combine(_site.RootOf(StandInSite.Camera2), "folder-to", "inside.txt")));
        }

        [Fact]
        public void ScpFolderFromCopiesTheFolderIntoAFolderPerDevice()
        {
            Directory.CreateDirectory(Path.Combine(_site.RootOf(StandInSite.Camera2), "folder-from"));
            File.WriteAllText(Path.Combine(_site.RootOf(StandInSite.Camera2), "folder-from", "kept.txt"), "from a folder");
            var local = Desk.TempFolder();
            Perform<ScpFolderFromAction>(a => a.Fill<RemoteFileDialog>(d => d.DefaultPath = "/root/folder-from").Fill<Form>(Desk.Pick(local)), StandInSite.Camera2);

            // The copied folder keeps its name inside the device's address folder.
            Assert.Equal("from a folder", File.ReadAllText(Path.Combine(local, StandInSite.Camera2, "folder-from", "kept.txt")));
        }

        [Fact]
        public void DroppedFilesAreCopiedToTheDeviceFromTheDropMenu()
        {
            var file = Desk.TempFile("dropped.txt", "dropped on the device");
            // One dropped file on the Sarix device, in the form WinForms passes a drop: the file
            // list under FileDrop, with copy both allowed and chosen.
            var data = new DragDropData
            {
                Devices = Pairs(StandInSite.Sarix),
                DragEventArgs = new DragEventArgs(new DataObject(DataFormats.FileDrop, new[] { file }), 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy)
            };
            _program.Run(() =>
            {
                // The RemoteFileDialog is accepted unchanged, and the file lands in the device's
                // /root as the assertion reads it.
                using (new Answers().Fill<RemoteFileDialog>(d => { }))
                    _program.Window.BuildContextMenu(data).MenuItems.Cast<MenuItem>().Single(m => m.Text == "Copy Files to Device").PerformClick();
            });

            Assert.Equal("dropped on the device", File.ReadAllText(Path.Combine(_site.RootOf(StandInSite.Sarix), "dropped.txt")));
        }
    }

    /// <summary>
    /// What the tests do on this desktop: run an action and keep what it logged, find and end the
    /// programs it started, fill the file and folder dialogs Mono shows, make local files.
    /// </summary>
    public static class Desk
    {
        /// <summary>
        /// Runs the action as its menu item does (on the UI thread, the dialogs answered) and
        /// gives what the update agent logged meanwhile, one "Error|Info address: text" a line.
        /// </summary>
        public static string Perform(ProgramFixture program, IDeviceAction action, DevicePair[] pairs, Func<Answers, Answers> answers)
        {
            var agent = program.Bootstrapper.Kernel.Get<IUpdateAgent>();
            var log = new List<string>();
            // The agent may raise UpdateInfo on other threads, so the list is locked; a null
            // device leaves the address empty, giving for example Info : text.
            EventHandler<EventArgs<LogEntry>> info = (s, e) =>
            {
                lock (log) log.Add((e.Value.LogEntryType == LogEntryType.Error ? "Error " : "Info ") + (e.Value.RenvetecDevice == null ? "" : e.Value.RenvetecDevice.IPAddress + "") + ": " + e.Value.Description);
            };
            agent.UpdateInfo += info;
            try
            {
                program.Run(() =>
                {
                    // Answers is created on the UI thread so its timer runs in the message loop
                    // that keeps going under the action's modal dialogs; it is disposed when the
                    // action returns.
                    using (answers(new Answers()))
                        action.PerformAction(pairs);
                });
            }
            finally
            {
                // Unsubscribing in finally leaves no handler on the shared agent, even when the
                // action throws.
                agent.UpdateInfo -= info;
            }
            lock (log) return string.Join("\n", log);
        }

        public static bool Until(Func<bool> condition, int seconds = 10)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            // Polls every 100 ms until the deadline, then checks once more, so a condition that
            // comes true at the deadline still counts; with seconds at 0 it checks twice and never
            // sleeps.
            while (!condition() && DateTime.UtcNow < until)
                Thread.Sleep(100);
            return condition();
        }

        private static Dictionary<int, string> CommandLines()
        {
            var lines = new Dictionary<int, string>();
            foreach (var dir in Directory.GetDirectories("/proc"))
            {
                int pid;
                if (!int.TryParse(Path.GetFileName(dir), out pid)) continue;
                try { lines[pid] = File.ReadAllText(Path.Combine(dir, "cmdline")).TrimEnd('\0').Replace('\0', ' '); }
                catch (IOException) { }
            }
            return lines;
        }

        /// <summary>
        /// Waits until a process runs with each command line (its arguments joined by spaces),
        /// then ends those processes; false when one did not start.
        /// </summary>
        public static bool EndProcesses(params string[] commandLines)
        {
            // All the command lines must be present at the same time within ten seconds; processes
            // are looked up again afterwards, and matches are killed even when found is false.
            var found = Until(() => commandLines.All(CommandLines().ContainsValue));
            foreach (var pid in CommandLines().Where(p => commandLines.Contains(p.Value)).Select(p => p.Key))
                try { System.Diagnostics.Process.GetProcessById(pid).Kill(); }
                catch (Exception ex) when (ex is ArgumentException || ex is InvalidOperationException) { }
            return found;
        }

        /// <summary>
        /// Picks a path in Mono's file dialog (typed into its file name box, then Open) or
        /// folder dialog (selected, then OK).
        /// </summary>
        public static Action<Form> Pick(string path)
        {
            const BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Instance;
            return form =>
            {
                // The shown Form's non-public owner field, read by reflection, leads to the
                // FileDialog or FolderBrowserDialog component behind it.
                var dialog = form.GetType().GetField("owner", flags).GetValue(form);
                if (dialog is FileDialog)
                {
                    ((ComboBox)typeof(FileDialog).GetField("fileNameComboBox", flags).GetValue(dialog)).Text = path;
                    ((Button)typeof(FileDialog).GetField("openSaveButton", flags).GetValue(dialog)).PerformClick();
                }
                else
                {
                    // Any dialog that is not a FileDialog is treated as a folder dialog, with its
                    // path written straight into the selectedPath field.
                    typeof(FolderBrowserDialog).GetField("selectedPath", flags).SetValue(dialog, path);
                    ((Button)typeof(FolderBrowserDialog).GetField("okButton", flags).GetValue(dialog)).PerformClick();
                }
            };
        }

        public static IEnumerable<Control> All(Control control)
        {
            // Depth-first, each control before its children, in Controls order; the starting
            // control itself is not included.
            return control.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));
        }

        public static string TempFolder()
        {
            // A GUID in N form gives a new folder on each call.
            var folder = Path.Combine(Path.GetTempPath(), "actions-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static string TempFile(string name, string text)
        {
            var file = Path.Combine(TempFolder(), name);
            // Creates the parent folders when the name holds a subfolder, as in
            // folder-to/inside.txt.
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, text);
            return file;
        }
    }
}
