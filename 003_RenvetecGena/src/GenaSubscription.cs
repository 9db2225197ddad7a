using System;
using System.Net;
using System.Net.Sockets;
using Renvetec.Core;
using Renvetec.Net;

namespace Renvetec.Gena
{
    /// <summary>
    /// Encapsulates a GENA subscription
    /// </summary>
    public class GenaSubscription
    {
        #region Fields
        /// <summary>
        /// Default notification type used for HandleNotification events
        /// </summary>
        public const string DefaultNotificationType = "upnp:event";

        /// <summary>
        /// Default request timeout in milliseconds
        /// </summary>
        public const int DefaultTimeout = 30000; // 30 seconds
        #endregion

        #region Constructor
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="addressFamily">Address family that is considered during callback creation (GetCallback)</param>
        public GenaSubscription(AddressFamily addressFamily)
        {
            // MaxValue means "never renew", so NextRenewal is MaxValue and IsSubscribed depends
            // only on the SID until a TIMEOUT is applied.
            RenewInterval = TimeSpan.MaxValue;
            // MinValue marks "never renewed" and also makes NextRenewal return MaxValue.
            LastRenewal = DateTime.MinValue;
            SubscriptionId = string.Empty;
            EventSource = string.Empty;
            NotificationType = DefaultNotificationType;
            NotificationSubType = string.Empty;
            Scope = string.Empty;

            AddressFamily = addressFamily;
        }
        #endregion

        #region Public Propeties
        /// <summary>
        /// Address family used to determine the correct callback URI to send in subscribe/renew messages (GetCallback)
        /// </summary>
        public AddressFamily AddressFamily { get; set; }
        #endregion

        #region GENA Actions
        /// <summary>
        /// Either subscribes or if there exists already a valid subscription renews the subscription
        /// </summary>
        /// <returns>True on success otherwise false</returns>
        public bool SubscribeOrRenew()
        {
            // Locking on this keeps the IsSubscribed check and the chosen action atomic; Subscribe
            // and Renew re-enter the same monitor, which is allowed.
            lock (this)
            {
                // An expired subscription still has its SID but IsSubscribed is false, so it gets
                // a fresh SUBSCRIBE instead of a renewal.
                return IsSubscribed ? Renew() : Subscribe();
            }
        }

        /// <summary>
        /// Subscribes for notifications of the source (note that the source is encapsulated by the request)
        /// </summary>
        /// <returns>True on success otherwise false</returns>
        public bool Subscribe()
        {
            lock (this)
            {
                // Calling Subscribe while a valid subscription exists is a no-op that reports
                // success.
                if (IsSubscribed) return true;

                OnBeforeSubscribe();

                // CreateRequest throws if RequestUri is null, and the Callback line throws if
                // Callback is null, so both must be set first.
                HttpWebRequest request = CreateRequest(RequestUri);
                request.Method = "SUBSCRIBE";
                AddHeader(request, "NT", NotificationType);
                // NTS, SCOPE and TIMEOUT are omitted when empty; NT and CALLBACK are always sent,
                // even when empty.
                AddHeader(request, "NTS", NotificationSubType, true);
                AddHeader(request, "CALLBACK", Callback.GetCallback(AddressFamily));
                AddHeader(request, "SCOPE", Scope, true);
                // The Timeout getter sends the current RenewInterval, e.g. "Second-1800", or
                // "Second-infinite" for the MaxValue default.
                AddHeader(request, "TIMEOUT", Timeout, true);

                // A WebException with an error response still yields that response here, so
                // non-200 status is handled below instead of thrown.
                HttpWebResponse response = GetResponse(request);
                try
                {
                    if (response == null || response.StatusCode != HttpStatusCode.OK)
                    {
                        return false;
                    }

                    // The SID is stored before LastRenewal so IsSubscribed becomes true only once
                    // both are set.
                    SubscriptionId = response.Headers["SID"];
                    LastRenewal = DateTime.Now;
                    // A missing or malformed TIMEOUT header makes the Timeout setter call
                    // ArgHelper.Assert after SID and LastRenewal are already set.
                    Timeout = response.Headers["TIMEOUT"];

                    // Hooking the callback only after success means notifications are forwarded
                    // only for an established SID.
                    OnAfterSubscribe();

                    return true;
                }
                finally
                {
                    if (response != null) response.Dispose();
                }
            }
        }

