/*
 * Exercises the program's services against temporary folders, a loopback-only network and a local
 * HTTP listener. The tests cover settings saved, reloaded and migrated into the INI configuration,
 * change events and parse errors, update packages on disk, the update agent's threaded queue,
 * waiting for a device to come online, and camera login and ONVIF address changes. A module
 * initializer points XDG_DATA_HOME at a fresh temporary folder before any test code runs. The
 * Services helper builds the device list and control points several tests need, and MakePpm builds
 * gzip tar packages that carry a manifest.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Threading;
using ICSharpCode.SharpZipLib.Zip;
using Renvetec.Net;
using Renvetec.Onvif;
using Renvetec.UPnP;
using Renvetec.UPnP.Tests;
using SeldaVio;
using SeldaVio.Archives;
using SeldaVio.Renvetec;
using Xunit;

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// The C# compiler recognizes [ModuleInitializer] by this full name, so declaring the attribute
    /// here lets the initializer below run even where the framework library lacks the type.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class ModuleInitializerAttribute : Attribute { }
}

namespace UtilitiesBase.Tests
{
    internal static class TestProfile
    {
        /// <summary>
        /// Runs before any test code: the program's paths (fixed when SeldaVio.Configuration is
        /// first used) then lie under a temporary data folder, not the real profile.
        /// </summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void UseTemporaryProfile()
        {
            // The "N" format gives 32 hex digits without hyphens, so each test run gets a folder
            // of its own.
            var data = Path.Combine(Path.GetTempPath(), "UtilitiesBase.Tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(data);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        }
    }

    public class ServiceTests
    {
        [Fact]
        public void Settings_SaveAndLoadAgain_ThenMigrateToTheIniFile()
        {
            // This confirms the initializer ran before Configuration first computed its paths.
            Assert.StartsWith(Environment.GetEnvironmentVariable("XDG_DATA_HOME"), Configuration.UtilitiesAppData);
            using (var services = new Services())
            {
                // Settings takes the device list for two separate parameters, and a fresh control
                // point each time.
                var settings = new Settings(services.NewControlPoint(), services.DeviceList, services.DeviceList, services.Ssh);
                settings.AutoApplyFilter = false;
                settings.SmSearchOnStartup = true;
                settings.SearchOfflineDevices = true;
                settings.DefaultFilterMethod = FilterMethod.Regex;
                settings.SearchTtl = 7;
                settings.SearchTimeout = 9;
                settings.PollThreads = 3;
                settings.DeviceCache = 5;
                settings.MergeDeviceSMAttributes = false;
                // SaveSettings writes every value set above, so the second Settings object can
                // read them back.
                settings.SaveSettings();

                // The live device list is cleared so the true asserted below cannot simply be the
                // current value.
                services.DeviceList.SearchOfflineDevices = false;
                var again = new Settings(services.NewControlPoint(), services.DeviceList, services.DeviceList, services.Ssh);
                again.LoadSettings();
                Assert.False(again.AutoApplyFilter);
                Assert.True(again.SmSearchOnStartup);
                // SearchOnStartup was never set above, so false here is its reloaded value.
                Assert.False(again.SearchOnStartup);
                Assert.True(again.SearchOfflineDevices);
                Assert.Equal(FilterMethod.Regex, again.DefaultFilterMethod);
                Assert.Equal(7, again.SearchTtl);
                Assert.Equal(9, again.SearchTimeout);
                Assert.Equal(3, again.PollThreads);
                Assert.Equal(5, again.DeviceCache);
                Assert.False(again.MergeDeviceSMAttributes);

                // The startup task copies Settings.xml and merges updater.ini into Settings.ini.
                Directory.CreateDirectory(Configuration.PrivatePath);
                var updaterIni = Path.Combine(Configuration.PrivatePath, "updater.ini");
                // The file uses tab-indented keys, a quoted section name containing a dot, and a
                // repeated Servers key that forms a list.
                File.WriteAllText(updaterIni, "[UpdateAgent]\n\tMaximumUpdates = 4\n[Module \"Auto.Update\"]\n\tServers = a\n\tServers = b\n");
                // The startup task is found by reflection as the one type implementing
                // IUtilitiesStartupTask whose name starts with "Migrate"; Single throws if there
                // are none or several.
                var type = typeof(Settings).Assembly.GetTypes().Single(t => typeof(IUtilitiesStartupTask).IsAssignableFrom(t) && t.Name.StartsWith("Migrate"));
                ((IUtilitiesStartupTask)Activator.CreateInstance(type, new IniConfig())).Initialize();

                // The migration removes updater.ini once its values are merged.
                Assert.False(File.Exists(updaterIni));
                var config = new IniConfig();
                // Each read uses a default opposite to the expected value, so a key the migration
                // failed to write would fail the assertion. SearchTtl lands under Scp.Ttl and
                // DeviceCache under DeviceCache.MaximumCount.
                Assert.False(config.Read("Utilities.AutoApplyFilter", true));
                Assert.True(config.Read("Utilities.SmSearchOnStartup", false));
                Assert.Equal("Regex", config.Read("Utilities.DefaultFilterMethod"));
                Assert.Equal(7, config.Read("Scp.Ttl", 0L));
                Assert.Equal(3, config.Read("Scp.PollThreads", 0L));
                Assert.Equal(5, config.Read("DeviceCache.MaximumCount", 0L));
                Assert.False(config.Read("Module.SystemAttributes.MergeDeviceSMAttributes", true));
                Assert.Equal(4, config.Read("UpdateAgent.MaximumUpdates", 0L));
                // The repeated Servers lines come back as a list in file order, and the quoted
                // section name becomes part of the dotted key.
                Assert.Equal(new[] { "a", "b" }, config.GetStringList("Module.Auto.Update.Servers"));
                Assert.Contains("[Module \"SystemAttributes\"]", File.ReadAllText(Path.Combine(Configuration.PrivatePath, "Settings.ini")));
            }
        }

        [Fact]
        public void Config_ReportsChanges_AndRefusesBadText()
        {
            var config = new IniConfig();
            var changes = new ConcurrentQueue<Renvetec.Core.ConfigChangedEventArgs>();
            // Only keys starting with "Test." are collected, and disposing the subscription at the
            // end of the using block stops collection.
            using (config.ChangedItems.Where(c => c.Key.StartsWith("Test.")).Subscribe(changes.Enqueue))
            {
                config.Set("Test.Quoted", " a \"b\" ");
                // Setting the same value again raises no event, which is why "Test.Quoted" appears
                // once in the expected keys.
                config.Set("Test.Quoted", " a \"b\" ");
                config.Set("Test.Flags", new[] { true, false });
                // Loading text that adds a key raises a change event for that key too.
                config.LoadFromString("[Test]\n\tCount = 12\n");
                Assert.Equal(new[] { "Test.Quoted", "Test.Flags", "Test.Count" }, changes.Select(c => c.Key));

                // The save and load round trip keeps leading and trailing spaces and embedded
                // quotes, and keeps list values in order.
                config.Save();
                config.Load();
                Assert.Equal(" a \"b\" ", config.Read("Test.Quoted"));
                Assert.Equal(new[] { true, false }, config.GetBoolList("Test.Flags"));
                Assert.Equal(12, config.Read("Test.Count", 0L));

                config.DeleteSection("Test");
                Assert.Null(config.Read("Test.Count"));
                // The event from DeleteSection carries the removed value as OldItems.
                Assert.Equal(new[] { "12" }, changes.Last().OldItems);
                // A key outside any section and an unterminated quoted value are refused as
                // invalid data, while a key with no section part is refused as an argument error.
                Assert.Throws<InvalidDataException>(() => config.LoadFromString("Count = 1"));
                Assert.Throws<InvalidDataException>(() => config.LoadFromString("[Test]\n\tName = \"open"));
                Assert.Throws<ArgumentException>(() => config.Set("NoSection", 1L));
            }
        }

        [Fact]
        public void Packages_AddPpmAndZip_RenameRemoveAndFindByModel()
        {
            // A fresh work folder, plus deleting the package store first, keeps earlier runs from
            // changing the counts below.
            var work = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(work);
            if (Directory.Exists(Packages.Path))
                Directory.Delete(Packages.Path, true);
            try
            {
                var packages = new Packages();
                // AddPackage stores each package in a folder named packageName_modelName that
                // holds update.ppm.
                var lobby = packages.AddPackage(MakePpm(work, "Lobby", "IX10", "IX20"));
                Assert.Equal("Lobby", lobby.ModuleCatalog.PackageName);
                Assert.True(File.Exists(Path.Combine(Packages.Path, "Lobby_IX10", "update.ppm")));

                var zipFolder = Path.Combine(work, "zip");
                Directory.CreateDirectory(zipFolder);
                File.Copy(MakePpm(work, "Dome1", "D5"), Path.Combine(zipFolder, "dome1.ppm"));
                File.Copy(MakePpm(work, "Dome2", "D5"), Path.Combine(zipFolder, "dome2.ppm"));
                var zip = Path.Combine(work, "packages.zip");
                new FastZip().CreateZip(zip, zipFolder, false, null);
                // AddZippedPackages returns one entry for each package file inside the zip.
                Assert.Equal(2, packages.AddZippedPackages(zip).Length);

                // GetPackages matches supported models as well as the main model, so IX20, listed
                // only under supportedModels, still finds Lobby.
                Assert.Equal(new[] { "Dome1", "Dome2" }, packages.GetPackages("D5").Select(p => p.ModuleCatalog.PackageName).OrderBy(n => n));
                Assert.Same(lobby, packages.GetPackages("IX20").Single());
                Assert.Empty(packages.GetPackages("NONE"));

                Assert.True(packages.RenamePackage(lobby, "Hall"));
                // A new Packages instance reads from disk, which shows the rename was persisted.
                Assert.Equal("Hall", new Packages().GetPackages("IX10").Single().ModuleCatalog.PackageName);

                packages.RemovePackage(packages.GetPackage("Dome1"));
                Assert.Equal("Dome2", packages.GetPackages("D5").Single().ModuleCatalog.PackageName);
                Assert.False(Directory.Exists(Path.Combine(Packages.Path, "Dome1_D5")));
                // Two packages remain on disk after the removal: Hall and Dome2.
                Assert.Equal(2, new Packages().UpdatePackages.Length);

                var noManifest = Path.Combine(work, "empty.ppm");
                Directory.CreateDirectory(Path.Combine(work, "nothing"));
                File.WriteAllText(Path.Combine(work, "nothing", "readme.txt"), "x");
                // The archive holds no Manifest.xml, so AddPackage throws FileNotFoundException.
                Tar.ArchiveFolder(Path.Combine(work, "nothing"), Tar.CompressionType.GZip, false, noManifest, 33279);
                Assert.Throws<FileNotFoundException>(() => packages.AddPackage(noManifest));
            }
            finally
            {
                // Only the work folder is removed; the package store under the temporary profile
                // is left in place.
                Directory.Delete(work, true);
            }
        }

        [Fact]
        public void UpdateAgent_RunsTheQueueOnSeveralThreads_ReportsProgressAndErrors_AndStops()
        {
            using (var services = new Services())
            {
                var config = new IniConfig();
                // The agent reads its thread count from this config when it is constructed.
                config.Set("UpdateAgent.UpdateThreads", 4L);
                var agent = new UpdateAgent(services.NetworkInfo, services.Ssh, services.DeviceList, new SmAttributes(), config, new UpnpFactory());
                try
                {
                    Assert.Equal(4, agent.UpdateThreads);
                    // These setters write through to the config. The -1 default in the read below
                    // proves MaximumUpdates was stored as 0.
                    agent.MaxUpdatesPerSecond = 0;
                    agent.UpdateRealFriendlyNames = true;
                    Assert.Equal(0, config.Read("UpdateAgent.MaximumUpdates", -1L));
                    Assert.True(config.Read("UpdateAgent.UpdateRealFriendlyNames", false));

                    var progress = 0;
                    var errors = new ConcurrentQueue<UpdateAgent.UpdateExceptionArgs>();
                    var logs = new ConcurrentQueue<LogEntry>();
                    var completed = new ManualResetEventSlim();
                    var cancelled = new ManualResetEventSlim();
                    agent.UpdateProgressChange += (s, e) => Interlocked.Increment(ref progress);
                    agent.UpdateError += (s, e) => errors.Enqueue(e);
                    agent.UpdateInfo += (s, e) => logs.Enqueue(e.Value);
                    agent.UpdateCompleted += (s, e) => completed.Set();
                    agent.UpdateCancelled += (s, e) => cancelled.Set();

                    // Each device's UDN doubles as its update data, which lets the callback single
                    // out unit 3.
                    var devices = Enumerable.Range(1, 8).Select(i => new RenvetecDevice { UDN = "uuid:unit-" + i }).ToArray();
                    var threads = new ConcurrentDictionary<int, int>();
                    foreach (var device in devices)
                        agent.AddUpdate(new UpdateArgs(device, device.UDN));
                    agent.StartUpdate(args =>
                    {
                        // Thread ids are recorded to show the work ran on more than one thread,
                        // and the 150 ms sleep keeps each item busy long enough for others to
                        // start in parallel.
                        threads[Thread.CurrentThread.ManagedThreadId] = 0;
                        Thread.Sleep(150);
                        if ((string)args.Data == "uuid:unit-3")
                            throw new InvalidOperationException("unit 3 failed");
                        agent.LogInfo(args.RenvetecDevice, "done " + args.Data);
                    });
                    // While a run is in progress, AddUpdate refuses new items.
                    Assert.Throws<InvalidOperationException>(() => agent.AddUpdate(new UpdateArgs(devices[0])));

                    Assert.True(completed.Wait(10000));
                    // Progress is raised once per item, including the failing one. Unit 3 raises
                    // UpdateError instead of logging "done", leaving 7 success entries.
                    Assert.Equal(8, Volatile.Read(ref progress));
                    Assert.Equal(8, agent.UpdatesComplete);
                    Assert.True(threads.Count > 1);
                    var error = Assert.Single(errors);
                    Assert.Same(devices[2], error.RenvetecDevice);
                    Assert.Equal("unit 3 failed", error.Exception.Message);
                    Assert.Equal(7, logs.Count(l => l.LogEntryType == LogEntryType.Success && l.Description.StartsWith("done")));
                    Assert.False(agent.IsUpdating);

                    // A run that blocks is cancelled by StopUpdate.
                    var started = new CountdownEvent(4);
                    // Each callback sleeps without end, so the run can only finish through
                    // StopUpdate.
                    agent.StartUpdate(devices, args => { started.Signal(); Thread.Sleep(Timeout.Infinite); });
                    // A second StartUpdate while a run is active throws.
                    Assert.Throws<InvalidOperationException>(() => agent.StartUpdate(devices, args => { }));
                    Assert.True(started.Wait(10000));
                    agent.StopUpdate();
                    // After StopUpdate, IsUpdating is false at once, and UpdateCancelled fires
                    // rather than UpdateCompleted.
                    Assert.False(agent.IsUpdating);
                    Assert.True(cancelled.Wait(10000));
                }
                finally
                {
                    agent.Dispose();
                }
            }
        }

        [Fact]
        public void DeviceMonitor_TellsWhenTheDeviceIsBack_OrTheTimeIsUp()
        {
            using (var services = new Services())
            {
                var monitor = new DeviceMonitor(services.DeviceList);
                var device = new RenvetecDevice { UDN = "uuid:rebooting" };
                // The returned task yields true once the device comes online, or false when the
                // timeout passes first.
                var back = monitor.WaitToComeOnline(device, TimeSpan.FromSeconds(10));
                Assert.False(back.IsCompleted);
                device.IsOnline = true;
                Assert.True(back.Wait(5000) && back.Result);
                // A device that is already online gives true even with a zero timeout.
                Assert.True(monitor.WaitToComeOnline(device, TimeSpan.Zero).Result);
                device.IsOnline = false;
                // An offline device with a 50 ms timeout gives false.
                Assert.False(monitor.WaitToComeOnline(device, TimeSpan.FromMilliseconds(50)).Result);
            }
        }

        [Fact]
        public void Camera_LogsInForCookies_AndOnvifSetsTheAddress()
        {
            var camera = IPAddress.Parse("127.0.0.71");
            var actions = new ConcurrentQueue<string>();
            var rebootNeeded = "true";
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add("http://127.0.0.71:80/");
                listener.Start();
                // A background thread serves requests one at a time until the listener stops. At
                // that point GetContext throws one of the two caught exceptions, which ends the
                // loop.
                new Thread(() =>
                {
                    try
                    {
                        while (true)
                        {
                            var context = listener.GetContext();
                            string body;
                            using (var reader = new StreamReader(context.Request.InputStream)) body = reader.ReadToEnd();
                            var reply = context.Response;
                            if (context.Request.Url.AbsolutePath == "/login")
                            {
                                var basic = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("admin:secret"));
                                // Login succeeds only when both the form body and the Basic header
                                // carry admin:secret; success answers 302 with a session cookie,
                                // and anything else answers 401.
                                reply.StatusCode = body == "username=admin&password=secret" && context.Request.Headers["Authorization"] == basic ? 302 : 401;
                                if (reply.StatusCode == 302) reply.Headers.Add("Set-Cookie", "session=abc; Path=/");
                            }
                            else
                            {
                                var xml = new XmlDocument();
                                xml.LoadXml(body);
                                Func<string, string> text = name => xml.GetElementsByTagName(name, "*")[0].InnerText;
                                // This is the WS-Security UsernameToken digest: Base64 of SHA-1
                                // over the decoded nonce bytes followed by Created and the
                                // password.
                                var digest = Convert.ToBase64String(SHA1.Create().ComputeHash(Convert.FromBase64String(text("Nonce"))
                                    .Concat(Encoding.UTF8.GetBytes(text("Created") + "secret")).ToArray()));
                                // The first child of the SOAP Body is the operation element, and
                                // its text is recorded so the assertions can check the arguments
                                // sent.
                                var action = xml.GetElementsByTagName("Body", "*")[0].FirstChild;
                                actions.Enqueue(action.LocalName + " " + action.InnerText);
                                // A wrong digest or user name answers 400, which the client
                                // surfaces as a WebException with BadRequest.
                                reply.StatusCode = text("Password") == digest && text("Username") == "admin" ? 200 : 400;
                                // GetNetworkInterfaces returns the token eth0.
                                // SetNetworkInterfaces returns RebootNeeded from the captured
                                // variable, read when each request arrives.
                                var answer = action.LocalName == "GetNetworkInterfaces" ? "<tds:NetworkInterfaces token=\"eth0\"/>"
                                    : action.LocalName == "SetNetworkInterfaces" ? "<tds:RebootNeeded>" + rebootNeeded + "</tds:RebootNeeded>" : "";
                                var bytes = Encoding.UTF8.GetBytes("<s:Envelope xmlns:s=\"http://www.w3.org/2003/05/soap-envelope\" xmlns:tds=\"http://www.onvif.org/ver10/device/wsdl\"><s:Body><tds:"
                                    + action.LocalName + "Response>" + answer + "</tds:" + action.LocalName + "Response></s:Body></s:Envelope>");
                                reply.OutputStream.Write(bytes, 0, bytes.Length);
                            }
                            reply.Close();
                        }
                    }
                    catch (HttpListenerException) { }
                    catch (ObjectDisposedException) { }
                }) { IsBackground = true }.Start();

                // The token holds the cookies from the 302 reply; a wrong password yields null.
                var token = new CameraAuthenticator(camera).Authenticate("admin", "secret");
                Assert.Equal("abc", ((CookieCollection)token.Token)["session"].Value);
                Assert.Null(new CameraAuthenticator(camera).Authenticate("admin", "wrong"));

                OnvifHelper.GetDeviceClient(camera, "admin", "secret").ChangeAddress(IPAddress.Parse("127.0.0.72"), IPAddress.Parse("255.0.0.0"), IPAddress.Parse("127.0.0.1"));
                Assert.Equal(new[] { "GetNetworkInterfaces ", "SetNetworkDefaultGateway 127.0.0.1", "SetNetworkInterfaces eth0truetrue127.0.0.728false", "SystemReboot " }, actions);

                // With RebootNeeded now false, MakeDhcp sends no SystemReboot; Skip(4) compares
                // only the new actions.
                rebootNeeded = "false";
                OnvifHelper.GetDeviceClient(camera, "admin", "secret").MakeDhcp(false);
                Assert.Equal(new[] { "GetNetworkInterfaces ", "SetNetworkInterfaces eth0truetruetrue" }, actions.Skip(4));

                var refused = Assert.Throws<WebException>(() => OnvifHelper.GetDeviceClient(camera, "admin", "wrong").MakeDhcp(true));
                Assert.Equal(HttpStatusCode.BadRequest, ((HttpWebResponse)refused.Response).StatusCode);
                // Stopping the listener ends the server thread's loop.
                listener.Stop();
            }
        }

        /// <summary>
        /// MakePpm writes a manifest naming the package, its main model and its supported models,
        /// adds a firmware file, and archives the folder as packageName.ppm in the work folder.
        /// </summary>
        private static string MakePpm(string work, string packageName, string modelName, params string[] otherModels)
        {
            var folder = Path.Combine(work, packageName);
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "Manifest.xml"),
                "<moduleCatalog><packageName>" + packageName + "</packageName><modelName>" + modelName + "</modelName>" +
                "<supportedModels>" + string.Concat(otherModels.Select(m => "<modelName>" + m + "</modelName>")) + "</supportedModels>" +
                "<modules></modules></moduleCatalog>");
            File.WriteAllText(Path.Combine(folder, "firmware.bin"), packageName);
            var ppm = Path.Combine(work, packageName + ".ppm");
            Tar.ArchiveFolder(folder, Tar.CompressionType.GZip, false, ppm, 33279);
            return ppm;
        }

        /// <summary>
        /// The services the container would give, on a network of the loopback address alone.
        /// </summary>
        private sealed class Services : IDisposable
        {
            public readonly INetworkInfo NetworkInfo = new LoopbackNetworkInfo();
            public readonly SSH Ssh = new SSH();
            public readonly DeviceList DeviceList;

            public Services()
            {
                // The device list gets its own control point, while NewControlPoint builds a fresh
                // one for each caller.
                DeviceList = new DeviceList(NewControlPoint(), new UpnpFactory(), NetworkInfo);
            }

            public SmartControlPoint NewControlPoint()
            {
                return new SmartControlPoint(new UpnpFactory(), new SsdpProvider(NetworkInfo));
            }

            public void Dispose()
            {
                // Only the device list holds resources to release here.
                DeviceList.Dispose();
            }
        }
    }
}
