/*
 * Base class for camera macros that log in to each device before sending a command.
 * RealPerformAction starts an update across the devices, with the stored username and password as
 * its data. Update then gets a cookie collection from CameraAuthenticator and, if the collection
 * is not empty, calls PerformRealUpdate. PerformRealUpdate picks the Peregrine or Sarix override
 * and turns its three-state result into a log entry. Subclasses override those two methods; the
 * defaults return false, which is logged as a failure.
 */
using System;
using System.Net;
using System.Reactive.Linq;
using Renvetec.Core;
using Renvetec.Net;
using SeldaVio;
using SeldaVio.Renvetec;

namespace UtilitiesBase.DeviceActions
{
	public abstract class SarixCameraMacro : UserPassMacro
	{
		protected SarixCameraMacro(IUpdateAgent updateAgent)
			: base(updateAgent)
		{
		}

		public override bool CanPerform(DevicePair device)
		{
			// Falls back to the Renvetec device's own device when the pair has none.
			return RenvetecCommon.IsSarixCamera(device.Device ?? device.RenvetecDevice.Device);
		}

		protected override void RealPerformAction(DevicePair[] devices)
		{
			MainWindow.StartUpdate(DevicePair.GetRenvetecDevices(devices), Update, new[] { Username, Password });
		}

		protected void Update(UpdateArgs args)
		{
			// Data is the array built in RealPerformAction, with the user name at index 0 and the
			// password at index 1. Any other data makes the update return without doing anything.
			if (!(args.Data is string[]))
				return;

			var login = args.Data as string[];

			var authenticator = new CameraAuthenticator(args.RenvetecDevice.IPAddress);
			var token = authenticator.Authenticate(login[0], login[1]);
			var cookies = token.Try(t => t.Token) as CookieCollection;

			// An empty or missing cookie collection counts as a failed login, and no command is
			// sent to that device.
			if (cookies == null || cookies.Count == 0)
			{
				UpdateAgent.LogError(args.RenvetecDevice, "Could not authenticate with device.");
				return;
			}

			PerformRealUpdate(args, cookies, login[0], login[1]);
		}

		protected virtual void PerformRealUpdate(UpdateArgs args, CookieCollection cookies, string username, string password)
		{
			bool? success = null;
			Exception error = null;

			try
			{
				if (args.RenvetecDevice.IsPeregrineCamera())
				{
					success = PerformRealUpdatePeregrine(args, cookies, username, password);
				}
				else
				{
					success = PerformRealUpdateSarix(args, cookies, username, password);
				}
			}
			catch (Exception e)
			{
				error = e;
			}

			// The result maps to a log entry as follows: true logs success, while false or any
			// exception logs failure. Null with no exception logs nothing here, so any message
			// comes from the override itself.
			if (!success.HasValue && error == null)
				return;

			if (!success.HasValue || !success.Value)
				OutputFailureMessage(args, error);
			else
			 	OutputSuccessMessage(args);
		}

		protected virtual bool? PerformRealUpdateSarix(UpdateArgs args, CookieCollection cookies, string username, string password)
		{
            // Do nothing, override in child class to implement.
			return false;
		}

		protected virtual bool? PerformRealUpdatePeregrine(UpdateArgs args, CookieCollection cookies, string username, string password)
		{
            // Do nothing, override in child class to implement.
			return false;
		}

		protected virtual void OutputSuccessMessage(UpdateArgs args)
		{
			UpdateAgent.LogInfo(args.RenvetecDevice, "The action completed successfully.");
		}

		/// <summary>
		/// For a WebException that carries an HTTP response, only the server's status description
		/// is logged. Other exceptions are logged together with the exception object.
		/// </summary>
		protected virtual void OutputFailureMessage(UpdateArgs args, Exception exception)
		{
			if (exception != null)
			{
				var ex = exception as WebException;
				if (ex != null && ex.Response != null)
				{
					var response = (HttpWebResponse)ex.Response;
					UpdateAgent.LogError(args.RenvetecDevice, string.Format("{0}. The action failed to complete successfully.", response.StatusDescription));
				}
				else
					UpdateAgent.LogError(args.RenvetecDevice, exception, "The action failed to completed successfully.");
			}
			else
				UpdateAgent.LogError(args.RenvetecDevice, "The action failed to completed successfully.");
		}
	}
}
