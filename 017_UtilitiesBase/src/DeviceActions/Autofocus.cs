/*
 * Triggers an automatic lens focus on the selected cameras. RealPerformAction sets the progress
 * message and hands off to the base macro, which logs in to each device and then calls one of the
 * two device-specific overrides below. The Peregrine path sends an authenticated GET that sets a
 * full-range auto-focus value. The Sarix path posts an empty body to a focus endpoint.
 */
using System;
using System.Net;
using SeldaVio.Renvetec;

namespace UtilitiesBase.DeviceActions
{
    public class Autofocus : SarixCameraMacro
    {
        public Autofocus(IUpdateAgent updateAgent, ISettings settings) : base(updateAgent)
        {
        }

        public override string Name
        {
            get { return "Auto Focus"; }
        }

        protected override void RealPerformAction(DevicePair[] devices)
        {
            MainWindow.UpdateDialog.Message = "Sending auto focus to selected cameras...";

            base.RealPerformAction(devices);
        }

        protected override bool? PerformRealUpdatePeregrine(UpdateArgs args, CookieCollection cookies, string username, string password)
        {
            var authUri = new Uri(string.Format("http://{0}/cgi-bin/set?lens.focus.auto.full_range=1", args.RenvetecDevice.IPAddress));
            // The response is disposed straight away and never read. The method returns true
            // whenever the request does not throw, and any exception passes up to the base
            // PerformRealUpdate, which logs it as a failure.
            using (var response = Renvetec.Net.Http.GetResponse(authUri, cookies, 20000,
                r =>
                {
                    r.Credentials = new NetworkCredential(username, password);
                }))
            {
            }

            return true;
        }

        protected override bool? PerformRealUpdateSarix(UpdateArgs args, CookieCollection cookies, string username, string password)
        {
            var authUri = new Uri(string.Format("http://{0}/setup/imaging/focus/gfocus", args.RenvetecDevice.IPAddress));
            try
            {
                Renvetec.Net.Http.Post(authUri, "", cookies);
                return true;
            }
            catch (WebException ex)
            {
                // An HTTP error response makes this return null, which the base class treats as
                // neither success nor failure, so only this info line is logged. With no response
                // at all, the exception is rethrown and reported as a failure.
                if (ex.Response != null)
                {
                    var response = (HttpWebResponse)ex.Response;
                    UpdateAgent.LogInfo(args.RenvetecDevice, string.Format("{0}. The action may have completed successfully and no response was received.", response.StatusDescription));
                    response.Close();
                    return null;
                }
                else
                    throw;
            }
        }
    }
}
