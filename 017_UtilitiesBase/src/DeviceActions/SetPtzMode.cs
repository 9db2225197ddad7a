/*
 * Reads and writes the PTZ camera type, control mode and camera address on cameras, and the serial
 * baud rate on encoders, through one shared dialog. RealPerformAction seeds the dialog with
 * defaults and packs them into an object array. It then runs GetPtzMode on the first selected
 * device, which overwrites entries of that same array from the device's first encoder and first
 * camera. The dialog shows those values. On OK, a new array is queued for every selected device,
 * and UpdatePtzMode writes it to all of their encoders and cameras. The array order is fixed:
 * type, mode, address, baud rate.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Linq;
using Renvetec.Core;
using SeldaVio;
using SeldaVio.Renvetec;
using UPnP = Renvetec.UPnP;

namespace UtilitiesBase.DeviceActions
{
	public class SetPtzMode : DeviceMacro
	{
		private readonly ISmAttributes _smAttributes;

		public SetPtzMode(IUpdateAgent updateAgent, ISmAttributes smAttributes)
			: base(updateAgent)
		{
			_smAttributes = smAttributes;
		}

		public override string Name
		{
			get { return "Set PTZ Mode..."; }
		}

		/// <summary>
		/// Reuses one dialog owned by the main window, creating and registering it on first use.
		/// </summary>
		public PTZModeDialog PTZModeDialog
		{
			get
			{
				var dialog = MainWindow.GetOwnedForm(typeof(PTZModeDialog)) as PTZModeDialog;

				if (dialog == null)
				{
					dialog = new PTZModeDialog();
					MainWindow.AddOwnedForm(dialog);
				}

				return dialog;
			}
		}

		public override bool CanPerform(DevicePair device)
		{
			// A pair with neither a sub-device nor a root device cannot be acted on.
			var rootDevice = device.Device ?? device.RenvetecDevice.Device;

			if (rootDevice == null)
				return false;

			List<UPnP.IDevice> cameras = UPnP.Common.GetDevices(rootDevice, "urn:schemas-dranetia-com:device:Camera:1");

			return cameras.Count > 0;
		}

		protected override void RealPerformAction(DevicePair[] devices)
		{
			// Defaults that stay in effect for any value GetPtzMode cannot read from the device.
			PTZModeDialog.PTZMode = PTZModeDialog.PTZModes.Disabled;
			PTZModeDialog.PTZType = PTZModeDialog.PTZTypes.Fixed;
			PTZModeDialog.Address = 1;
			PTZModeDialog.BaudRate = 2400;

			// GetPtzMode fills this array in place; that is how its results come back here.
			object[] data = new object[] { PTZModeDialog.PTZType, PTZModeDialog.PTZMode, PTZModeDialog.Address, PTZModeDialog.BaudRate };
			var args = new DeviceUpdateArgs(devices[0].RenvetecDevice, devices[0].Device, data);

			UpdateAgent.AddUpdate(args);

			MainWindow.UpdateDialog.Message = "Getting PTZ information for selected devices...";
			MainWindow.StartUpdate(GetPtzMode);

			// Read back after StartUpdate returns, so any values found on the device replace the
			// defaults.
			PTZModeDialog.PTZType = (PTZModeDialog.PTZTypes)data[0];
			PTZModeDialog.PTZMode = (PTZModeDialog.PTZModes)data[1];
			PTZModeDialog.Address = (int)data[2];
			PTZModeDialog.BaudRate = (int)data[3];

			if (PTZModeDialog.ShowDialog(MainWindow) == DialogResult.OK)
			{
				// One array is shared by every queued argument; UpdatePtzMode only reads it.
				data = new object[] { PTZModeDialog.PTZType, PTZModeDialog.PTZMode, PTZModeDialog.Address, PTZModeDialog.BaudRate };

				foreach (var device in devices)
				{
					args = new DeviceUpdateArgs(device.RenvetecDevice, device.Device, data);

					UpdateAgent.AddUpdate(args);
				}

				MainWindow.UpdateDialog.Message = "Setting PTZ mode on selected devices...";
				MainWindow.StartUpdate(UpdatePtzMode);
			}
		}

		/// <summary>
		/// Maps the mode to the coaxMode value: Coaxitron gives 1, ExtendedCoaxitron gives 2, and
		/// any other mode gives 0.
		/// </summary>
		private static int GetCoaxMode(PTZModeDialog.PTZModes mode)
		{
			if (mode == PTZModeDialog.PTZModes.Coaxitron)
				return 1;

			if (mode == PTZModeDialog.PTZModes.ExtendedCoaxitron)
				return 2;

			return 0;
		}

		private void GetPtzMode(UpdateArgs args)
		{
			var deviceArgs = args as DeviceUpdateArgs;
			UPnP.IDevice device = deviceArgs.Device ?? deviceArgs.RenvetecDevice.Device;
			var data = args.Data as object[];

			if (device == null)
				return;

			// The break at the end means only the first encoder is read, whether or not its baud
			// rate parsed.
			foreach (UPnP.IDevice encoder in UPnP.Common.GetDevices(device, "urn:schemas-dranetia-com:device:Encoder:1"))
			{
				try
				{
					string encoderXml = encoder.GetEncoderConfiguration();
					var xmlDoc = new XmlDocument();
					xmlDoc.LoadXml(encoderXml);
					string innerText = xmlDoc.GetNodeInnerText("//serial/bps");
					int temp;

					// A missing or non-numeric bps value keeps the previous baud rate, 2400 by
					// default.
					if (int.TryParse(innerText, out temp))
						data[3] = temp;
				}
				catch (UPnP.SoapException) { }
				catch (XmlException) { }

				break;
			}

			foreach (UPnP.IDevice camera in UPnP.Common.GetDevices(device, "urn:schemas-dranetia-com:device:Camera:1"))
			{
				try
				{
					string cameraXml = camera.GetCameraConfiguration();
					var cameraDocument = new XmlDocument();
					cameraDocument.LoadXml(cameraXml);
					string innerText = cameraDocument.GetNodeInnerText("//cameraType");

					// Fixed, Disabled and 0 are passed as fallbacks for values that do not parse.
					data[0] = Utilities.TryParse(innerText, typeof(PTZModeDialog.PTZTypes), PTZModeDialog.PTZTypes.Fixed);

					innerText = cameraDocument.GetNodeInnerText("//controlMode");
					data[1] = Utilities.TryParse(innerText, typeof(PTZModeDialog.PTZModes), PTZModeDialog.PTZModes.Disabled);

					innerText = cameraDocument.GetNodeInnerText("//cameraAddress");
					data[2] = Utilities.TryParse(innerText, 0);

					// The distinguisher flags override cameraType, checked in the order dome, ptz,
					// fixed; for example, cameraType Fixed with dome set to "1" yields Dome.
					if (cameraDocument.GetNodeInnerText("//distinguishers/dome") == "1")
						data[0] = PTZModeDialog.PTZTypes.Dome;
					else if (cameraDocument.GetNodeInnerText("//distinguishers/ptz") == "1")
						data[0] = PTZModeDialog.PTZTypes.PTZ;
					else if (cameraDocument.GetNodeInnerText("//distinguishers/fixed") == "1")
						data[0] = PTZModeDialog.PTZTypes.Fixed;
				}
				catch (UPnP.SoapException es)
				{
					UpdateAgent.LogError(args.RenvetecDevice, es,
						$"Failed to update PTZ Mode for camera '{_smAttributes.GetFriendlyName(camera)}' with UDN '{camera.UDN}'.");
				}
				catch (XmlException ex)
				{
					UpdateAgent.LogError(args.RenvetecDevice, ex,
						$"Failed to update PTZ Mode for camera '{_smAttributes.GetFriendlyName(camera)}' with UDN '{camera.UDN}'.");
				}

				// Only the first camera is read; a failure is logged and its entries keep their
				// earlier values.
				break;
			}
		}

		private void UpdatePtzMode(UpdateArgs args)
		{
			var deviceArgs = args as DeviceUpdateArgs;
			UPnP.IDevice device = deviceArgs.Device ?? deviceArgs.RenvetecDevice.Device;
			var data = args.Data as object[];
			// Casts rely on the fixed array order built in RealPerformAction.
			var ptzType = (PTZModeDialog.PTZTypes)data[0];
			var ptzMode = (PTZModeDialog.PTZModes)data[1];
			int address = (int)data[2];
			int baudRate = (int)data[3];

			if (device == null)
				return;

			// Every encoder gets the same baud rate; a failure on one is logged and the loop
			// continues with the next.
			foreach (UPnP.IDevice encoder in UPnP.Common.GetDevices(device, "urn:schemas-dranetia-com:device:Encoder:1"))
			{
				try
				{
					string encoderXml = encoder.GetEncoderConfiguration();
					var xmlDoc = new XmlDocument();
					xmlDoc.LoadXml(encoderXml);
					xmlDoc.SetNodeInnerText("//serial/bps", baudRate.ToString());

					encoder.SetEncoderConfiguration(xmlDoc.OuterXml);
				}
				catch (UPnP.SoapException es)
				{
					UpdateAgent.LogError(args.RenvetecDevice, es,
						$"Failed to update baud rate for encoder '{_smAttributes.GetFriendlyName(encoder)}' with UDN '{encoder.UDN}'.");
				}
				catch (XmlException ex)
				{
					UpdateAgent.LogError(args.RenvetecDevice, ex,
						$"Failed to update baud rate for encoder '{_smAttributes.GetFriendlyName(encoder)}' with UDN '{encoder.UDN}'.");
				}
			}

			foreach (UPnP.IDevice camera in UPnP.Common.GetDevices(device, "urn:schemas-dranetia-com:device:Camera:1"))
			{
				try
				{
					string cameraXml = camera.GetCameraConfiguration();
					// Parsed as an XDocument so that SetNodeInnerText can update every element
					// with a given name.
					var cameraDocument = XDocument.Parse(cameraXml);

					// Enum values are written as their integer values, and the coax mode is
					// derived from the control mode.
					SetNodeInnerText(cameraDocument, "coaxMode", GetCoaxMode(ptzMode).ToString());
					SetNodeInnerText(cameraDocument, "cameraType", ((int)ptzType).ToString());
					SetNodeInnerText(cameraDocument, "controlMode", ((int)ptzMode).ToString());
					SetNodeInnerText(cameraDocument, "cameraAddress", address.ToString());

					// Only the first distinguishers element is changed; if none exists, no flags
					// are written.
					XElement distinguishersElement = cameraDocument.Descendants("distinguishers").FirstOrDefault();

					if (distinguishersElement != null)
					{
						// Each flag is 1 only when it matches ptzType, so at most one of dome, ptz
						// and fixed is 1.
						SetDistinguisherValue(distinguishersElement, "dome", (ptzType == PTZModeDialog.PTZTypes.Dome ? 1 : 0).ToString());
						SetDistinguisherValue(distinguishersElement, "ptz", (ptzType == PTZModeDialog.PTZTypes.PTZ ? 1 : 0).ToString());
						SetDistinguisherValue(distinguishersElement, "fixed", (ptzType == PTZModeDialog.PTZTypes.Fixed ? 1 : 0).ToString());
					}

					camera.SetCameraConfiguration(cameraDocument.ToString());
				}
				catch (UPnP.SoapException es)
				{
					UpdateAgent.LogError(args.RenvetecDevice, es,
						$"Failed to update PTZ Mode for camera '{_smAttributes.GetFriendlyName(camera)}' with UDN '{camera.UDN}'.");
				}
				catch (XmlException ex)
				{
					UpdateAgent.LogError(args.RenvetecDevice, ex,
						$"Failed to update PTZ Mode for camera '{_smAttributes.GetFriendlyName(camera)}' with UDN '{camera.UDN}'.");
				}
			}
		}

		/// <summary>
		/// Sets the first direct child with this name, adding the child when it is absent.
		/// </summary>
		private static void SetDistinguisherValue(XContainer distinguishersElement, string name, string value)
		{
			IEnumerable<XElement> existingValues = distinguishersElement.Elements();
			XElement element = existingValues.FirstOrDefault(e => e.Name == name);

			if (element == null)
			{
				element = new XElement(name);
				distinguishersElement.Add(element);
			}

			element.Value = value;
		}

		/// <summary>
		/// Sets every descendant with this name; when there is none, nothing is added, unlike
		/// SetDistinguisherValue.
		/// </summary>
		private static void SetNodeInnerText(XContainer doc, string element, string text)
		{
			foreach (XElement descendant in doc.Descendants(element))
				descendant.Value = text;
		}
	}
}
