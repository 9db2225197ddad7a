/*
 * Shows one device, and the sub-devices under it, as a load-on-demand tree node. A root node
 * subscribes to its RenvetecDevice's Changed event, takes the new device object and pushes the
 * change down the subtree. On the way down, each nested node looks its device up again by UDN in
 * the root's current device tree and removes itself if the device is gone. Child nodes are built
 * from the device's Devices list only when CreateChildNodes runs. Node text and icon come from
 * UpdateNode, whose online state is read through the root node.
 */
using System;
using System.Windows.Forms;
using Renvetec.UPnP;
using SeldaVio;
using SeldaVio.Renvetec;
using IDevice = Renvetec.UPnP.IDevice;

namespace Renvetec.Controls {
	/// <summary>
	/// Tree node for one device; a root node holds the RenvetecDevice, nested nodes hold only an
	/// IDevice and reach the RenvetecDevice through their root node.
	/// </summary>
	public class DeviceNode : TreeNodeEx {

		/// <summary>
		/// Only root nodes set this; nested nodes leave it null, so other code reads it through
		/// RenvetecDevice.
		/// </summary>
		private readonly RenvetecDevice _renvetec;
		/// <summary>
		/// Replaced on each change; it turns null when a nested node's UDN is no longer found, and
		/// OnChanged then removes the node.
		/// </summary>
		private IDevice _device;
		/// <summary>
		/// Cached along with _udn; UpdateNode refreshes both only while _device is non-null, so the
		/// last known name stays as the node text.
		/// </summary>
		private string _friendlyName;
		private string _udn;
		private readonly ISmRegistrationInfo _smRegistrationInfo;

		public DeviceNode( ISmRegistrationInfo smRegistrationInfo, RenvetecDevice device ) : this( smRegistrationInfo, device, device.Device ) { }

		protected DeviceNode( ISmRegistrationInfo smRegistrationInfo, RenvetecDevice renvetec, IDevice device ) {
			HasChildren = true;
			LoadOnDemand = true;
			_renvetec = renvetec;
			_device = device;
			_smRegistrationInfo = smRegistrationInfo;
			// The placeholder child is added only when the device has sub-devices.
			if ( _device.DeviceCount > 0 )
				EnsurePlaceHolderNode();
			// Nodes made for sub-devices pass a null RenvetecDevice; they must not subscribe to
			// Changed, and UpdateNode is called by CreateChildDeviceNode after the node has a
			// parent.
			if ( _renvetec == null )
				return;
			UpdateNode();
			// Only root nodes subscribe; OnRemoved undoes it, so a removed node stops reacting to
			// device changes.
			_renvetec.Changed += OnRenvetecDeviceChange;
		}

		public static DeviceNode CreateChildDeviceNode( ISmRegistrationInfo smRegistrationInfo, DeviceNode parent, IDevice device ) {
			// UpdateNode runs only after Add, because IsOnline goes through RootDeviceNode, which
			// needs the parent link to reach the RenvetecDevice.
			var node = new DeviceNode( smRegistrationInfo, null, device );
			parent.Nodes.Add( node );
			node.UpdateNode();
			return node;
		}

		protected override void OnRemoved() {
			base.OnRemoved();
			if ( _renvetec != null )
				_renvetec.Changed -= OnRenvetecDeviceChange;
		}

		public void SelectNode() {
			if ( TreeView != null ) TreeView.SelectedNode = this;
		}

		public void SelectNode( string udn ) {
			var device = Common.GetDeviceByUDN( Device, udn );
			if ( device != null ) SelectNodeInternal( device );
		}

		/// <summary>
		/// Walks up ParentDevice from the target to the direct child of this node's device, then
		/// recurses into that child's node. With chain A→B→C and this node on A, the loop stops at
		/// B; B's node then finds C directly, and C's node selects itself. Expand comes first so
		/// the child nodes exist to search.
		/// </summary>
		private void SelectNodeInternal( IDevice device ) {
			if ( device != Device ) {
				Expand();
				var parent = device;
				while ( ( parent.ParentDevice != Device ) ) {
					parent = parent.ParentDevice;
				}
				foreach ( DeviceNode node in ChildNodes )
					if ( node.Device == parent )
						node.SelectNodeInternal( device );
			}
			else
				SelectNode();
		}

