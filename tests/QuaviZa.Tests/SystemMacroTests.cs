/*
 * Runs System Macros actions through Desk against the site's SM and cameras, then checks the SM's
 * device attributes, its database rows, the run log and the program's device list. Perform takes
 * the action from the program window, pairs it with the site's camera through the shared device
 * list and feeds it the dialog answers. Attribute reads one attribute from the SM entry for a UDN.
 * Every test that changes shared state puts it back in a finally block, because all classes in the
 * "Program" collection share one running program: Restoring rewrites an attribute, the offline
 * test lists the camera again, and the backup test refreshes the SM.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using SeldaVio;
using SeldaVio.Archives;
using SeldaVio.Renvetec;
using UtilitiesBase;
using UtilitiesBase.DeviceActions;
using Xunit;

namespace QuaviZa.Tests
{
    /// <summary>
    /// The System Macros menu, each run with one camera selected, against the SM stand-in.
    /// </summary>
    [Collection("Program")]
    public class SystemMacroTests
    {
        /// <summary>
        /// UDNs whose attribute values Restoring snapshots and writes back. A change a macro makes
        /// on any other device is not undone.
        /// </summary>
        private static readonly string[] Recorded = { "uuid:t-cam20-camera", "uuid:t-cam21-camera", "uuid:t-cam22-camera", "uuid:t-nsm-nvr", "uuid:t-nvr-nvr" };
        private readonly ProgramFixture _program;
        private readonly StandInSite _site;
        private readonly DeviceList _deviceList;

        public SystemMacroTests(ProgramFixture program)
        {
            _program = program;
            _site = StandInSite.For(program);
            // Taken from the program's kernel, so the tests see and change the same list the
            // running program uses.
            _deviceList = program.Bootstrapper.Kernel.Get<DeviceList>();
        }

        /// <summary>
        /// Runs action T from the program window with one selected device: the site's camera,
        /// paired through the device list. Its dialogs are answered by the chain that answers
        /// builds, and the returned log text is what tests search for messages and errors.
        /// </summary>
        private string Perform<T>(Func<Answers, Answers> answers) where T : class, IDeviceAction
        {
            return Desk.Perform(_program, _program.Window.GetAction<T>(), new[] { _site.Pair(_deviceList, StandInSite.Camera) }, answers);
        }

        private static string Attribute(string udn, string name)
        {
            // Gives null when the SM has no entry for the UDN. The delete test relies on this to
            // show that a device is gone.
            var entry = ActionRun.SmEntry(udn);
            return entry == null ? null : entry.DeviceAttributes[name];
        }

        /// <summary>
        /// Runs a test that changes an attribute on the SM, then gives the recorded devices their
        /// values back.
        /// </summary>
        private static void Restoring(string name, Action test)
        {
            // A null snapshot (no SM entry) makes the finally block delete the attribute instead
            // of setting a value back.
            var before = Recorded.ToDictionary(udn => udn, udn => Attribute(udn, name));
            try
            {
                test();
            }
            finally
            {
                // Runs even when an assertion in the test fails, so later tests in the collection
                // start from the original values.
                foreach (var value in before)
                    if (value.Value == null) SystemManager.DeleteDeviceAttribute(value.Key, name);
                    else SystemManager.SetDeviceAttributeValue(value.Key, name, value.Value, true);
            }
        }

        [Fact]
        public void DeleteAllOfflineDeletesTheOfflineDeviceFromTheSm()
        {
            // Devices left offline by earlier tests are refreshed first, so that Camera2, marked
            // offline next, is the device the macro is meant to remove.
            foreach (var device in _deviceList.GetRenvetecDevices().Where(d => !d.IsOnline).ToArray())
                _deviceList.RefreshDevice(device);
            _site.Pair(_deviceList, StandInSite.Camera2).RenvetecDevice.IsOnline = false;
            try
            {
                // The two Confirm calls answer the macro's two confirmation dialogs in turn.
                Perform<DeleteOfflineFromSmAction>(a => a.Confirm().Confirm());

                // Both the SM entry and the program's device list lose uuid:t-cam22, while
                // uuid:t-cam20 keeps its friendly name.
                Assert.Null(Attribute("uuid:t-cam22", "friendlyName"));
                Assert.Null(_deviceList.GetDevice("uuid:t-cam22"));
                Assert.Equal("Lobby", Attribute("uuid:t-cam20", "friendlyName"));
            }
            finally
            {
                // The camera comes back: listed again, and registered again when it comes alive.
                _deviceList.AddDevice(RenvetecCommon.Factory.FromDescription(new Uri("http://127.0.8.22/description.xml")).RootDevice);
                // Desk.Until polls until the description has been fetched and the camera is
                // listed. Only then can GetDevice hand MarkOnline a non-null device.
                Assert.True(Desk.Until(() => _deviceList.GetDevice("uuid:t-cam22") != null));
                _program.Bootstrapper.Kernel.Get<UpdateAgent>().MarkOnline(new UpdateArgs(_deviceList.GetDevice("uuid:t-cam22")));
            }
            // Placed after the finally block, so it runs only when the test body passed, and it
            // checks that the camera is back on the SM with its name.
            Assert.Equal("Back Door", Attribute("uuid:t-cam22", "friendlyName"));
        }

        [Fact]
        public void ResetAdminPasswordSetsTheAdminsPasswordsInTheSmDatabase()
        {
            // The identity function passes the answer chain on unchanged, so the action runs
            // without any dialog answers.
            var log = Perform<ResetAdminPassword>(a => a);

            Assert.DoesNotContain("Error", log);
            // Ordering string_agg by type joins user 1's password rows in a fixed order, so two
            // rows compare as one string. User 2's rows are checked not to hold the text that user
            // 1's expected values share.
            Assert.Equal("PASSWORD_PLACEHOLDER_1|PASSWORD_PLACEHOLDER_2", _site.Query(StandInSite.Sm, "DeviceManager", "select string_agg(data, '|' order by type) from userpswd where userdbid = 1"));
            Assert.DoesNotContain("PLACEHOLDER", _site.Query(StandInSite.Sm, "DeviceManager", "select string_agg(data, '|') from userpswd where userdbid = 2"));
        }

        [Fact]
        public void ResetCameraGroupsGroupsCamerasAndNvrsByTheirRecorder()
        {
            // SYS_PERM_Group is written back on the Recorded devices after the test. Cameras and
            // NVRs take the recording block of their recorder as their group.
            Restoring("SYS_PERM_Group", () =>
            {
                Perform<ResetCameraGroupsAction>(a => a.Confirm());

                Assert.Equal("NSM Recorder Recording Block", Attribute("uuid:t-cam20-camera", "SYS_PERM_Group"));
                Assert.Equal("NVR Recorder Recording Block", Attribute("uuid:t-cam22-camera", "SYS_PERM_Group"));
                Assert.Equal("NVR Recorder Recording Block", Attribute("uuid:t-nvr-nvr", "SYS_PERM_Group"));
            });
        }

        [Fact]
        public void ResetCameraLocationsLocatesCamerasAndNvrsByTheirRecorder()
        {
            // The same check for SYS_PERM_Location: a camera and the NSM recorder itself are both
            // located under the NSM block.
            Restoring("SYS_PERM_Location", () =>
            {
                Perform<ResetCameraLocationsAction>(a => a.Confirm());

                Assert.Equal("NSM Recorder Recording Block", Attribute("uuid:t-cam21-camera", "SYS_PERM_Location"));
                Assert.Equal("NSM Recorder Recording Block", Attribute("uuid:t-nsm-nvr", "SYS_PERM_Location"));
            });
        }

        [Fact]
        public void SmBackupThenRestoreBringTheSmDatabaseBack()
        {
            var folder = Desk.TempFolder();
            // The backup is written into a picked folder, where the archive lands in a subfolder
            // named by StandInSite.Sm, which is also parsed as the SM's IP address.
            var log = Perform<SmBackupAction>(a => a.Fill(Desk.Pick(folder)));

            Assert.Contains("Database: DeviceManager", log);
            var archive = Path.Combine(folder, StandInSite.Sm, "UtilitiesBackup.tgz");
            // Extracting the archive shows that it holds a UtilitiesBackup folder containing a
            // DeviceManager.sql dump that defines the sysuser table.
            Tar.ExtractTo(archive, Tar.CompressionType.GZip, folder);
            Assert.Contains("CREATE TABLE public.sysuser", File.ReadAllText(Path.Combine(folder, "UtilitiesBackup", "DeviceManager.sql")));

            // Renames every sysuser row after the backup, so the name check below passes only if
            // the restore brought the rows back.
            _site.Query(StandInSite.Sm, "DeviceManager", "update sysuser set name = 'changed'");
            try
            {
                // The restore asks first for the device's IP address and then for the archive
                // file.
                log = Perform<SmRestoreAction>(a => a.Fill<IPAddressDialog>(d => d.IPAddress = IPAddress.Parse(StandInSite.Sm)).Fill(Desk.Pick(archive)));

                Assert.Contains("\nRestored the DeviceManager database\n", log);
                Assert.Contains("\nRebooting to apply the restored configuration.", log);
                Assert.Equal("admin|guard", _site.Query(StandInSite.Sm, "DeviceManager", "select string_agg(name, '|' order by dbid) from sysuser"));
                // After restoring, the uploaded archive is no longer left in the SM's root folder.
                Assert.False(File.Exists(Path.Combine(_site.RootOf(StandInSite.Sm), "UtilitiesBackup.tgz")));
            }
            finally
            {
                // Refreshes the SM in the device list, since the log shows that the restore
                // reboots it.
                _deviceList.RefreshDevice(_site.Pair(_deviceList, StandInSite.Sm).RenvetecDevice);
            }
        }
    }
}
