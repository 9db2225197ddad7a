/*
 * Shows devices from an IDeviceList, grouped by model, with one group node per model name and one
 * DeviceNode per root device beneath it. Nothing loads until ListenForEvents is set true; that
 * subscribes to the list's CollectionChanged and rebuilds the tree. Add, remove and clear events
 * arriving on other threads are re-posted to the UI thread with BeginInvoke. While listening,
 * filter changes are throttled and then trigger a full reload on the control's thread. Devices
 * that fail the current filter are never added. ShowOnlyRootDevices makes new groups use device
 * nodes that never show sub-devices.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Renvetec.UPnP;
using SeldaVio;
using SeldaVio.Renvetec;
using IDevice=Renvetec.UPnP.IDevice;
using System.Reactive.Linq;

namespace Renvetec.Controls {
	public class RenvetecTreeView : TreeViewEx {

		private bool _isListeningForEvents;
		private bool _showRootNode;
		/// <summary>
		/// The collection group nodes go into, built on first use by RootNodes and cleared again in
		/// ReloadDevices.
		/// </summary>
		private TreeNodeCollection _rootNodes;
		private readonly IDeviceList _deviceList;
		private readonly ISmRegistrationInfo _smRegistrationInfo;
		private readonly IDeviceFilterProvider _deviceFilterProvider;
		private readonly IDisposable _filterSubscription;

		public RenvetecTreeView( IDeviceList deviceList, ISmRegistrationInfo smRegistrationInfo, IDeviceFilterProvider deviceFilterProvider ) {
			var imageList = Images.CreateImageList();
			imageList.ColorDepth = ColorDepth.Depth32Bit;
			imageList.ImageSize = new Size( 16, 16 );
			imageList.TransparentColor = Color.Transparent;
			ImageList = imageList;
			Sorted = true;

			_deviceList = deviceList;
			_smRegistrationInfo = smRegistrationInfo;
			_deviceFilterProvider = deviceFilterProvider;

		    // The Where test reads ListenForEvents when each change arrives, so changes made while
		    // not listening are dropped. Throttle emits only after 400 ms with no further change;
		    // changes at 0, 100 and 300 ms give one reload at about 700 ms. ObserveOn(this) moves
		    // that reload onto the control's UI thread.
		    _filterSubscription = _deviceFilterProvider.Changed
		        .Where( x => ListenForEvents )
		        .Throttle( TimeSpan.FromMilliseconds( 400 ) )
		        .ObserveOn( this )
		        .Subscribe( _ => ReloadDevices() );
		}

		protected override void Dispose( bool disposing ) {
			if ( disposing && _filterSubscription != null )
				_filterSubscription.Dispose();
			base.Dispose( disposing );
		}

		public IDeviceFilter DeviceFilter {
			get { return _deviceFilterProvider.DeviceFilter; }
		}

		protected TreeNodeCollection RootNodes {
			// With ShowRootNode set, the first access adds a "Devices" node and uses its children;
			// otherwise the tree's top-level Nodes.
			get { return _rootNodes ?? ( _rootNodes = _showRootNode ? Nodes.Add( "Devices" ).Nodes : Nodes ); }
		}

		[Category( "Behavior" ), DefaultValue( false )]
		public bool ShowActions { get; set; }

		[Category( "Behavior" ), DefaultValue( false )]
		public bool ShowRootNode {
			get { return _showRootNode; }
			// Throws once RootNodes has been cached, so the setting must be made before the first
			// device is added; only ReloadDevices clears that cache.
			set {
				if ( _rootNodes != null ) {
					throw new Exception( "Cannot change ShowRootNode property at runtime." );
				}
				_showRootNode = value;
			}
		}

		[Category( "Behavior" ), DefaultValue( false )]
		public bool ShowServices { get; set; }

		[Category( "Behavior" ), DefaultValue( false )]
		public bool ShowOnlyRootDevices { get; set; }

		[Browsable( false )]
		public bool ListenForEvents {
			get { return _isListeningForEvents; }
			set {
				// No-op when the value is unchanged or the control is disposed. Enabling
				// subscribes and then reloads, so the tree matches the current list; disabling
				// only unsubscribes and leaves the shown nodes as they are.
				if ( _isListeningForEvents == value || IsDisposed )
					return;

				_isListeningForEvents = value;
				if ( value ) {
					_deviceList.CollectionChanged += DeviceListOnCollectionChanged;
					ReloadDevices();
				}
				else {
					_deviceList.CollectionChanged -= DeviceListOnCollectionChanged;
				}
			}
		}

		/// <summary>
		/// Add and remove events carry a RenvetecDeviceEventArgs; other actions are ignored.
		/// </summary>
		private void DeviceListOnCollectionChanged( object sender, DeviceListNotificationEventArgs args ) {
			switch ( args.Action ) {
			case DeviceListNotificationAction.ItemAdded:
				OnDeviceAdded( sender, ( (RenvetecDeviceEventArgs)args ).RenvetecDevice );
				break;
			case DeviceListNotificationAction.ItemRemoved:
				OnDeviceRemoved( sender, ( (RenvetecDeviceEventArgs)args ).RenvetecDevice );
				break;
			case DeviceListNotificationAction.ListCleared:
				OnDeviceListCleared( sender, args );
				break;
			}
		}

		/// <summary>
		/// Rebuilds the whole tree inside one BeginUpdate/EndUpdate. The old selection is
		/// remembered first and restored afterwards: by device for a DeviceNode, by model name for
		/// a group node.
		/// </summary>
		public virtual void ReloadDevices() {
			BeginUpdate();
			TreeNode selectedNode = SelectedNode;
			while ( Nodes.Count > 0 )
				TreeNodeEx.RemoveRecursive( Nodes[ 0 ] );

			_rootNodes = null;
			foreach ( RenvetecDevice renvetec in _deviceList.GetRenvetecDevices() ) {
				AddDevice( renvetec );
			}

			if ( selectedNode is DeviceNode )
				SetSelectedDevice( ( selectedNode as DeviceNode ).Device );
			else if ( selectedNode is DeviceGroupNode ) {
				var groupNode = GetGroupNode( ( selectedNode as DeviceGroupNode ).ModelName );
				SelectedNode = groupNode;
			}
			EndUpdate();
		}

		protected virtual void OnDeviceListCleared( object sender, EventArgs e ) {
			// Events before the handle exists or after disposal are dropped, because BeginInvoke
			// needs a live handle. The same guard is used by the remove and add handlers.
			if ( !IsHandleCreated || IsDisposed )
				return;

			if ( InvokeRequired ) {
				BeginInvoke( new EventHandler( OnDeviceListCleared ), sender, e );
			}
			else
				ReloadDevices();
		}

		protected virtual void OnDeviceRemoved( object sender, RenvetecDevice device ) {
			if ( !IsHandleCreated || IsDisposed )
				return;

			if ( InvokeRequired ) {
				BeginInvoke( new Action<object, RenvetecDevice>( OnDeviceRemoved ), sender, device );
			}
			else
				RemoveDevice( device );
		}

		protected virtual void OnDeviceAdded( object sender, RenvetecDevice device ) {
			// The filter is checked here on the calling thread and again in AddDevice.
			if ( !IsHandleCreated || IsDisposed || !DeviceFilter.IsMatch( device ) )
				return;

			if ( InvokeRequired ) {
				BeginInvoke( new Action<object, RenvetecDevice>( OnDeviceAdded ), sender, device );
			}
			else
				AddDevice( device );
		}

		public void AddDevice( RenvetecDevice device ) {
			if ( device.Device != null && DeviceFilter.IsMatch( device ) ) {
				AddGroup( device.Model ).AddDevice( device );
			}
		}

		/// <summary>
		/// Returns the existing group for the model name or creates one. ShowOnlyRootDevices is
		/// read only when a group is created, so changing it later affects only new groups.
		/// </summary>
		public DeviceGroupNode AddGroup( string modelName ) {
			DeviceGroupNode node = GetGroupNode( modelName );
			if ( node == null ) {
				if ( ShowOnlyRootDevices ) node = new ChildlessDeviceGroupNode( _smRegistrationInfo, modelName );
				else node = new DeviceGroupNode( _smRegistrationInfo, modelName );

				RootNodes.Add( node );
			}

			return node;
		}

		public DeviceNode GetDeviceNode( RenvetecDevice device ) {
			var group = GetGroupNode( device );
			return GetDeviceNode( group, device );
		}

		/// <summary>
		/// Matches by the UDN of the root of the device's tree, because group children hold root
		/// devices only.
		/// </summary>
		public DeviceNode GetDeviceNode( DeviceGroupNode group, RenvetecDevice device ) {
			if ( device == null || device.Device == null )
				return null;
			IDevice dev = device.Device.Root.RootDevice;
			return GetDeviceNode( group, dev.UDN );
		}

		public DeviceNode GetDeviceNode( DeviceGroupNode group, string udn ) {
			if ( group == null )
				return null;
			foreach ( DeviceNode node in group.ChildNodes ) {
				if ( node.Device != null && node.Device.UDN == udn )
					return node;
			}
			return null;
		}

		public DeviceGroupNode GetGroupNode( RenvetecDevice device ) {
			return GetGroupNode( device.Model );
		}

		public DeviceGroupNode GetGroupNode( string modelName ) {
			// Every node in RootNodes must be a DeviceGroupNode, since the foreach casts each one.
			foreach ( DeviceGroupNode node in RootNodes ) {
				if ( node.ModelName == modelName )
					return node;
			}
			return null;
		}

		/// <summary>
		/// A group is removed as soon as its last device goes; an unknown model does nothing.
		/// </summary>
		public void RemoveDevice( RenvetecDevice device ) {
			DeviceGroupNode group = GetGroupNode( device );
			if ( group == null ) return;


			group.RemoveDevice( device );

			if ( group.DeviceCount == 0 ) {
				group.Remove();
			}
		}

		/// <summary>
		/// A root device is selected directly. A sub-device expands its root device's node and
		/// selects down by UDN. AfterSelect fires with a null node only when no root device node
		/// was found. Once the root node is found, selected stays set even if the sub-device UDN is
		/// missing under it.
		/// </summary>
		public void SetSelectedDevice( IDevice device ) {
			DeviceGroupNode group = GetGroupNode( device.ModelName );
			DeviceNode selected = null;
			if ( group != null ) {
				group.Expand();
				if ( device.Root.RootDevice == device ) {
					selected = group.GetDeviceNode( device.UDN );
					if ( selected != null )
						selected.SelectNode();
				}
				else {
					selected = group.GetDeviceNode( device.Root.RootDevice.UDN );
					if ( selected != null ) {
						selected.Expand();
						selected.SelectNode( device.UDN );
					}
				}
			}
			if ( selected == null )
				OnAfterSelect( new TreeViewEventArgs( null, TreeViewAction.Unknown ) );
		}

		#region Nested type: ChildlessDeviceGroupNode

		/// <summary>
		/// Group used when ShowOnlyRootDevices is set; its device nodes never load children.
		/// </summary>
		private class ChildlessDeviceGroupNode : DeviceGroupNode {

			public ChildlessDeviceGroupNode( ISmRegistrationInfo smRegistrationInfo, string modelName ) : base( smRegistrationInfo, modelName ) { }

			protected override DeviceNode NewDeviceNode( RenvetecDevice device ) {
				return new ChildlessDeviceNode( SMRegistrationInfo, device );
			}
		}

		#endregion

		#region Nested type: ChildlessDeviceNode

		/// <summary>
		/// The base constructor calls EnsurePlaceHolderNode, and the empty override below runs
		/// there. So no placeholder is added, even for devices with sub-devices, and HasChildren is
		/// then set back to false.
		/// </summary>
		private class ChildlessDeviceNode : DeviceNode {

			public ChildlessDeviceNode( ISmRegistrationInfo smRegistrationInfo, RenvetecDevice device ) : base( smRegistrationInfo, device ) {
				HasChildren = false;
			}

			protected override void EnsurePlaceHolderNode() { }

			protected override void CreateChildNodes() { }
		}

		#endregion
	}
}
