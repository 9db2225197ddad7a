/*
 * Keeps one GENA subscription per service, shared by every handler registered for that service and
 * keyed by device UDN and service id. Adding the first subscription starts a renewal loop on a
 * single-job queue that renews each subscription at three quarters of its interval and sleeps on
 * the table's monitor in between; adding or removing entries pulses that monitor so the loop
 * recomputes its deadline. A failed renewal moves the subscription into a second table, which a
 * thread-pool loop retries about once a minute until it empties. When the lock on the subscription
 * table and the lock on the failed table are both held, the subscription table's lock is taken
 * first.
 */
using System;
using System.Collections;
using System.Threading;
using System.Net;

using Renvetec.Core;
using Renvetec.Gena;
using Renvetec.Net;
using Renvetec.Threading;
using Renvetec.UPnP;

namespace SeldaVio.Renvetec
{
	public class EventSubscriber : IDisposable
	{
		/// <summary>
		/// The network's addresses go into the callback URLs sent with each subscription.
		/// </summary>
		public EventSubscriber( INetworkInfo networkInfo )
		{
			_networkInfo = networkInfo;
		}

		/// <summary>
		/// CreateSubscription copies this value into each new subscription, so a subscription keeps
		/// the listener present when it was created.
		/// </summary>
		protected			GenaCallback	Callback
		{
			get { return _callback;		}
			set { _callback = value;	}
		}

		#region Search Methods

		public virtual bool	HasSubscription( IService service )
		{
			lock ( _subscriptions.SyncRoot )
			{
				// The lock makes the lookup and the null check one step with respect to Subscribe
				// and Unsubscribe.
				return ( GetSubscription( service ) != null );
			}
		}
		public virtual bool	HasSubscription( IService service, GenaEventHandler handler )
		{
			lock ( _subscriptions.SyncRoot )
			{
				DeviceSubscription sub = GetSubscription( service );
				return ( sub != null && sub.HasHandler( handler ) );
			}
		}

		#endregion

		#region Register Methods

		public virtual void	Subscribe( RenvetecDevice device, IService service, GenaEventHandler handler )
		{
			DeviceSubscription sub;
			// Holding the lock across lookup, creation and handler registration means two callers
			// subscribing to the same service at once end up sharing one subscription.
			lock ( _subscriptions.SyncRoot )
			{
				// get existing subscription or create new one for handler
				sub = GetSubscription( service );
				if ( sub == null )
				{
					sub = CreateSubscription( device, service );
					AddSubscription( sub );
				}

				// register our desired callback for callback
				sub.EventReceived += handler;
			}
		}
		public virtual void	Unsubscribe( IService service, GenaEventHandler handler )
		{
			DeviceSubscription	sub		= null;
			bool				removed	= false;

			// Without a device there is no key to look the subscription up by.
			if ( service == null || service.Device == null )
				return;

			lock ( _subscriptions.SyncRoot )
			{
				sub = GetSubscription( service );
				if ( sub != null )
				{
					// unregister our callback
					sub.EventReceived -= handler;

					// stop the subscription thread if this was the
					// last callback being sent notifications
					if ( sub.SubscriberCount == 0 )
					{
						RemoveSubscription( sub );
						removed = true;
					}
				}
			}

			// Only a caller that actually removed the subscription waits, and it waits outside the
			// lock so other callers are not blocked.
			if ( !removed )
				return;

			// if this subscription is in the middle of subscribing,
			// we need to wait for that to complete before continuing
			while ( sub.IsSubscribed )
				Thread.Sleep( 100 );
		}
		public void			UnsubscribeAll( GenaEventHandler handler )
		{
			// Subscriptions to drop are gathered first because removing entries from the table
			// while enumerating its Values would throw.
			ArrayList removed = new ArrayList();
			DeviceSubscription sub;

			lock ( _subscriptions.SyncRoot )
			{
				// unregister the callback for all subscriptions
				// remove subscription if this was the last one
				foreach( object o in _subscriptions.Values )
				{
					sub = (DeviceSubscription)o;
					if ( !sub.HasHandler( handler ) )
						continue;

					sub.EventReceived -= handler;
					if ( sub.SubscriberCount == 0 )
						removed.Add( sub );
				}

				// Unlike Unsubscribe, this does not wait for the queued unsubscribes to finish.
				foreach ( object o in removed )
				{
					sub = (DeviceSubscription)o;
					RemoveSubscription( sub );
				}
			}
		}

