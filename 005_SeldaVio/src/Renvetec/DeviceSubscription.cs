/*
 * Keeps a GENA subscription pointed at the current IService object, found by the service's device
 * UDN and service type inside an RenvetecDevice. Before each subscribe it resolves the service
 * again and, if one is found, attaches Changed and Removed handlers. Each Changed event resolves
 * the service again. A missing service or a Removed event detaches the handlers, unsubscribes and
 * raises ServiceGone, and RequestUri always comes from whichever service is current.
 */
using System;
using Renvetec.Core;
using Renvetec.Gena;
using Renvetec.UPnP;

namespace SeldaVio.Renvetec
{
	/// <summary>
	/// GENA subscription tied to one service of an RenvetecDevice, following it as the device changes
	/// and ending when it disappears.
	/// </summary>
	public class DeviceSubscription : GenaSubscription
	{
		public DeviceSubscription(RenvetecDevice device, IService service)
			: base(service.Root.RemoteEndPoint.AddressFamily)
		{
			HasService = true;
			ArgHelper.AssertNotNull(device, "device");
			ArgHelper.AssertNotNull(service, "service");

			RenvetecDevice = device;
			Service = service;
			// Joins the device UDN and the service id with a slash, for example
			// "uuid:1234/urn:upnp-org:serviceId:X".
			EventSource = string.Format("{0}/{1}", service.Device.UDN, service.ServiceId);
		}

		private void AddHandlers()
		{
			RenvetecDevice.Changed += OnDeviceChanged;
			RenvetecDevice.Removed += OnServiceGone;
		}

		private void RemoveHandlers()
		{
			RenvetecDevice.Changed -= OnDeviceChanged;
			RenvetecDevice.Removed -= OnServiceGone;
		}

		protected override void OnBeforeSubscribe()
		{
			base.OnBeforeSubscribe();

			// get updated service/actions
			OnDeviceChanged(this, System.EventArgs.Empty);

			if (!HasService)
				return;

			// Removing before adding keeps repeated subscribes from attaching the handlers twice;
			// removing a handler that is not attached does nothing.
			RemoveHandlers();
			AddHandlers();                                     
		}

		protected override void OnUnsubscribe()
		{
			base.OnUnsubscribe();
			RemoveHandlers();
		}

		public virtual void OnDeviceChanged(object sender, System.EventArgs e)
		{
			// Looks up the device by UDN within RenvetecDevice.Device, then looks up the service
			// by type; a miss at either step counts as the service being gone.
			IDevice device = Common.GetDeviceByUDN(RenvetecDevice.Device, Service.Device.UDN);
			IService service = null;
			if (device != null)
			{
				service = device.GetService(Service.ServiceType);
			}

			if (service == null)
			{
				OnServiceGone(sender, e);
			}
			else
			{
				Service = service;
				HasService = true;
			}
		}

		public virtual void OnServiceGone(object sender, System.EventArgs e)
		{
			// Handlers are detached first so that no Changed event runs during teardown, and
			// ServiceGone is raised only after unsubscribing.
			RemoveHandlers();
			HasService = false;

			Unsubscribe();
			RemoveSubscriptions();

		    // Copying the event to a local means a handler removed between the null check and the
		    // call cannot cause a NullReferenceException.
		    var serviceGone = ServiceGone;
			if (serviceGone != null)
				serviceGone(this, System.EventArgs.Empty);
		}

		public event EventHandler ServiceGone;

		/// <summary>
		/// The setter ignores its value; the URI always follows the current Service.
		/// </summary>
		public override Uri RequestUri
		{
			get { return Service.EventSubURL; }
			set { }
		}

	    public RenvetecDevice RenvetecDevice { get; private set; }

		public IService Service { get; private set; }

		public bool HasService { get; private set; }
	}
}
