/*
 * Stops every active audio output session on the cameras of the selected devices, and drops each
 * session's transport address from the multicast manager first. RealPerformAction queues one
 * argument per device and hands UpdateDevice to MainWindow.StartUpdate. UpdateDevice picks either
 * the one camera that was given or every camera under the root device. For each camera,
 * DisconnectAudioStreams keeps listing sessions and disconnecting them until none are left.
 * Success and failure for each device go to the update agent's log.
 */
using System;
using System.Net;
using Renvetec.Core;
using SeldaVio;
using SeldaVio.Renvetec;
using UPnP = Renvetec.UPnP;

namespace UtilitiesBase.DeviceActions.Internal
{
	public class StopAudioStreams : InternalDeviceAction
	{
		/// <summary>
		/// Manager shared with the rest of the program; Drop is called with each session's
		/// transport host before that session is disconnected.
		/// </summary>
		private readonly MulticastManager _multicastManager;

		public StopAudioStreams(IUpdateAgent updateAgent, MulticastManager multicastManager)
			: base(updateAgent)
		{
			_multicastManager = multicastManager;
		}

		public override string Name
		{
			get { return "Stop Audio Stream(s)"; }
		}

		public override bool CanPerform(DevicePair device)
		{
			// Uses the selected sub-device when there is one, otherwise the root device of the
			// pair.
			return (device.Device ?? device.RenvetecDevice.Device).ContainsCamera();
		}

		protected override void RealPerformAction(DevicePair[] devices)
		{
			foreach (var device in devices)
				MainWindow.AddUpdate(new DeviceUpdateArgs(device.RenvetecDevice, device.Device, null));

			MainWindow.UpdateDialog.Message = "Stopping audio streams on selected devices...";
			MainWindow.StartUpdate(UpdateDevice);
		}

		private void UpdateDevice(UpdateArgs args)
		{
			// Offline devices are logged as failures and skipped without any SOAP call.
			if (!args.RenvetecDevice.IsOnline)
			{
				UpdateAgent.LogError(args.RenvetecDevice, "Unable to stop audio streams.");

				return;
			}

			// Unchecked cast; the arguments queued by RealPerformAction are always
			// DeviceUpdateArgs.
			var deviceArgs = args as DeviceUpdateArgs;

			try
			{
				//If an individual camera wasn't specified, then stop them all
				if (deviceArgs.Device == null || deviceArgs.Device.DeviceType != "urn:schemas-dranetia-com:device:Camera:1")
				{
					// A selected device that is not a camera, such as the root device itself,
					// means every camera found under the root device is stopped.
					foreach (UPnP.IDevice camera in UPnP.Common.GetDevices(deviceArgs.RenvetecDevice.Device, "urn:schemas-dranetia-com:device:Camera:1"))
						DisconnectAudioStreams(camera);
				}
				else
					DisconnectAudioStreams(deviceArgs.Device);

				// Reached only when no camera threw; the first exception ends the work for this
				// device and logs the catch message instead.
				UpdateAgent.LogInfo(args.RenvetecDevice, "Audio streams stopped successfully.");
			}
			catch (System.Exception ex)
			{
				UpdateAgent.LogError(args.RenvetecDevice, $"An error occurred while attempting to stop video streams. Error: {ex.Message}");
			}
		}

		/// <summary>
		/// Disconnects a single session by id on the camera's AudioOutput service; a new Disconnect
		/// action is built for each call.
		/// </summary>
		private static void DisconnectAudioStream(UPnP.IDevice device, string sessionId)
		{
			UPnP.IService service = device.GetService("urn:schemas-dranetia-com:service:AudioOutput:1");
			UPnP.IAction disconnect = service.AddAction("Disconnect");

			disconnect.AddArgument("sessionId", sessionId);
			disconnect.Invoke();
		}

		private void DisconnectAudioStreams(UPnP.IDevice device)
		{
			UPnP.IService service = device.GetService("urn:schemas-dranetia-com:service:AudioOutput:1");

			// Re-queries after each pass and returns only when the list comes back empty, so
			// sessions that appear meanwhile are also disconnected.
			while (true)
			{
				UPnP.IAction getActiveSessions = service.AddAction("GetActiveSessionIds");

				getActiveSessions.Invoke();

				var sessions = getActiveSessions.GetArgumentValue("sessionIds").GetXmlCollection("sessionIds", "session");

				if (sessions.Count == 0)
					return;

				foreach (string session in sessions)
				{
					StreamParameters sp = service.GetStreamParameters(session);

					// A session without a transport URL has no address to drop, but it is still
					// disconnected.
					if (!string.IsNullOrEmpty(sp.StreamSession.TransportURL))
					{
						var sessionIP = IPAddress.Parse(new Uri(sp.StreamSession.TransportURL).Host);

						_multicastManager.Drop(sessionIP);
					}

					DisconnectAudioStream(device, session);
				}
			}
		}
	}
}
