using System;
using Renvetec.Net;
using System.Net.Sockets;

namespace Renvetec.Gena
{
    /// <summary>
    /// Delegate for notify events (received messages)
    /// </summary>
    public delegate void GenaEventHandler(object sender, GenaMessage msg);

    /// <summary>
    /// Generic base class for callbacks notify messages sent to subscribers via the callback (event handlers)
    /// </summary>
    public abstract class GenaCallback : IDisposable
    {
        /// <summary>
        /// Raised when the GENA handler receives a NOTIFY request
        /// </summary>
        public event GenaEventHandler NotifyReceived;

        /// <summary>
        /// Gets wheter the callback is listening for incoming notify messages.
        /// </summary>
        /// <remarks>
        /// Becomes true, after StartListening was called successfully.
        /// After calling StopListening this becomes false.
        /// </remarks>
        public bool IsListening { get; private set; }
        #region Public Methods
        /// <summary>
        /// Tells subscripted services to sent notify events to this callback.
        /// </summary>
        /// <remarks>
        /// NOTE: Must not be called before one or more events are registered for handling.
        /// </remarks>
        public abstract void StartListening();

        /// <summary>
        /// Stops the callback from listening for incoming notify events.
        /// </summary>
        /// <remarks>
        /// This method should automatically by called upon object disposal.
        /// However, if you need to listen later again, use this method.
        /// After calling this method no (new) subscribers should be associated with this callback,
        /// because the subscripted services may not have enough time to cancel their subscriptions.
        /// Calling this method or disposing this handler without unsubscribing first, may cause
        /// the subscripted services to try to send further notifications resulting in warning messages.
        /// </remarks>
        /// <remarks>
        /// This method may raise exceptions in the case of unrecoverable
        /// low-level network-API errors. This method should be protected
        /// by the derived objects to prevent that.
        /// </remarks>
        public abstract void StopListening();

        /// <summary>
        /// Gets the callback URI that should be sent to subscribers for sending notifications to this callback.
        /// </summary>
        /// <param name="addressFamily">Address family e.g. IP v4 or v6 to get callback for</param>
        /// <returns>Callback URI</returns>
        public abstract string GetCallback(AddressFamily addressFamily);
        #endregion

        #region Protected Methods
        /// <summary>
        /// Sets the listening state of this handler to the specified value.
        /// </summary>
        /// <param name="isListening">A value indicating wheter this handler is listening</param>
        protected void SetListening(bool isListening)
        {
            // Only derived callbacks set this; the TCP callback sets true from its listener thread
            // and the UDP callback from StartListening.
            IsListening = isListening;
        }

        /// <summary>
        /// Creates a new response message that is sent by HandleNotification after the notification
        /// was processed locally (HandleNotification).
        /// </summary>
        /// <param name="msg">Message to create response for</param>
        /// <returns>A valid GENA response</returns>
        protected virtual GenaMessage CreateResponse(GenaMessage msg)
        {
            // The response echoes the notification's SID so the sender can match the
            // acknowledgement to its subscription.
            GenaMessage response = new GenaMessage();
            response.ResponseCodeDesc = "OK";
            // Status 200 with "OK" is the only acknowledgement this base class produces; derived
            // classes override to send another.
            response.ResponseCode = 200;
            response.SubscriptionId = msg.SubscriptionId;

            return response;
        }

        /// <summary>
        /// Raises the NotifyReceived event
        /// </summary>
        /// <param name="response">Response</param>
        protected virtual void OnNotify(GenaMessage response)
        {
            // Copying the delegate to a local keeps a concurrent unsubscribe from nulling it
            // between the check and the call.
            GenaEventHandler handler = NotifyReceived;
            if (handler != null) handler(this, response);
        }
        #endregion

        #region IDisposable Members
        /// <summary>
        /// Disposes this object.
        /// </summary>
        public void Dispose()
        {
            // No finalizer calls Dispose(false) here and GC.SuppressFinalize is not called, so
            // Dispose(false) only runs if a derived class adds one.
            Dispose(true);
        }

        /// <summary>
        /// Frees all allocated resources, unsubscribes from notification events, stops listening,
        /// cleans up and releases the ownership of this handler.
        /// </summary>
        /// <param name="disposing">False, if called by the destructor</param>
        protected virtual void Dispose(bool disposing)
        {
            // StopListening touches managed sockets, so it is only called on explicit disposal,
            // never from a finalizer path.
            if (disposing)
            {
                StopListening();
            }
        }
        #endregion
    }
}
