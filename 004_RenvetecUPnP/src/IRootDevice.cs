using System.Collections;
using System.Net;
using System;
using System.Xml.Serialization;

namespace Renvetec.UPnP
{
    /// <summary>
    /// A device that is locally created and rooted.
    /// </summary>
    public interface IRootDevice : IDevice, IXmlSerializable, IDisposable
    {
        #region Events

        /// <summary>
        /// Notifies when a friendly request is started.
        /// </summary>
        event RequestStartedHandler RequestStarted;

        /// <summary>
        /// Notifies when a friendly request has completed.
        /// </summary>
        event RequestCompleteHandler RequestComplete;

        #endregion

        #region Properties

        /// <summary>
        /// Gets the local end points we're listening on for this device.
        /// </summary>
        IPEndPoint[] LocalIPEndPoints { get; }

        /// <summary>
        /// Gets the virtual folders.
        /// </summary>
        Hashtable VirtualFolders { get; }

        #endregion

        #region Methods

        /// <summary>
        /// Gets the relative URL for the given path.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <returns>the relative url for theARL.</returns>
        string GetRelativeUrl(string path);

        /// <summary>
        /// Starts the device.
        /// </summary>
        void StartDevice();

        #endregion
    }

    /// <summary>
    /// Raised when a hosted device begins serving a request, with the action name and the requested
    /// URI.
    /// </summary>
    public delegate void RequestStartedHandler(string action, string uri);

    /// <summary>
    /// Raised when a hosted device finishes a request; responseCode is the status sent back and
    /// success tells whether handling completed.
    /// </summary>
    public delegate void RequestCompleteHandler(string action, string uri, int responseCode, bool success);
}
