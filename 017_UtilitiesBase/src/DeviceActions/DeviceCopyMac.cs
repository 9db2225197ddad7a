/*
 * Copies one property of each selected device to the clipboard as text, one value per line. The
 * three actions differ only in their menu name and in whether they read the MAC, the UDN or the
 * description URL.
 */
using System;
using System.Text;
using Renvetec.Core;
using SeldaVio.Renvetec;

namespace UtilitiesBase.DeviceActions
{
	public class DeviceCopyMac : CopyToClipboardAction
	{

		public override string Name
		{
			get
			{
				return "MAC Addresses";
			}
		}

		protected override void RealPerformAction(DevicePair[] devices)
		{
			StringBuilder builder = new StringBuilder();

			foreach (DevicePair pair in devices)
			{
				builder.Append(pair.RenvetecDevice.Mac);
				// Every value is followed by a newline, so cutting one newline's length afterwards
				// drops only the trailing one; two MACs give the first MAC, a newline, then the
				// second MAC. This relies on at least one device being passed in.
				builder.Append(Environment.NewLine);				
			}

			//Remove the last newline
			builder.Length -= Environment.NewLine.Length;

			// SetDataObject places the joined string on the clipboard as plain text.
			System.Windows.Forms.Clipboard.SetDataObject(builder.ToString());
		}
	}

	public class DeviceCopyUdn : CopyToClipboardAction
	{

		public override string Name
		{
			get
			{
				return "UDNs";
			}
		}

		protected override void RealPerformAction(DevicePair[] devices)
		{
			StringBuilder builder = new StringBuilder();

			foreach (DevicePair pair in devices)
			{
				builder.Append(pair.RenvetecDevice.UDN);
				builder.Append(Environment.NewLine);
			}

			//Remove the last newline
			builder.Length -= Environment.NewLine.Length;

			System.Windows.Forms.Clipboard.SetDataObject(builder.ToString());
		}
	}

	public class DeviceCopyUrl : CopyToClipboardAction
	{

		public override string Name
		{
			get
			{
				return "URLs";
			}
		}

		protected override void RealPerformAction(DevicePair[] devices)
		{
			StringBuilder builder = new StringBuilder();

			foreach (DevicePair pair in devices)
			{
				builder.Append(pair.RenvetecDevice.DescriptionURL);
				builder.Append(Environment.NewLine);
			}

			//Remove the last newline
			builder.Length -= Environment.NewLine.Length;

			System.Windows.Forms.Clipboard.SetDataObject(builder.ToString());
		}
	}
}
