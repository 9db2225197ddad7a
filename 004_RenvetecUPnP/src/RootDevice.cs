using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Threading;
using System.Xml.Schema;
using System.Xml.Serialization;
using Renvetec.Core;
using Renvetec.Net;
using InternalHTTPServer = Renvetec.Net.SimpleHTTPServer;

namespace Renvetec.UPnP
{
    /// <summary>
    /// Represents a UPnP device that hosts services.
    /// </summary>
    internal class RootDevice : Device, IRootDevice, IDisposable
    {
        #region Variables

        private readonly INetworkInfo _networkInfo;

        #endregion // Variables

        #region Construction

        /// <summary>
        /// Initializes a new instance of the <see cref="RootDevice"/> class.
        /// </summary>
        /// <param name="rootFolder">Root folder managed by device.</param>
        /// <param name="friendlyName">Name of the device that will be presented to clients.</param>
        /// <param name="udn">Universal device identifier</param>
        public RootDevice(INetworkInfo networkInfo, string rootFolder, string friendlyName,
                          string udn) : base(null)
        {
            ArgHelper.AssertNotNull(rootFolder, "rootFolder");
            ArgHelper.AssertNotNull(friendlyName, "friendlyName");
            ArgHelper.AssertNotNull(udn, "udn");
            _networkInfo = networkInfo;
            // These handlers stay subscribed until Dispose releases them.
            _networkInfo.AddressAdded += OnAddressAdded;
            _networkInfo.AddressRemoved += OnAddressRemoved;

            RootFolder = rootFolder;

            VirtualFolders = new Hashtable();

            HTTPServerTable = new ArrayList();
            UDN = udn;
            FriendlyName = friendlyName;
        }

        #endregion

        #region Methods

        #region IDisposable Members

        /// <summary>
        /// Stops the server and releases any resources.
        /// </summary>
        public void Dispose()
        {
            // A null table marks the device as disposed, so a second call returns at once.
            if (HTTPServerTable == null)
                return;

            // Detaches the address events that the constructor subscribed.
            _networkInfo.ReleaseEvents(this);

            // Dispose each server
            foreach (InternalHTTPServer server in HTTPServerTable)
            {
                // Each server is disposed on its own, so a failure in one does not keep the rest
                // running.
                try
                {
                    server.Dispose();
                }
                catch (Exception)
                {
                    // Ignore exception, because it is a shutdown.
                }
            }

            // Release table
            HTTPServerTable = null;

            GC.SuppressFinalize(this);
        }

        #endregion

        #region IRootDevice Members

        /// <summary>
        /// Hosts device so that clients can communication with the device (e.g., request presentation page and 
        /// Using end point using any address and random port.
        /// </summary>
        /// <remarks>
        /// If not specified, a device will not be able to service incoming request.
        /// </remarks>
        public virtual void StartDevice()
        {
            // Binds every interface on a free port chosen from 50000 to 65500.
            StartDevice(new IPEndPoint(IPAddress.Any, NetworkInfo.GetFreePort(IPAddress.Any, 50000, 65500)));
        }

        /// <summary>
        /// Hosts device so that clients can communication with the device (e.g., request presentation page and 
        /// Using end point using any address and random port.
        /// </summary>
        /// <remarks>
        /// If not specified, a device will not be able to service incoming request.
        /// </remarks>
        public virtual void StartDevice(IPEndPoint ep)
        {
            ArgHelper.AssertNotNull(ep, "ep");

            // Does IP/Port exist in list?
            var server = GetHttpServerEntry(ep);
            // Reuses the existing entry for the same address and port, so a second start does not
            // create a second server.
            if (server == null)
            {
                // If not, add it.
                server = new InternalHTTPServer(ep);
                server.IncomingRequest += IncomingHttpRequest;
                server.RequestComplete += OnRequestComplete;
                lock (HTTPServerTable.SyncRoot)
                {
                    HTTPServerTable.Add(server);
                }
            }
            server.StartListening(null);
        }

        /// <summary>
        /// Stops listening for incoming HTTP request.
        /// </summary>
        public virtual void StopDevice()
        {
            lock (HTTPServerTable.SyncRoot)
            {
                foreach (InternalHTTPServer server in HTTPServerTable)
                    server.StopListening();
            }
        }

        /// <summary>
        /// Stops listening for incoming HTTP request on the specified endpoint.
        /// </summary>
        public virtual void StopDevice(IPEndPoint ep)
        {
            ArgHelper.AssertNotNull(ep, "ep");

            var server = GetHttpServerEntry(ep);
            // Stopping an endpoint that was never started is an error here, unlike StopDevice(),
            // which stops whatever is listed.
            if (server == null)
                throw new Exception("Unable to stop device because nothing is using the specified end point.");

            server.StopListening();
        }