        /// <summary>
        /// Renews an already established subscription
        /// </summary>
        /// <returns>True on success otherwise false</returns>
        /// <remarks>
        /// This method has little use. <see cref="SubscribeOrRenew"/> achieves the same results easier to use.
        /// </remarks>
        public bool Renew()
        {
            lock (this)
            {
                // An expired or absent subscription cannot be renewed; SubscribeOrRenew falls back
                // to Subscribe in that case.
                if (!IsSubscribed) return false;

                HttpWebRequest request = CreateRequest(RequestUri);
                request.Method = "SUBSCRIBE";
                // Renewal sends only SID and TIMEOUT; NT and CALLBACK must not accompany a SID.
                AddHeader(request, "SID", SubscriptionId);
                AddHeader(request, "TIMEOUT", Timeout, true);

                HttpWebResponse response = GetResponse(request);
                try
                {
                    if (response == null || response.StatusCode != HttpStatusCode.OK)
                    {
                        return false;
                    }

                    // LastRenewal restarts the interval, e.g. a renewal at 12:00 with
                    // "Second-1800" makes NextRenewal 12:30.
                    LastRenewal = DateTime.Now;
                    Timeout = response.Headers["TIMEOUT"];

                    return true;
                }
                finally
                {
                    if (response != null) response.Dispose();
                }
            }
        }