		/// <summary>
		/// Searches direct children only, not deeper levels.
		/// </summary>
		public DeviceNode FindNode( string udn )
		{
			foreach (DeviceNode node in ChildNodes)
			{
				if( node.Device.UDN == udn)
				{
					return node;
				}
			}
			return null;
		}

		/// <summary>
		/// Writes the cached Udn and FriendlyName back into the IDevice objects, recursively, so
		/// values set through those properties reach the devices.
		/// </summary>
		public void UpdateDevices() {
			_device.UDN = Udn;
			_device.FriendlyName = FriendlyName;
			foreach ( DeviceNode node in ChildNodes )
				node.UpdateDevices();
		}

		protected void OnRenvetecDeviceChange( object sender, EventArgs e ) {
			_device = _renvetec.Device;
			OnChanged();
		}

		/// <summary>
		/// Nested nodes re-resolve their device by UDN from the root's device tree. Children are
		/// copied to an array first, because a child can remove itself while the loop runs.
		/// </summary>
		protected override void OnChanged( object sender, EventArgs e ) {
			if ( Parent is DeviceNode ) {
				IDevice realDevice = null;

				if ( RenvetecDevice != null ) {
					realDevice = Common.GetDeviceByUDN( RenvetecDevice.Device, _device.UDN );
				}
				_device = realDevice;
			}

			if ( Device == null || RenvetecDevice == null ) {
				Remove();
			}
			else {
				UpdateNode();
				// Children are built here when none exist yet and the refreshed device now has
				// sub-devices.
				if ( ( Nodes.Count == 0 ) && ( _device != null ) && ( _device.DeviceCount > 0 ) ) {
					CreateChildNodes();
				}
				var children = new TreeNode[Nodes.Count];
				Nodes.CopyTo( children, 0 );
				foreach ( TreeNode child in children ) {
					if ( child is DeviceNode )
						( (DeviceNode)child ).OnChanged( sender, e );
				}
			}
		}

		/// <summary>
		/// The friendly name falls back to "" when none is registered; Text is set even when
		/// _device is null, keeping the last cached name.
		/// </summary>
		protected void UpdateNode() {
			if ( _device != null ) {
				_udn = _device.UDN;
				_friendlyName = _smRegistrationInfo.GetFriendlyName( _device, "" );
				ImageIndex = Images.GetImageIndex( _device.DeviceType, IsOnline );
			}
			Text = _friendlyName;
			SelectedImageIndex = ImageIndex;
		}
		/// <summary>
		/// Setting this changes only the cache; UpdateDevices pushes it to the device.
		/// </summary>
		public string Udn {
			get { return _udn; }
			set { _udn = value; }
		}

		public virtual string FriendlyName {
			get { return _friendlyName; }
			set {
				_friendlyName = value;
				Text = value;
			}
		}

		/// <summary>
		/// Setting runs the full change path, so on a nested node the value is replaced by the
		/// device found under the same UDN, or the node is removed.
		/// </summary>
		public IDevice Device {
			get { return _device; }
			set {
				_device = value;
				OnChanged();
			}
		}

		public RenvetecDevice RenvetecDevice {
			get { return RootDeviceNode._renvetec; }
		}

		/// <summary>
		/// Climbs Parent links and stops at the first ancestor that is not a DeviceNode.
		/// </summary>
		public DeviceNode RootDeviceNode {
			get {
				DeviceNode root = this;
				while ( ( root.Parent is DeviceNode ) ) {
					root = (DeviceNode)root.Parent;
				}
				return root;
			}
		}

		public bool IsOnline {
			get { return RenvetecDevice.IsOnline; }
			set {
				RenvetecDevice.IsOnline = value;
			}
		}

		/// <summary>
		/// Does nothing while the node is not in a TreeView; BeginUpdate/EndUpdate batch the redraw
		/// for all new children.
		/// </summary>
		protected override void CreateChildNodes() {
			base.CreateChildNodes();
			var tv = TreeView;
			if ( tv == null )
				return;

			tv.BeginUpdate();
			foreach ( var device in _device.Devices ) {
				CreateChildDeviceNode( _smRegistrationInfo, this, device );
			}
			tv.EndUpdate();
		}

		/// <summary>
		/// Empty override: the base ClearChildNodes behaviour does not run for device nodes.
		/// </summary>
		protected override void ClearChildNodes() { }

	}
}
