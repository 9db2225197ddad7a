/*
 * Pushes a firmware package to selected Sarix cameras by starting a downloader on each camera over
 * SSH and then posting the package to it over HTTP. RealPerformAction may ask about boot logging
 * and hands each device to MainWindow.StartUpdate, which calls PushUpdate with the chosen package.
 * For devices whose version is 1.7 or lower, PushUpdate first prepares the camera: it stops
 * services, uploads a downloader, boot-loader images and a checkpoint script, and sets firmware
 * variables. It then uploads only the root filesystem taken from the package. Boot-loader output
 * from SarixUBootMessageServer, the downloader's SSH output and the upload result are merged into
 * one logged report.
 */
using System.Linq;

namespace UtilitiesBase.DeviceActions.Internal
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Net;
    using System.Net.Http;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows.Forms;
    using Renvetec.Core;
    using SeldaVio;
    using SeldaVio.Renvetec;
    using Tamir.SharpSsh;
    using System.IO;

    [UsedImplicitly]
    public class SarixPushUpdateAction : UpdateAction
    {
        private readonly SSH _ssh;
        private readonly IDeviceList _deviceList;
        private readonly SarixUBootMessageServer _ubootServer;
        private readonly DeviceMonitor _monitor;

        public SarixPushUpdateAction(IUpdateAgent updateAgent, SSH ssh, IDeviceList deviceList, ISettings settings,
            SarixUBootMessageServer ubootServer, DeviceMonitor monitor, Packages packages)
            : base(updateAgent, deviceList, settings, packages)
        {
            _ssh = ssh;
            _deviceList = deviceList;
            _ubootServer = ubootServer;
            _monitor = monitor;
        }

        public override string Name
        {
            get { return "Push Update..."; }
        }

        public override bool CanPerform(DevicePair device)
        {
            // Only devices that the Sarix check accepts and the Peregrine check rejects qualify.
            return !RenvetecCommon.IsPeregrineCamera(device.Device) && RenvetecCommon.IsSarixCamera(device.Device);
        }

        /// <summary>
        /// Maps a resource key to the temp file holding its contents. It is static, so every
        /// instance and every device reuses the same file for the life of the process, and all
        /// access goes through ResourcesLock.
        /// </summary>
        private static readonly Dictionary<string, string> ResourcePaths = new Dictionary<string, string>();
        private static readonly object ResourcesLock = new object();

        /// <summary>
        /// Compares only major.minor of the version string and needs at least three dot-separated
        /// parts. For example, "1.7.12" parses "1.7" and returns true, "1.8.0" returns false, and a
        /// bare "1.7" returns false because it has only two parts.
        /// </summary>
        private static bool Is17(RenvetecDevice renvetecDevice)
        {
            var split = renvetecDevice.Version.Split('.');
            if (split.Length < 3) return false;
            Version version;
            if (!Version.TryParse(split[0] + "." + split[1], out version)) return false;
            // The bound has the largest build and revision, so any parsed major.minor up to 1.7
            // compares as lower or equal; a parsed "1.7" has an undefined build, which ranks below
            // int.MaxValue.
            return version <= new Version(1, 7, int.MaxValue, int.MaxValue);
        }

        protected override void RealPerformAction(DevicePair[] devices)
        {
            var bootLogging = false;
            // The prompt appears only when at least one selected device passes Is17, and it
            // defaults to No. The single answer is captured by the lambda below and applied to
            // every device in the batch.
            if (devices.Any(d => Is17(d.RenvetecDevice)))
            {
                bootLogging = MessageBox.Show(
                "Would you like to enable Boot Logging? Typically you would do this if you are having problems updating.", "Boot Logging",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
            }
            MainWindow.UpdateDialog.ShowCompletionMessage = true;
            MainWindow.UpdateDialog.CompletionMessage = "Update is complete. Please verify that the selected devices were updated successfully when they come back online.";
            MainWindow.UpdateDialog.Message = "Pushing update to selected devices...";
            MainWindow.StartUpdate(DevicePair.GetRenvetecDevices(devices), args => PushUpdate(bootLogging, args), SelectedPackage);
        }

        private void PushUpdate(bool useBootLogging, UpdateArgs args)
        {
            try
            {
                // args.Data is expected to carry the package passed as SelectedPackage to
                // StartUpdate.
                var package = (Package)args.Data;
                var device = args.RenvetecDevice;
                var ipAddress = device.IPAddress;
                const int delaySeconds = 20;
                // This is the default command. Version 1.7 devices append the staged boot-loader
                // images to it, and other devices that have push-downloader-ctrl replace it
                // entirely with that tool on port 8888.
                var command = "/usr/sbin/push-downloader -m /dev/mtd7";
                var is17 = Is17(device);

                string filePath;
                string fileName;
                GetPackageInfo(package, is17, out filePath, out fileName);

                var sb = new StringBuilder();
                // The subscription gathers every UDP message from this device's address into sb
                // for the whole SSH session. Subscribing is what starts the server's listeners,
                // and disposing at the end of the block stops them once no other device is
                // subscribed.
                using (_ubootServer.GetObserver(ipAddress).Subscribe(msg => sb.Append(msg)))
                using (var shell = _ssh.CreateShell(ipAddress, "root"))
                {
                    if (!shell.Connected)
                    {
                        UpdateAgent.LogError(device, "Unable to establish connection with the device. Please ensure SSH is enabled.");
                        return;
                    }
                    SSH.LogMessage(shell, "-t \"Dranetia Utilities\"", "Starting push update");
                    if (is17)
                    {
                        // Must run before the command is sent, because the appended -b and -u
                        // paths point at files this step copies into /tmp.
                        PrepareSarix17Update(device, shell);
                        command += " -b /tmp/u-boot-nand.bin -u /tmp/ubl_nand.bin";
                    }
                    else if (SSH.FileExists(shell, "/usr/sbin/push-downloader-ctrl"))
                    {
                        command = "/usr/sbin/push-downloader-ctrl 8888";
                    }
                    // The command runs asynchronously so the upload can go ahead while it runs;
                    // its output is read later only if the task completed normally.
                    var sshTask = SSH.SendCommandAsync(shell, command);
                    // Waits a fixed 20 seconds after launching the command, before the device is
                    // marked offline and the upload starts.
                    Thread.Sleep(TimeSpan.FromSeconds(delaySeconds));
                    _deviceList.MakeDevicesOffline(ipAddress);

                    // monitor for device to come back on
                    var onlineTask = useBootLogging ? _monitor.WaitToComeOnline(device, TimeSpan.FromMinutes(12)) : Task.FromResult(true);
                    HttpResponseMessage postResult;
                    Exception exception;
                    // Attempt starts at 3, and each pass tries port 8888 and then port 21967.
                    // Passes one to three can try both ports, while the fourth pass (attempt -1)
                    // tries 8888 once more and stops, so at most seven uploads are made. Only
                    // connection failures and timeouts reported as a WebException are retried,
                    // after a 30-second pause; any other error ends the loop at once.
                    var attempt = 3;
                    var otherMessage = string.Empty;
                    while (true)
                    {
                        attempt--;
                        if (UploadFile(filePath, fileName, ipAddress, 8888, out exception, out postResult)) break;
                        if (attempt < 0) break;
                        if (UploadFile(filePath, fileName, ipAddress, 21967, out exception, out postResult)) break;
                        if (attempt < 0) break;
                        if (IsConnectFailureOrTimeout(exception))
                        {
                            // 3 - attempt numbers the failed passes 1, 2 and 3 as attempt falls
                            // from 2 to 0, and these lines later open the report.
                            otherMessage += "Update attempt " + (3 - attempt) + " failed. Retrying..." + Environment.NewLine;
                            Thread.Sleep(TimeSpan.FromSeconds(30));
                        }
                        else 
                        {
                            break;
                        }
                    }

                    try
                    {
                        // If the upload failed, only the downloader command is awaited, so the
                        // device is not waited on for up to 12 minutes. Otherwise the online check
                        // is awaited too; it is an already-true result when boot logging is off.
                        if (exception != null)
                        {
                            Task.WaitAll(sshTask);
                        }
                        else
                        {
                            Task.WaitAll(sshTask, onlineTask);
                        }
                    }
                    catch (AggregateException e)
                    {
                        // A cancellation is unwrapped so GetFormattedResults reports it as a
                        // timeout, while other aggregates are kept whole and reported as
                        // unexpected errors.
                        exception = e.InnerException is TaskCanceledException ? e.InnerException : e;
                    }
                    catch (Exception e)
                    {
                        exception = e;
                    }
                    // A faulted or canceled task counts as not online and adds no output, so
                    // reading Result here does not throw.
                    var wentOnline = TaskIsSuccessful(onlineTask) && onlineTask.Result;
                    var pushDownloaderResults = TaskIsSuccessful(sshTask) ? sshTask.Result : string.Empty;
                    var deviceOutput = sb.ToString();
                    // otherMessage goes in holding the retry lines and comes back as the full
                    // report.
                    bool success = GetFormattedResults(exception, wentOnline, postResult, pushDownloaderResults, deviceOutput, ref otherMessage);
                    if (success)
                    {
                        UpdateAgent.LogInfo(device, otherMessage);
                    }
                    else
                    {
                        Trace.TraceError(otherMessage);
                        UpdateAgent.LogError(device, otherMessage);
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure in this device's update, including SSH or preparation errors, is
                // logged against the device instead of propagating.
                Trace.TraceError(e.GetFormattedException("An unexpected exception occurred: "));
                UpdateAgent.LogError(args.RenvetecDevice, e.GetFormattedException("An unexpected exception occurred: "));
            }
        }

        /// <summary>
        /// Posts the file as multipart form data to /filepost on the given port. It returns true
        /// whenever the request completes without an exception, even when the response status is an
        /// error; GetFormattedResults judges the status later. A new client and file stream are
        /// opened for each call, so every retry reads the file from the start.
        /// </summary>
        private static bool UploadFile(string filePath, string fileName, IPAddress address, int port, out Exception exception, out HttpResponseMessage result)
        {
            exception = null;
            // HttpClient reports the 15-minute timeout as a TaskCanceledException, which the retry
            // loop does not retry and the report calls a timeout.
            using (var client = new HttpClient() {Timeout = TimeSpan.FromMinutes(15)})
            using (var stream = File.OpenRead(filePath))
            using (var formData = GetFormData(stream, fileName))
            {
                // Sends the body at once instead of waiting for a 100 Continue reply.
                client.DefaultRequestHeaders.ExpectContinue = false;
                var url = string.Format("http://{0}:{1}/filepost", address.FormatHostName(), port);
                var postTask = client.PostAsync(url, formData);

                try
                {
                    Task.WaitAll(postTask);
                }
                catch (AggregateException e)
                {
                    // The inner exception is unwrapped so IsConnectFailureOrTimeout can inspect
                    // the HttpRequestException directly.
                    exception = e.InnerException;
                    result = TaskIsSuccessful(postTask) ? postTask.Result : null;
                    return false;
                }
                catch (Exception e)
                {
                    exception = e;
                    result = TaskIsSuccessful(postTask) ? postTask.Result : null;
                    return false;
                }
                result = TaskIsSuccessful(postTask) ? postTask.Result : null;
                return true;
            }
        }

        private static bool IsConnectFailureOrTimeout(Exception exception)
        {
            // An exception is retryable only when an HttpRequestException wraps a WebException
            // with ConnectFailure or Timeout status; any other exception, or null, returns false.
            if (!(exception is HttpRequestException) || !(exception.InnerException is WebException)) return false;
            var e = (WebException) exception.InnerException;
            return e.Status == WebExceptionStatus.ConnectFailure || e.Status == WebExceptionStatus.Timeout;
        }

        private static bool TaskIsSuccessful(Task task)
        {
            // True only for a task that finished normally, so callers can read Result without it
            // throwing; a null task counts as unsuccessful.
            return task != null && task.IsCompleted && !task.IsFaulted && !task.IsCanceled;
        }

        private void PrepareSarix17Update(RenvetecDevice device, SshShell shell)
        {
            // Order matters here. Services are stopped, the downloader and its library installed,
            // the checkpoint script run, the boot-loader images staged in /tmp and the firmware
            // variables set, all before PushUpdate launches the command.
            SSH.SendCommand(shell, "/etc/init.d/procmon stop");
            SSH.SendCommand(shell, "/etc/init.d/lighttpd stop");

            UploadPushDownloader(shell);
            UploadAndRunCheckpoint(shell);
            CacheAndUploadFile(shell, "Resources.u-boot-nand.bin", "/tmp/u-boot-nand.bin");
            CacheAndUploadFile(shell, "Resources.ubl_nand.bin", "/tmp/ubl_nand.bin");
            SetFirmwareVariablesForUBoot(device, shell);
        }

        private static void GetPackageInfo(Package package, bool is17, out string filePath, out string fileName)
        {
            // Devices above 1.7 receive the whole package file named package.ppm. Version 1.7
            // devices receive only rootfs.nand.jffs2, extracted once per package path into a temp
            // file and reused for later devices.
            fileName = "package.ppm";
            if (is17)
            {
                filePath = GetCachedResource(package.PpmPath + ":rootfs.nand.jffs2", () =>
                {
                    var tempPath = Path.GetTempFileName();
                    package.ExtractFile("rootfs.nand.jffs2", tempPath);
                    return tempPath;
                });
                fileName = "rootfs.nand.jffs2";
            }
            else
            {
                filePath = package.PpmPath;
            }
        }

        /// <summary>
        /// Picks one outcome in priority order: timeout, cancellation, other exception, HTTP error
        /// status with the response body, no response, device not back online, and only then
        /// success. For example, a 500 response from a device that came back online is still a
        /// failure. Downloader and boot-loader output follow whichever outcome was chosen.
        /// </summary>
        private static bool GetFormattedResults(Exception exception, bool wentOnline, HttpResponseMessage postResult, string pushDownloaderResult, string bootLoaderResults, ref string message)
        {
            var sb = new StringBuilder();

            var success = false;

            // Retry notices from the upload loop come first.
            if (!string.IsNullOrEmpty(message)) sb.Append(message);

            if (exception is TaskCanceledException)
            {
                sb.AppendLine("The Update process timed out while attempting to send the update.");
                sb.AppendLine();
            }
            else if (exception is ThreadInterruptedException)
            {
                sb.AppendLine("The Update process was cancelled.");
                sb.AppendLine();
            }
            else if (exception != null)
            {
                sb.AppendLine(exception.GetFormattedException("The Update process encounted an unexpected error: "));
                sb.AppendLine();
            }
            else if (postResult != null && !postResult.IsSuccessStatusCode)
            {
                sb.AppendFormat("Error occurred while uploading the update: {0}", postResult.StatusCode);
                sb.AppendLine();
                var respTask = postResult.Content.ReadAsStringAsync();
                // Reading the response body is best effort; if it fails, only the status code is
                // reported.
                try { Task.WaitAll(respTask); sb.AppendLine(respTask.Result); }
                catch (AggregateException) { }
            }
            else if (postResult == null)
            {
                sb.AppendLine("Update was unable to send the package.");
            }
            else if (!wentOnline)
            {
                sb.AppendLine("The device did not come back in the expected time");
            }
            else
            {
                sb.Append("Update completed with the following output: ");
                success = true;
            }
            sb.AppendLine();
            if (!string.IsNullOrEmpty(pushDownloaderResult))
            {
                sb.AppendLine(Utilities.ConvertLineBreaks(pushDownloaderResult));
                sb.AppendLine();
            }
            // Trimmed so output made only of whitespace adds no BOOT LOADER section.
            var uBootResults = Utilities.ConvertLineBreaks(bootLoaderResults).Trim();
            if (!string.IsNullOrEmpty(uBootResults))
            {
                sb.AppendLine("BOOT LOADER");
                sb.AppendLine("===========");
                sb.AppendLine(uBootResults);
                sb.AppendLine();
            }
            message = sb.ToString();
            return success;
        }

        private void SetFirmwareVariablesForUBoot(RenvetecDevice device, SshShell shell)
        {
            var ips = UpdateAgent.UpdateDevice.LocalIPEndPoints;
            // Takes the first IPEndPoint among the local endpoints that GetPreferredOrder ranks
            // against the camera's remote endpoint; its address becomes serverip.
            var endpoint = RenvetecCommon.GetPreferredOrder(device.Device.Root.RemoteEndPoint, ips)
                .OfType<IPEndPoint>()
                .FirstOrDefault();
            const string serverId = "serverip";
            var serverIp = endpoint.Address.ToString();
            SSH.SendCommand(shell, string.Format("fw_setenv {0} {1}", serverId, serverIp));
            // These commands read the camera's current eth0 address, default gateway and netmask
            // from the running system and store them in the boot environment.
            SSH.SendCommand(shell, "fw_setenv ipaddr $(ifconfig eth0 | grep 'inet addr:' | cut -d: -f2 | awk '{ print $1}')");
            SSH.SendCommand(shell, "fw_setenv gatewayip $(ip route | grep default | cut -d' ' -f3)");
            SSH.SendCommand(shell, "fw_setenv netmask $(ifconfig eth0 | grep inet | tr -s ' ' | cut -d' ' -f5 | cut -d: -f2)");
            // Setting stdout to nc sends U-Boot console output over netconsole to serverip, where
            // SarixUBootMessageServer listens on UDP port 6666.
            SSH.SendCommand(shell, "fw_setenv preboot 'setenv stdout nc'");
        }
        
        private static void UploadAndRunCheckpoint(SshShell shell)
        {
            var contents = Resources.GetEmbeddedText("Scripts.checkpoint.txt");
            SSH.WriteFile(shell, "/usr/local/bin/checkpoint.sh", contents);
            SSH.SendCommand(shell, "chmod +x /usr/local/bin/checkpoint.sh");
            // The script's output goes only to the trace log and does not affect the update.
            var result = SSH.SendCommand(shell, "/usr/local/bin/checkpoint.sh");
            Trace.TraceInformation(result);
        }

        private static void UploadPushDownloader(SshShell shell)
        {
            // The library is installed next to the downloader binary, which is then made
            // executable.
            CacheAndUploadFile(shell, "Resources.libmicrohttpd-so-10", "/usr/lib/libmicrohttpd.so.10");
            CacheAndUploadFile(shell, "Resources.push-downloader", "/usr/sbin/push-downloader");
            SSH.SendCommand(shell, "chmod +x /usr/sbin/push-downloader");
        }

        private static void CacheAndUploadFile(SshBase shell, string resourceName, string remoteFile)
        {
            // Uploads the cached temp copy, so an embedded resource is written to disk only once
            // per process.
            var path = GetCachedResource(resourceName);
            SSH.SendFile(shell, path, remoteFile);
        }

        private static string GetCachedResource(string resourceName)
        {
            return GetCachedResource(resourceName, () => WriteFileToDisk(Resources.GetEmbeddedStream(resourceName)));
        }

        private static string GetCachedResource(string resourceName, Func<string> getResource)
        {
            lock (ResourcesLock)
            {
                // The factory runs inside the lock, so concurrent device updates that need the
                // same key wait for one extraction instead of creating duplicate temp files.
                if (!ResourcePaths.ContainsKey(resourceName))
                {
                    ResourcePaths[resourceName] = getResource();
                }
                return ResourcePaths[resourceName];
            }
        }

        /// <summary>
        /// Copies the stream into a new temp file and returns its path, or returns null if an
        /// IOException occurs.
        /// </summary>
        private static string WriteFileToDisk(Stream input)
        {
            string path;
            try
            {
                path = Path.GetTempFileName();
                using (var output = File.OpenWrite(path))
                {
                    input.CopyTo(output);
                }
            }
            catch (IOException)
            {
                return null;
            }
            return path;
        }

        /// <summary>
        /// The form part is named "file" with the given file name in quotes, and FileNameStar is
        /// cleared so no filename* parameter is sent.
        /// </summary>
        private static MultipartFormDataContent GetFormData(Stream file, string fileName)
        {
            var fileContent = new StreamContent(file);
            fileContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
            fileContent.Headers.ContentDisposition =
                new System.Net.Http.Headers.ContentDispositionHeaderValue("form-data")
                {
                    Name = "\"file\"",
                    FileName = "\"" + fileName + "\"",
                    FileNameStar = null,
                };
            var formData = new MultipartFormDataContent {fileContent};
            // MultipartFormDataContent quotes its generated boundary; the quotes are removed so
            // the header carries a bare boundary value.
            foreach (var parameter in formData.Headers.ContentType.Parameters.Where(param => param.Name.Equals("boundary")))
                // remove quotes from boundary
                parameter.Value = parameter.Value.Replace("\"", string.Empty);
            return formData;
        }
    }
}