        /// <summary>
        /// Unsubscribes from notification updates of the source.
        /// </summary>
        /// <remarks>
        /// This methods may raise exceptions if invalid uri's or methods declared are
        /// used in the underling network objects. Such errors are related to programming
        /// errors and not to runtime errors.
        /// </remarks>
        public void Unsubscribe()
        {
            lock (this)
            {
                try
                {

                    // Without a SID there is nothing to cancel, but the outer finally still
                    // detaches from the callback.
                    if (string.IsNullOrEmpty(SubscriptionId)) return;

                    HttpWebRequest request = CreateRequest(RequestUri);
                    request.Method = "UNSUBSCRIBE";
                    AddHeader(request, "SID", SubscriptionId);

                    // The response status is ignored; local state is cleared whether the service
                    // accepted, rejected or never answered.
                    HttpWebResponse response = GetResponse(request);

                    try
                    {
                        // Unsubscribing always succeeds, even if already unsubscribed
                        SubscriptionId = string.Empty;
                        LastRenewal = DateTime.MinValue;
                    }
                    finally
                    {
                        if (response != null) response.Dispose();
                    }
                }
                finally
                {
                    // OnUnsubscribe runs even if request creation throws, so the callback handler
                    // is always detached.
                    OnUnsubscribe();
                }
            }
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Gets whether the specified handler is already registered to handle GENA notification events.
        /// </summary>
        /// <param name="handler">Handler to check</param>
        /// <returns>True, if the specified event handler is already registered otherwise false</returns>
        /// <remarks>
        /// Multiple subscriptions for the same event handler are allowed.
        /// In this case it is easier to use <see cref="RemoveSubscriptions"/> to clear all
        /// subscriptions of an event handler.
        /// </remarks>
        public bool HasHandler(GenaEventHandler handler)
        {
            GenaEventHandler current = EventReceived;
            // Delegate equality compares target and method, so the same method on another instance
            // does not match.
            if (current != null && Array.IndexOf(current.GetInvocationList(), handler) >= 0) return true;
            return false;
        }

        /// <summary>
        /// Clears all subscriptions from notification events.
        /// </summary>
        public void RemoveSubscriptions()
        {
            // Clears only local listeners; the remote subscription and callback registration stay
            // in place.
            EventReceived = null;
        }
        #endregion

        #region Protected Methods
        /// <summary>
        /// Resets the subscription by clearing the SID and last renew fields.
        /// </summary>
        protected void ResetSubscription()
        {
            // Same clearing as Unsubscribe without contacting the service or detaching from the
            // callback.
            SubscriptionId = string.Empty;
            LastRenewal = DateTime.MinValue;
        }

        /// <summary>
        /// Gets the response for the specified request and handles all error messages by pushing
        /// them back to the caller.
        /// </summary>
        /// <param name="request">Request to get response from</param>
        /// <returns>Response object or null if no response is available</returns>
        protected static HttpWebResponse GetResponse(HttpWebRequest request)
        {
            try
            {
                // Http.GetResponse returns the response; error statuses surface as WebException
                // and are caught below.
                return Http.GetResponse(request);
            }
            catch (WebException e)
            {
                // Return exception because we need to check the status code (network errors)
                return e.Response as HttpWebResponse;
            }
        }

        /// <summary>
        /// Creates a GENA-conform http web request object.
        /// </summary>
        /// <param name="uri">UPnP request uri</param>
        /// <remarks>
        /// Method and custom headers must be set by the derived instance.
        /// The new request object is specialized to fit GENA standard as much as possible.
        /// It sets: DefaultTimeout, KeepAlive = false, Expect100Continue = false
        /// </remarks>
        protected virtual HttpWebRequest CreateRequest(Uri uri)
        {
            // The cast yields null for non-HTTP schemes, and the next line then throws
            // NullReferenceException.
            var request = WebRequest.Create(uri) as HttpWebRequest;

            request.Timeout = DefaultTimeout;
            // Each GENA request uses its own connection, closed after the response.
            request.KeepAlive = false;
            // Disables Expect: 100-continue so the request is sent at once instead of waiting for
            // an interim reply.
            request.ServicePoint.Expect100Continue = false;

            return request;
        }

        /// <summary>
        /// Adds the specified value (if not null or empty) to the custom headers and
        /// sets the custom headers to this request.
        /// </summary>
        /// <param name="request">Request to set custom headers</param>
        /// <param name="header">Header to add</param>
        /// <param name="value">Value to add or null</param>
        protected virtual void AddHeader(WebRequest request, string header, string value)
        {
            AddHeader(request, header, value, false);
        }

        /// <summary>
        /// Adds the specified value (if not null or empty) to the custom headers and
        /// then sets the custom headers to this request.
        /// </summary>
        /// <param name="request">Request to set custom headers</param>
        /// <param name="header">Header to add</param>
        /// <param name="value">Value to add or null</param>
        /// <param name="isOptional">Value indicating wether this header is optional.
        /// If true and value empty the action is not performed.
        /// </param>
        protected virtual void AddHeader(WebRequest request, string header, string value, bool isOptional)
        {
            // Required headers are set even when empty; optional ones only when they have a value.
            if (!isOptional || !string.IsNullOrEmpty(value))
            {
                // Set replaces any earlier value of the same header rather than appending.
                request.Headers.Set(header, value);
            }
        }
        #endregion

        #region GENA Action Events
        /// <summary>
        /// Raised when an event notification is received
        /// </summary>
        public event GenaEventHandler EventReceived;

        /// <summary>
        /// Is raised before any subscription is handled (SUBSCRIBE)
        /// </summary>
        protected virtual void OnBeforeSubscribe()
        {
        }

        /// <summary>
        /// Is raised after all subscriptions are handled (SUBSCRIBE)
        /// </summary>
        protected virtual void OnAfterSubscribe()
        {
            // Without a callback, notifications cannot be routed to this subscription.
            if (Callback == null) return;

            // Prevent multiple registry
            Callback.NotifyReceived -= OnCallbackNotify;
            // Removing first makes repeated subscribes register the handler exactly once.
            Callback.NotifyReceived += OnCallbackNotify;
        }

        /// <summary>
        /// Is raised before all subscriptions are handled (UNSUBSCRIBE)
        /// </summary>
        /// <remarks>
        /// All cleanup should be done here because of re-entrancy
        /// </remarks>
        protected virtual void OnUnsubscribe()
        {
            // After this, notifications for the old SID no longer reach EventReceived.
            if (Callback != null) Callback.NotifyReceived -= OnCallbackNotify;
        }

        /// <summary>
        /// Raised when any server associated with this callback received a notify message for
        /// the specified subscription and forwards it.
        /// </summary>
        /// <param name="sender">Sender that received the event</param>
        /// <param name="msg">Message received</param>
        protected virtual void OnCallbackNotify(object sender, GenaMessage msg)
        {
            // One callback serves many subscriptions; only messages carrying this SID are
            // forwarded, and an empty SID matches an empty incoming SID.
            if (msg.SubscriptionId == SubscriptionId) OnEventReceived(msg);
        }

        /// <summary>
        /// Raises the EventReceived event if a notification occured
        /// </summary>
        /// <param name="msg">The notification event data</param>
        protected virtual void OnEventReceived(GenaMessage msg)
        {
            // The local copy guards against a listener being removed between the null check and
            // the call.
            GenaEventHandler handler = EventReceived;
            if (handler != null) handler(this, msg);
        }
        #endregion

        #region Properties
        /// <summary>
        /// Gets the subscription id provided by the remote service.
        /// </summary>
        public string SubscriptionId { get; private set; }

        /// <summary>
        /// Gets whether the subscription is established with the remote service and valid.
        /// </summary>
        /// <returns>True, if a valid subscription for the source is established</returns>
        /// <remarks>
        /// This property return true if a SID is present and the renew interval was not exceeded.
        /// It returns also true if no renewal must be done (RenewInterval.MaxValue).
        /// </remarks>
        public bool IsSubscribed
        {
            // With the MaxValue renew interval, NextRenewal is MaxValue and any non-empty SID
            // counts as subscribed.
            get { return (!string.IsNullOrEmpty(SubscriptionId)) && DateTime.Now <= NextRenewal; }
        }

        /// <summary>
        /// Gets the endpoint with the subscription manager and request uri.
        /// </summary>
        public virtual Uri RequestUri { get; set; }

        /// <summary>
        /// Gets the source (service) this subscription handles notifications for.
        /// </summary>
        /// <remarks>
        /// In generic terms this should never be null or empty and if it is encapsulate
        /// by the request (REQUEST URI).
        /// </remarks>
        public string EventSource { get; set; }

        /// <summary>
        /// Gets or sets the standard UPnP event notification (NT)
        /// </summary>
        public string NotificationType { get; set; }

        /// <summary>
        /// Gets or sets the buid-in UPnP event notification sub type (NTS)
        /// </summary>
        public string NotificationSubType { get; set; }

        /// <summary>
        /// Gets or sets the the notification callback (listener)
        /// </summary>
        /// <remarks>
        /// The callback must be set so that the subscribed service can sent notifications to us.
        /// </remarks>
        public GenaCallback Callback
        {
            get { return _callback; }
            set
            {
                // Assigning the same callback again must not double-register the handler.
                if (_callback == value) return;

                // Unregister from old callback
                if (_callback != null) _callback.NotifyReceived -= OnCallbackNotify;

                _callback = value;

                // If already subscribed, connect to new callbacks
                if (value != null && IsSubscribed) _callback.NotifyReceived += OnCallbackNotify;
            }
        }
        private GenaCallback _callback;

        /// <summary>
        /// Gets or sets the path type (dpeth/scope of propagation)
        /// </summary>
        /// <remarks>
        /// Optional, but if empty and no Subscription Id is present will result in an error.
        /// Common values are: /, /*, /*/, etc.
        /// </remarks>
        public string Scope { get; set; }

        /// <summary>
        /// Gets the local time of the last renwal.
        /// </summary>
        public DateTime LastRenewal { get; private set; }

        /// <summary>
        /// Gets the local time of the next renewal.
        /// </summary>
        public DateTime NextRenewal
        {
            get
            {
                // Both sentinels map to MaxValue, avoiding DateTime overflow from MinValue plus a
                // large span.
                if (LastRenewal == DateTime.MinValue || RenewInterval == TimeSpan.MaxValue) return DateTime.MaxValue;
                // E.g. LastRenewal 10:00 plus a 300 s interval gives 10:05.
                return LastRenewal.Add(RenewInterval);
            }
        }

        /// <summary>
        /// Gets the interval between two subscripton renewals.
        /// </summary>
        public TimeSpan RenewInterval { get; set; }

        /// <summary>
        /// Gets or sets textual representation of the renew interval.
        /// If returned <see cref="TimeSpan.MaxValue"/> means no renewal required.
        /// </summary>
        /// <exception cref="System.ArgumentException">
        /// If the set or get timeout doesn't match the expected forms.
        /// For this property the form "(Second-D|Infinite)" is expected,
        /// with D a positive unsigned integer. Dependening on the direction
        /// of the transfer the header is accepted or beeing adjusted.
        /// </exception>
        /// <remarks>
        /// The Timespan must be a multiple of one second since only second granulation is supported.
        /// </remarks>
        public string Timeout
        {
            get
            {
                // MaxValue is sent as UPnP's "Second-infinite"; the setter reads it back as MaxValue.
                if (RenewInterval == TimeSpan.MaxValue) return "Second-infinite";
                // Fractional seconds are truncated, e.g. 90.7 s becomes "Second-90".
                return string.Format("Second-{0}", (int)RenewInterval.TotalSeconds);
            }
            set
            {
                if (value == null) value = string.Empty;
                // Prefix matching is case-insensitive, but the number is read from the original
                // value.
                string timeout = value.ToLower();

                if (timeout == "infinite" || timeout == "second-infinite")
                    RenewInterval = TimeSpan.MaxValue;
                else if (timeout.StartsWith("second-"))
                {
                    // Seven characters is the length of "second-", so "Second-1800" leaves "1800".
                    value = value.Substring(7);
                    int secs = 0;
                    // On failure RenewInterval keeps its previous value unless ArgHelper.Assert
                    // throws.
                    if (Utilities.TryParse(value, ref secs))
                        RenewInterval = TimeSpan.FromSeconds(secs);
                    else ArgHelper.Assert(new ArgumentException());
                }
                else
                {
                    ArgHelper.Assert(new ArgumentException());
                }
            }
        }

        /// <summary>
        /// Gets the number of subscribers for GENA events.
        /// </summary>
        public int SubscriberCount
        {
            get
            {
                GenaEventHandler handler = EventReceived;
                if (handler == null) return 0;
                // A handler added twice counts twice.
                return handler.GetInvocationList().Length;
            }
        }
        #endregion
    }
}