        public event RequestStartedHandler RequestStarted;

        public event RequestCompleteHandler RequestComplete;

        #endregion

        
        #region Virtual Folders

        public string GetRelativeUrl(string filePath)
        {
            var directory = Path.GetDirectoryName(filePath);

            // This is a plain string prefix test, so the file path must use the same casing and
            // separators as RootFolder.
            if (directory.StartsWith(RootFolder))
                return Http.UrlPathEncode(filePath.Substring(RootFolder.Length));

            // Walks up from the file's folder to the nearest ancestor registered as a virtual
            // folder value, then swaps that folder for its key. Returns an empty string when
            // neither the root nor any virtual folder contains the file.
            for (var info = new DirectoryInfo(directory); info != null; info = info.Parent)
            {
                if (VirtualFolders.ContainsValue(info.FullName))
                {
                    var virtualFolder = GetVirtualFolder(info.FullName);
                    virtualFolder += filePath.Substring(info.FullName.Length);

                    return Http.UrlPathEncode(virtualFolder);
                }
            }

            return string.Empty;
        }

        public string GetVirtualFolder(string folderPath)
        {
            // Reverse lookup by exact string equality. If several keys map to the same folder,
            // whichever the Hashtable lists first wins.
            foreach (string key in VirtualFolders.Keys)
            {
                if ((string)VirtualFolders[key] == folderPath)
                    return key;
            }

            return string.Empty;
        }
        #region Events

        protected virtual void OnRequestComplete(string action, string uri, int responseCode, bool success)
        {
            // Copied to a local so that a subscriber removed between the null check and the call
            // cannot cause a null invocation.
            var handler = RequestComplete;
            if (handler != null)
                handler(action, uri, responseCode, success);
        }

        protected virtual void OnRequestStarted(string action, string uri)
        {
            var handler = RequestStarted;
            if (handler != null)
                handler(action, uri);
        }

        private void OnAddressAdded(object sender, AddressEventArgs e)
        {
            // set the SimpleHTTPServer server to the new network interface
            // or to any interface if they explicitly listen on any interface.
            lock (HTTPServerTable.SyncRoot)
            {
                foreach (InternalHTTPServer server in HTTPServerTable)
                {
                    // Servers bound to the new address, or to Any, are restarted so that they also
                    // listen on the new interface.
                    if (server.LocalIPEndPoint.Address.Equals(e.IPAddress) || server.LocalIPEndPoint.Address.Equals(IPAddress.Any))
                    {
                        server.StopListening();
                        server.StartListening(null);
                    }
                }
            }
        }

        private void OnAddressRemoved(object sender, AddressEventArgs e)
        {
            // if the network interface goes down, close that server.
            lock (HTTPServerTable.SyncRoot)
            {
                foreach (InternalHTTPServer server in HTTPServerTable)
                {
                    // Only servers bound to exactly the removed address stop; servers bound to Any
                    // keep listening.
                    if (server.LocalIPEndPoint.Address.Equals(e.IPAddress))
                        server.StopListening();
                }
            }
        }

        #endregion // Events

        protected virtual void IncomingHttpRequest(string action, string uri, ArrayList headers, string body, ref int responseCode, ref string responseCodeDescription, ref ArrayList responseHeaders, ref Stream responseStream)
        {
            // Raised before the method check, so rejected and missing requests also raise
            // RequestStarted.
            OnRequestStarted(action, uri);

            if (action != "GET")
            {
                responseCode = 405;
                responseCodeDescription = string.Format("Requested action '{0}' not supported.", action);
                return;
            }

            var requestedFilename = GetRequestedFileName(uri);
            if (requestedFilename == null)
            {
                responseCode = 404;
                responseCodeDescription = "File Not Found";
                return;
            }

            try
            {
                responseStream = File.OpenRead(requestedFilename);
                responseCode = 200;
                responseCodeDescription = "OK";
            }
            catch (ThreadInterruptedException)
            {
                throw;
            }
            catch (ThreadAbortException)
            {
                throw;
            }
            catch (Exception ex)
            {
                responseCode = 500;
                responseCodeDescription = string.Format("Internal Server Error: {0}", ex.Message);
                return;
            }

            // The Content-Type header is added only after the file has opened, so error responses
            // carry none. The extension match is case-sensitive, so ".HTML" is sent as
            // application/octet-stream.
            switch (Path.GetExtension(requestedFilename))
            {
                case ".html":
                case ".htm":
                    responseHeaders.Add("Content-Type: text/html");
                    break;
                case ".xml":
                    responseHeaders.Add("Content-Type: text/xml");
                    break;
                case ".png":
                    responseHeaders.Add("Content-Type: image/png");
                    break;
                default:
                    responseHeaders.Add("Content-Type: application/octet-stream");
                    break;
            }
        }

