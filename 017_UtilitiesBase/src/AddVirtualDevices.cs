/*
 * A modal dialog that reads one IP address per text line and builds a three-level virtual device
 * tree for each address that parses. When OK is clicked, btnOk_Click calls CreateRootVirtualDevice
 * on every line and sorts the results into built devices and rejected lines. Depending on those
 * results it stops, asks the user, or adds every built root to the smart control point and closes
 * with OK. Cancel closes through CancelButton without adding anything.
 */
using System;
using System.Collections;
using System.Windows.Forms;
using Renvetec.Core;
using Renvetec.UPnP;

namespace UtilitiesBase
{
	public class AddVirtualDevices : Form
	{
		private Button btnCancel;
		private Button btnOk;
		private Label label1;
		private TextBox txtDevices;
		private readonly ISmartControlPoint _smartControlPoint;
		private readonly IUpnpFactory _factory;

		private void InitializeComponent()
		{
			label1 = new Label();
			txtDevices = new TextBox();
			btnOk = new Button();
			btnCancel = new Button();
			SuspendLayout();
			// 
			// label1
			// 
			label1.Location = new System.Drawing.Point(13, 13);
			label1.Name = "label1";
			label1.Size = new System.Drawing.Size(259, 23);
			label1.TabIndex = 0;
			label1.Text = "Enter the IP Addresses of the devices:";
			// 
			// txtDevices
			// 
			txtDevices.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			txtDevices.Location = new System.Drawing.Point(16, 39);
			txtDevices.Multiline = true;
			txtDevices.Name = "txtDevices";
			txtDevices.ScrollBars = ScrollBars.Both;
			txtDevices.Size = new System.Drawing.Size(273, 158);
			txtDevices.TabIndex = 1;
			// 
			// btnOk
			// 
			btnOk.FlatStyle = FlatStyle.System;
			btnOk.Location = new System.Drawing.Point(133, 204);
			btnOk.Name = "btnOk";
			btnOk.Size = new System.Drawing.Size(75, 23);
			btnOk.TabIndex = 2;
			btnOk.Text = "&OK";
			btnOk.Click += btnOk_Click;
			// 
			// btnCancel
			// 
			btnCancel.DialogResult = DialogResult.Cancel;
			btnCancel.FlatStyle = FlatStyle.System;
			btnCancel.Location = new System.Drawing.Point(214, 204);
			btnCancel.Name = "btnCancel";
			btnCancel.Size = new System.Drawing.Size(75, 23);
			btnCancel.TabIndex = 3;
			btnCancel.Text = "&Cancel";
			// 
			// AddVirtualDevices
			// 
			AcceptButton = btnOk;
			CancelButton = btnCancel;
			ClientSize = new System.Drawing.Size(301, 239);
			Controls.Add(btnCancel);
			Controls.Add(btnOk);
			Controls.Add(txtDevices);
			Controls.Add(label1);
			MinimizeBox = false;
			Name = "AddVirtualDevices";
			ShowInTaskbar = false;
			StartPosition = FormStartPosition.CenterParent;
			Text = "Add Virtual Devices";
			ResumeLayout(false);
			PerformLayout();
		}
		
		public AddVirtualDevices(ISmartControlPoint smartControlPoint, IUpnpFactory factory)
		{
			InitializeComponent();
			_smartControlPoint = smartControlPoint;
			_factory = factory;
		}

		private void btnOk_Click(object sender, EventArgs e)
		{
			ArrayList addedDevices = new ArrayList();
			ArrayList badAddresses = new ArrayList();
			foreach (string address in txtDevices.Lines)
			{
				IDevice device = CreateRootVirtualDevice(address);
				if (device != null)
				{
					addedDevices.Add(device);
				}
				else
				{
					badAddresses.Add(address);
				}
			}

			if (badAddresses.Count > 0)
			{
				if (addedDevices.Count == 0)
				{
					MessageBox.Show("No valid IP Addresses were entered.", "Error", 
						MessageBoxButtons.OK, MessageBoxIcon.Error); 
					return;
				}
				if (MessageBox.Show(
					string.Format("Some of the addresses were invalid. Would you like to continue anyway?{0}The following addresses were invalid:{0}{1}",
									Environment.NewLine, Utilities.Join(Environment.NewLine, badAddresses)),
									"Continue Anyway?",
									MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
					return;
			}

			foreach (IDevice device in addedDevices)
				_smartControlPoint.AddDevice(device);

			DialogResult = DialogResult.OK;
		}

		private IDevice CreateRootVirtualDevice(string ip)
		{
			System.Net.IPAddress address = null;
			if (!Utilities.TryParse(ip, ref address))
				return null;

			IDevice virtualDevice = CreateVirtualDevice(ip, "urn:schemas-upnp-org:device:Basic:1", 
				string.Format("uuid:VirtualDevice_{0}-Basic", ip));
			// Only the Basic device gets a root object, and the root's RootDevice points back to
			// it.
			virtualDevice.Root = _factory.NewRoot();
			virtualDevice.Root.RootDevice = virtualDevice;
			// The URL uses the parsed address rather than the raw line text.
			virtualDevice.Root.DeviceDescriptionUrl = new System.Uri(string.Format("http://{0}/", address));
			virtualDevice.ModelName = "VirtualDevice";
			virtualDevice.ModelNumber = "VirtualDevice";
			IDevice dranetia = CreateVirtualDevice(ip, "urn:schemas-dranetia-com:device:Dranetia:1", 
				string.Format("uuid:VirtualDevice_{0}-Dranetia", ip));
			IDevice virtualLink = CreateVirtualDevice(ip, "urn:schemas-dranetia-com:device:VirtualDevice:1", 
				string.Format("uuid:VirtualDevice_{0}-Virtual", ip));

			// Tree order: the Basic root holds the Dranetia device, which holds the VirtualDevice
			// link.
			virtualDevice.AddDevice(dranetia);
			dranetia.AddDevice(virtualLink);
			return virtualDevice;
		}

		/// <summary>
		/// The friendly name is the IP text passed in, so all three devices in a tree share it.
		/// </summary>
		private IDevice CreateVirtualDevice(string name, string deviceType, string udn)
		{
			IDevice device = _factory.NewDevice();
			device.FriendlyName = name;
			device.DeviceType = deviceType;
			device.UDN = udn;
			return device;
		}
	}
}