		#endregion

		#region Utility Methods

		protected virtual string			GetKey( IService service )
		{
			// For example UDN "uuid:1" and service id "svc" give the key "uuid:1/svc"; both tables
			// use this key.
			return service.Device.UDN + "/" + service.ServiceId;
		}
		protected virtual string			GetKey( DeviceSubscription sub )
		{
			return GetKey( sub.Service );
		}

		protected virtual void			OnSubscriptionServiceGone( object sender, System.EventArgs e )
		{
			lock ( _subscriptions.SyncRoot )
			{
				// Drops the sender's entry from the table under its lock.
				_subscriptions.Remove( GetKey( sender as DeviceSubscription ) );
			}
		}
		protected virtual DeviceSubscription	GetSubscription( IService service )
		{
			if ( service == null || service.Device == null )
				return null;

			lock ( _subscriptions.SyncRoot )
			{
				// Returns null when no subscription exists for the key, since the Hashtable
				// indexer returns null for missing keys.
				return (DeviceSubscription)_subscriptions[ GetKey( service ) ];
			}
		}

		protected void					AddFailedSubscription( DeviceSubscription sub )
		{
			lock ( _failedSubs.SyncRoot )
			{
				// Re-adding an existing key replaces the entry rather than adding another one.
				_failedSubs[ GetKey( sub ) ] = sub;

				// first failured subscription added - start failed thread
				if ( _failedSubs.Count != 1 )
					return;
				_failedThread.CancelAll();
				ThreadPool.QueueUserWorkItem( new WaitCallback( RunFailedThread ) );
			}
		}	
		protected void					RemoveFailedSubscription( DeviceSubscription sub )
		{
			lock ( _failedSubs.SyncRoot )
			{
				_failedSubs.Remove( GetKey( sub ) );
				// Wakes RunFailedThread from its wait so it rechecks the table and exits once it
				// is empty.
				Monitor.PulseAll( _failedSubs.SyncRoot );
				if ( _failedSubs.Count == 0 )
				{
					_failedThread.CancelAll();
				}
			}

			lock ( _subscriptions )
				Monitor.PulseAll( _subscriptions );
		}

		protected virtual DeviceSubscription	CreateSubscription( RenvetecDevice device, IService service )
		{
			DeviceSubscription result = new DeviceSubscription( device, service );
			result.Callback = Callback;
			// With 900 seconds the renewal loop renews this subscription 675 seconds after its
			// last renewal.
			result.RenewInterval = TimeSpan.FromSeconds( 900 );

			return result;
		}
		protected void					AddSubscription( DeviceSubscription sub )
		{
			lock ( _subscriptions.SyncRoot )
			{
				_subscriptions[ GetKey( sub ) ] = sub;

				// Wakes the renewal loop so it includes the new subscription when it computes its
				// next deadline.
				Monitor.PulseAll( _subscriptions.SyncRoot );

				// first subscription added - start device thread
				if ( _subscriptions.Count != 1 )
					return;
				_renewalThread.CancelAll();
				_renewalThread.AddJob( new WaitCallback( RunRenewalThread ) );
			}
		}
		protected void					RemoveSubscription( DeviceSubscription sub )
		{
			lock ( _subscriptions.SyncRoot )
			{
				// Removing from the failed table first keeps the retry loop from renewing a
				// subscription that is going away.
				RemoveFailedSubscription( sub );

				_subscriptions.Remove( GetKey( sub ) );
				Monitor.PulseAll( _subscriptions.SyncRoot );
				
				// Emptying the table also makes RunRenewalThread return at its next check.
				if ( _subscriptions.Count == 0 )
				{
					_renewalThread.CancelAll();
				}

				// if subscription hasn't unsubscribed yet, spawn a thread to do it
				if ( sub.IsSubscribed )
					ThreadPool.QueueUserWorkItem( new WaitCallback( UnubscribeCallback ), sub );
			}
		}
		protected virtual void			UnubscribeCallback( object data )
		{
			DeviceSubscription sub = data as DeviceSubscription;
			sub.Unsubscribe();
		}
		protected void					ClearSubscriptions()
		{
			lock ( _subscriptions.SyncRoot )
			{
				// A snapshot array is needed because RemoveSubscription removes entries from the
				// table being enumerated.
				foreach ( DeviceSubscription sub in Utilities.ToArray( _subscriptions.Values, typeof(DeviceSubscription) ) )
				{
					RemoveSubscription( sub );
				}
			}
		}


