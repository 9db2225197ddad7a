/*
 * Downloads a bug report archive from each selected camera into a local folder.
 * ShouldPerformAction runs the base check and then asks for the folder, keeping it in
 * DestinationFolder. RealPerformAction queues the devices with a three-element array of username,
 * password and folder as the update data. PerformRealUpdate reads the folder back from that array
 * and fetches the report through GetResponse. It names the file from the Content-Disposition
 * header or a per-address default, then writes the response body under the folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using Renvetec.Core;
using Renvetec.Net;
using SeldaVio;
using SeldaVio.Renvetec;
using Renvetec.UPnP;

namespace UtilitiesBase.DeviceActions
{
    [UsedImplicitly]
    public class BugReport : SarixCameraMacro
    {
        public BugReport(IUpdateAgent updateAgent)
            : base(updateAgent)
        {}

        public override string Name
        {
            get{return "Get bug report...";}
        }

        public string DestinationFolder {get;set;}

        protected override bool ShouldPerformAction(DevicePair[] devices)
        {
            // The base check runs first, so the folder dialog only appears when that check passes.
            if (!base.ShouldPerformAction(devices)) return false;

            using (var dialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                dialog.RootFolder = Environment.SpecialFolder.Desktop;
                dialog.Description = "Please select the local folder to save to.";
                // Cancelling returns false before DestinationFolder is assigned, so any earlier
                // value stays in place.
                if (dialog.ShowDialog(MainWindow) != System.Windows.Forms.DialogResult.OK) return false;

                DestinationFolder = dialog.SelectedPath;
                return true;
            }
        }

        protected override void RealPerformAction(DevicePair[] devices)
        {
            MainWindow.UpdateDialog.Message = "Copying files from specified devices...";
            // The array order is a contract: PerformRealUpdate reads the destination folder from
            // index 2.
            MainWindow.StartUpdate(DevicePair.GetRenvetecDevices(devices), Update, new[]{Username, Password, DestinationFolder});
        }
        
        protected override void PerformRealUpdate(UpdateArgs args, CookieCollection cookies, string username, string password)
        {
            var arr = (string[]) args.Data;
            var destinationFolder = arr[2];
            using (var response = GetResponse(args, cookies, username, password))
            {
                if (response == null)
                {
                    UpdateAgent.LogError(args.RenvetecDevice, "No response was received from the device before the timeout period.");
                    return;
                }

                var contentDisposition = response.Headers.Get("content-disposition");
                var filename = GetFilenameFromContentDisposition(contentDisposition) ?? $"bug_report_{args.RenvetecDevice.IPAddress}.tgz";
                using (var responseStream = response.GetResponseStream())
                    Renvetec.Core.Utilities.WriteStreamToFile(responseStream, Path.Combine(destinationFolder, filename));

                UpdateAgent.LogInfo(args.RenvetecDevice, "The bug report was downloaded successfully.");
            }
        }

        private static HttpWebResponse GetResponse(UpdateArgs args, CookieCollection cookies, string username, string password)
        {
            // Peregrine cameras serve the log from a CGI path and get the credentials on the
            // request itself; other models use the setup path with only the cookies.
            if (RenvetecCommon.IsPeregrineCamera(args.RenvetecDevice))
                return Http.GetResponse(new Uri($"http://{args.RenvetecDevice.IPAddress}/cgi-bin/systemlog.cgi"),
                    cookies, 120000, r => r.Credentials = new NetworkCredential(username, password));

            return Http.GetResponse(new Uri($"http://{args.RenvetecDevice.IPAddress}/setup/system/general/bug_report"),
                 cookies, 120000);
        }

        private static string GetFilenameFromContentDisposition(string contentDisposition)
        {
            if (string.IsNullOrEmpty(contentDisposition))
                return null;

            // For attachment; filename="dir/report.tgz" the split yields the type and one
            // parameter; fewer than two parts means there is no parameter, and the result is null.
            var parts = contentDisposition.Split(';');
            if (parts.Length < 2) return null;

            for (var i = 1; i < parts.Length; i++)
            {
                var part = parts[i];
                // A value that itself contains '=' splits into more than two items, and that part
                // is skipped.
                var items = part.Split('=');
                if (items.Length == 2 && parts[0] != "filename")
                {
                    // Quotes are trimmed and Path.GetFileName drops any directory, so
                    // dir/report.tgz becomes report.tgz.
                    var name = Path.GetFileName(items[1].Trim('"'));
                    // Empty, "." and ".." are refused because combining them with the folder would
                    // name the folder or its parent rather than a file; null makes the caller use
                    // the default name.
                    if (string.IsNullOrWhiteSpace(name) || name == "." || name == "..")
                        return null;
                    return name;
                }
            }

            return null;
        }
    }
}
