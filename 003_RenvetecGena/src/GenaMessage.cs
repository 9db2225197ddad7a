using Renvetec.Net;

namespace Renvetec.Gena
{
    /// <summary>
    /// Encapsulates GENA message processing.
    /// Use this class to parse and send GENA messages.
    /// </summary>
    public class GenaMessage : HttpMessage
    {
        #region Properties
        /// <summary>
        /// Gets or sets the notification type (NT)
        /// </summary>
        /// <remarks>
        /// Required
        /// </remarks>
        public string NotificationType
        {
            // Each property reads and writes a raw header string; missing headers come back as
            // whatever GetTag returns, and no validation of the "Required" rules happens here.
            get { return GetTag("NT"); }
            set { SetTag("NT", value); }
        }

        /// <summary>
        /// Gets or sets the notification subtype (NTS)
        /// </summary>
        /// <remarks>
        /// Required in general and optional for responses
        /// </remarks>
        public string NotificationSubType
        {
            get { return GetTag("NTS"); }
            set { SetTag("NTS", value); }
        }

        /// <summary>
        /// Gets or sets the callback uri/s
        /// </summary>
        /// <remarks>
        /// Required
        /// </remarks>
        public string Callback
        {
            get { return GetTag("CALLBACK"); }
            set { SetTag("CALLBACK", value); }
        }

        /// <summary>
        /// Gets or sets the subscription lifetime (timeout)
        /// </summary>
        /// <remarks>
        /// Required in general and optional for responses.
        /// </remarks>
        public string SubscriptionLifetime
        {
            // The value is kept as text such as "Second-1800" or "Infinite"; parsing into a
            // TimeSpan happens in GenaSubscription.Timeout.
            get { return GetTag("TIMEOUT"); }
            set { SetTag("TIMEOUT", value); }
        }

        /// <summary>
        /// Gets or sets the subscription id (SID)
        /// </summary>
        /// <remarks>
        /// Required for renew and response messages. Not allowed for subscribe.
        /// </remarks>
        public string SubscriptionId
        {
            get { return GetTag("SID"); }
            set { SetTag("SID", value); }
        }

        /// <summary>
        /// GENA requires HTTP V1.1 (always)
        /// </summary>
        public override string HttpVersion
        {
            // The setter discards any assignment so parsing or copying a message can never change
            // the version away from HTTP/1.1.
            get { return "HTTP/1.1"; }
            set { }
        }
        #endregion
    }
}