		#endregion

		#region Thread Methods

		private void GetNextRenewalSubscription( out DeviceSubscription subscription, out DateTime nextRenewal )
		{
			subscription = null;
			nextRenewal = DateTime.MaxValue;

			DateTime now;
			double total;
			DateTime next;

			// The subscription lock is taken before the failed-table lock, the same order
			// RemoveSubscription uses.
			lock ( _subscriptions.SyncRoot )
			{
				now = DateTime.Now;
				foreach( DeviceSubscription sub in _subscriptions.Values )
				{
					lock ( _failedSubs.SyncRoot )
					{
						// skip failed subscriptions as they'll be handled by the failed thread
						if ( _failedSubs.ContainsKey( GetKey( sub ) ) )
							continue;

						// Renewal is due at three quarters of the interval, at least 1 second: an
						// interval of 900 s gives 675 s, so a subscription last renewed at time t
						// is due at t + 675 s.
						total = sub.RenewInterval.TotalSeconds / 4.0 * 3.0;
						if ( total < 1 ) total = 1;
						next = sub.LastRenewal.AddSeconds( total );
						// An overdue subscription is returned at once; otherwise the loop keeps
						// the earliest deadline, and with no candidates the result stays null and
						// DateTime.MaxValue.
						if ( next < now )
						{
							subscription = sub;
							nextRenewal = next;
							break;
						}
						if ( next >= nextRenewal )
							continue;
						nextRenewal = next;
						subscription = sub;
					}
				}
			}
		}

		private void RunRenewalThread( object data )
		{
			int timeout;
			DateTime next;
			DeviceSubscription subscription;

			while ( true )
			{
				next = DateTime.Now;
				subscription = null;

				lock ( _subscriptions.SyncRoot )
				{
					// An empty table ends the job, which AddSubscription queues again when the
					// next subscription arrives.
					if ( _subscriptions.Count == 0 )
						return;

					GetNextRenewalSubscription( out subscription, out next );
				}

				// renew subscription right now if needed
				if ( next <= DateTime.Now )
				{
					if ( !subscription.SubscribeOrRenew() )
					{
						// Once in the failed table the subscription is skipped by
						// GetNextRenewalSubscription and left to RunFailedThread.
						AddFailedSubscription( subscription );
					}
				}

				// else, just wait until the device timeout
				else
				{
					lock ( _subscriptions.SyncRoot )
					{
						if ( next == DateTime.MaxValue )
						{
							// With nothing to renew, the loop checks again after 60 seconds or
							// when AddSubscription or RemoveSubscription pulses the monitor.
							Monitor.Wait( _subscriptions.SyncRoot, 60000 );
						}
						else
						{
							timeout = (int)next.Subtract( DateTime.Now ).TotalMilliseconds;
							// A deadline that passed while computing still waits at least 1 ms
							// before the loop recomputes it.
							if ( timeout < 1 ) timeout = 1;
							Monitor.Wait( _subscriptions.SyncRoot, timeout );
						}
					}
				}
			}
		}
		private void RunFailedThread( object data )
		{
			while ( true )
			{
				DateTime wakeup = DateTime.Now.AddSeconds( 60 );
				DeviceSubscription[] subscriptions = null;

				lock ( _failedSubs.SyncRoot )
				{
					// Retries work on a snapshot so the table lock is not held during network
					// calls.
					subscriptions = (DeviceSubscription[])Utilities.ToArray( _failedSubs.Values, typeof(DeviceSubscription) );
				}


				foreach ( DeviceSubscription sub in subscriptions )
				{
					lock ( _failedSubs.SyncRoot )
					{
						if ( _failedSubs.Count == 0 )
							return;
						// Entries removed since the snapshot was taken are skipped.
						if ( !_failedSubs.ContainsKey( GetKey( sub ) ) )
							continue;
					}

					if ( sub.SubscriberCount == 0 )
						RemoveSubscription( sub );

					if ( sub.SubscribeOrRenew() )
						RemoveFailedSubscription( sub );
				}

				// Each pass sleeps out the rest of a 60-second window, at least 1 second: if
				// retries took 5 s, the wait is about 55 s.
				int sleep = (int)wakeup.Subtract( DateTime.Now ).TotalMilliseconds;
				if ( sleep < 1000 )	sleep = 1000;

				lock ( _failedSubs.SyncRoot )
				{
					// Checking emptiness under the same lock as the wait means a removal that
					// empties the table ends the loop instead of being missed.
					if ( _failedSubs.Count == 0 )
						break;
					Monitor.Wait( _failedSubs.SyncRoot, sleep );
				}
			}
		}