        #endregion

        protected virtual string GetRequestedFileName(string absolutePath)
        {
            absolutePath = Http.UrlPathDecode(absolutePath);
            // The path is decoded before the ".." check so that an encoded "%2E%2E" segment is
            // caught too, and it is split on both separators because either may reach the file
            // system; any such segment yields null, which the caller answers with 404.
            if (Array.IndexOf(absolutePath.Split('/', '\\'), "..") >= 0)
                return null;

            // we use this hack to allow us to access files in our root folder using a fake path
            String fileName = RootFolder + "/" + absolutePath;

            // straight to FS file
            if (File.Exists(fileName))
                return fileName;
            
            // Each separator position gives a candidate prefix to try as a virtual folder key. For
            // "/media/a.mp3" the prefix at 0 is empty and skipped, and the prefix at 6 is "media",
            // giving VirtualFolders["media"] + "/a.mp3".
            for (var pos = -1; (pos = absolutePath.IndexOfAny(new char[] {'/', '\\'}, (pos + 1))) > -1; )
            {
                // check for virtual file
                var key = TrimStart(TrimEnd(absolutePath.Substring(0, pos)));
                if (string.IsNullOrEmpty(key))
                    continue;

                if (!VirtualFolders.ContainsKey(key))
                    continue;

                fileName = (string)VirtualFolders[key] + absolutePath.Substring(pos);
                if (File.Exists(fileName))
                    return fileName;

                // The first matching key decides the result: if the file is missing under that
                // folder, no longer prefix is tried.
                break;
            }

            return null;
        }

        protected virtual string GetRequestedFileName(Uri uri)
        {
            return GetRequestedFileName(uri.AbsolutePath);
        }

        private static string TrimStart(string value)
        {
            return value == null ? null : value.TrimStart(new char[]{'/', '\\'});
        }
        private static string TrimEnd(string value)
        {
            return value == null ? null : value.TrimEnd(new char[]{'/', '\\'});
        }

        /// <summary>
        /// Gets the http server entry.
        /// </summary>
        /// <param name="ep">The ep.</param>
        private InternalHTTPServer GetHttpServerEntry(IPEndPoint ep)
        {
            lock (HTTPServerTable.SyncRoot)
            {
                foreach (InternalHTTPServer server in HTTPServerTable)
                {
                    // Both address and port must match. A server bound to Any does not match a
                    // request for a specific address on the same port.
                    if (server.LocalIPEndPoint.Address.Equals(ep.Address) && server.Port == ep.Port)
                        return server;
                }
            }
            return null;
        }	

        #endregion // Methods

        #region Properties

        /// <summary>
        /// Gets the local IP end points that device is hosted on.
        /// </summary>
        /// <value>A array of <see cref="IPEndPoint"/> that shows all the available interfaces for
        /// device services.</value>
        /// <remarks>
        /// If a 0.0.0.0 was specified (i.e., Any IP address) then <see cref="AvailableAddresses"/> will be used to generate <see cref="IPEndPoint"/>
        /// for all available addresses.
        /// </remarks>
        public IPEndPoint[] LocalIPEndPoints
        {
            get
            {
                // Get local addresses.  If the SimpleHTTPServer server has 0.0.0.0 then append
                // each of the available adapters.
                lock (HTTPServerTable.SyncRoot)
                {
                    var ipEndPoints = new ArrayList(HTTPServerTable.Count);
                    foreach (InternalHTTPServer server in HTTPServerTable)
                    {
                        if (!server.IsListening)
                            continue;

                        // An Any-bound server is reported once for each address the machine has,
                        // all on the server's port. Servers that are not listening are left out.
                        if (IPAddress.Any.Equals(server.LocalIPEndPoint.Address))
                        {
                            foreach (IPAddress addr in AvailableAddresses)
                                ipEndPoints.Add(new IPEndPoint(addr, server.Port));
                        }
                        else
                            ipEndPoints.Add(server.LocalIPEndPoint);
                    }

                    return (IPEndPoint[])ipEndPoints.ToArray(typeof(IPEndPoint));
                }
            }
        }

        /// <summary>
        /// Gets the available addresses that is running on local machine that can be bound to.
        /// </summary>
        /// <value>A array of <see cref="System.Net.IPAddress"/> that indicate running TCP interfaces.</value>
        public IPAddress[] AvailableAddresses
        {
            get { return _networkInfo.AddressList; }
        }

        #endregion //Properties

        #region Instance Data

        
        /// <summary>
        /// http server for transaction => IPEndPoint, SimpleHTTPServer 
        /// </summary>
        protected ArrayList HTTPServerTable { get; private set; }

        public string RootFolder { get; set; }

        public Hashtable VirtualFolders { get; private set; }

        #endregion
    }
}