		#endregion

		#region Properties

		public bool							IsListening
		{
			get 
			{
				// The lock keeps this read consistent with StartListening and StopListening
				// changing _callback.
				lock (_syncLock)
				    return _callback != null;
			}
		}

		protected readonly		object		_syncLock			= new object();

		private					GenaCallback	_callback;
		private readonly		INetworkInfo	_networkInfo;
		private readonly 		Hashtable	_failedSubs			= new Hashtable();
		private readonly		JobQueue	_failedThread		= new JobQueue("EventSubscriberFailureThread",1,false);
		private readonly		JobQueue	_renewalThread		= new JobQueue("EventSubscriberRenewalThread",1,false);
		private readonly		Hashtable	_subscriptions		= new Hashtable();

		#endregion	

		#region Listen

		/// <summary>
		/// Does nothing if a listener already exists; a failed start leaves _callback null, so
		/// IsListening stays false and a later call tries again.
		/// </summary>
		public virtual void StartListening()
		{
			lock (_syncLock)
			{
				if (_callback != null)
					return;

				try
				{
					// Port 0 lets the operating system pick a free port on all local addresses.
					_callback = new GenaTcpCallback( new IPEndPoint(IPAddress.Any,0), _networkInfo );
					_callback.StartListening();
				}
				catch(System.Net.Sockets.SocketException e)
				{
					ErrorLog.WriteEntry("Failed to start GENA client.", e);

					// stop listening if listener created, but failed to start
					if (_callback != null)
					{
						_callback.Dispose();
						_callback = null;
					}
				}

				if (_callback == null)
				    ErrorLog.WriteEntry("Failed to start SubscriptionList.");
			}
		}

		/// <summary>
		/// Safe to call when not listening; subscriptions created earlier still hold the listener
		/// they copied.
		/// </summary>
		public virtual void StopListening()
		{
			lock (_syncLock)
			{
				if (_callback == null)
					return;

				_callback.StopListening();
				_callback.Dispose();
				_callback = null;
			}
		}

		#endregion

		#region Subscriptions

		public GenaSubscription[] Subscriptions
		{
			get
			{
				// The returned array is a snapshot, so later subscribes and unsubscribes do not
				// change it.
				lock(_subscriptions.SyncRoot)
					return (GenaSubscription[])Utilities.ToArray(_subscriptions.Values, typeof(GenaSubscription));
			}
		}

        #endregion

		#region IDisposable Members

		public void Dispose()
		{
			Dispose( true );
		}
		/// <summary>
		/// Subscriptions are cleared before the listener stops; a false argument does nothing.
		/// </summary>
		protected virtual void Dispose( bool disposing )
		{
			if ( !disposing )
				return;

			ClearSubscriptions();
			StopListening();
		}

		#endregion

	}
}
