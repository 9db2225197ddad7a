using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Renvetec.Core;
using Renvetec.UPnP;
using SeldaVio.Renvetec.Delegates;
using SeldaVio.Renvetec.EventArgs;
using Renvetec.Threading;

namespace SeldaVio.Renvetec
{
    public class DeviceRegistration : IDeviceRegistration, IDisposable
    {
        /// <summary>
        /// Filled from the key registration response, except PublicKey, which RegisterKey sets to
        /// the local key.
        /// </summary>
        public struct KeyRegResult
        {
            public string Location;

            public PublicKey PublicKey;

            public int SecurityMode;

            public PublicKey ServerKey;

            public string UDN;
        }

        private class InstanceClass
        {
            /// <summary>
            /// The one instance.
            /// </summary>
            internal static readonly DeviceRegistration Instance;

            /// <summary>
            /// Gets the Singleton instance.
            /// </summary>
            static InstanceClass()
            {
                // The nested class delays construction until Instance is first read, so
                // HasInstance stays false until then.
                InstanceClass.Instance = new DeviceRegistration();
                HasInstance = true;
            }
        }

        /// <summary>
        /// Occurs when the Device that is hosting the SystemManagerLocator is found.
        /// </summary>
        public event DeviceHandler SMLocatorFound;

        /// <summary>
        /// Occurs when the SystemManager is found.
        /// </summary>
        public event DeviceHandler SystemManagerFound;

        /// <summary>
        /// An event for an unhandled exception occuring.
        /// </summary>
        public event UnhandledExceptionEventHandler Error;

        public event KeyPairHandler SMLocatorKeyObtained;

        public event KeyPairHandler PublicKeyRegistered;

        public event KeyPairHandler ServerKeyObtained;

        public event EventHandler DeviceRegistrationStarted;

        /// <summary>
        /// Occurs when the SM locator is searched for; regardless of whether it succeeds or not.
        /// </summary>
        public event EventHandler SMSearchStarted;

        public event EventHandler DeviceRegistrationComplete;

        /// <summary>
        /// Occurs when registration could not be completed.
        /// </summary>
        public event EventHandler RegistrationFailed;

        private IDevice _remoteUI;

        private bool _isRegistered;

        private SSDP _ssdp;

        private IDevice _smLocator;

        private Job _locatorThread;

        private readonly object _threadLock = new object();

        private IDevice _sm;

        private static bool _hasInstance;

        /// <summary>
        /// Reading this property creates the singleton if it does not exist yet. It is null until
        /// an SM is found.
        /// </summary>
        public static IDevice SystemManager
        {
            get
            {
                return Instance._sm;
            }
        }

        public static IDevice SMLocator
        {
            get
            {
                return Instance._smLocator;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="DeviceRegistration"/> instance is registered.
        /// </summary>
        /// <value><c>true</c> if <see cref="IsRegistered"/>; otherwise <c>false</c>.</value>
        public static bool IsRegistered
        {
            get
            {
                return Instance._isRegistered;
            }
            set
            {
                Instance._isRegistered = value;
            }
        }

        public static DeviceRegistration Instance
        {
            get
            {
                return DeviceRegistration.InstanceClass.Instance;
            }
        }

        public static bool HasInstance
        {
            get {return _hasInstance;}
            private set
            {
                _hasInstance = value;
            }
        }

        /// <summary>
        /// Gets or sets the remote UI.
        /// </summary>
        /// <value>The remote UI.</value>
        public IDevice RemoteUI
        {
            get
            {
                return this._remoteUI;
            }
            set
            {
                this._remoteUI = value;
            }
        }

        /// <summary>
        /// Builds a new PublicKey from the configured private key on each read.
        /// </summary>
        public PublicKey KeyPair
        {
            get
            {
                return new PublicKey(Configuration.Instance.PrivateKey);
            }
        }

        /// <summary>
        /// Private, so the only instance is the one InstanceClass creates.
        /// </summary>
        DeviceRegistration()
        {
            _ssdp = new SSDP(RenvetecCommon.NetworkInfo, 1);
            _ssdp.SSDPResponse += OnSSDPResponse;

            DisposeManager.RegisterInstance(this);
        }

        /// <summary>
        /// Releases all resources used by this <see cref="T:SeldaVio.Renvetec.DeviceRegistration"/>.
        /// </summary>
        /// <remarks>Call <see cref="M:Dispose"/> when you are finished using the
        /// <see cref="T:SeldaVio.Renvetec.DeviceRegistration"/>. The <see cref="M:Dispose"/> method leaves the
        /// <see cref="T:SeldaVio.Renvetec.DeviceRegistration"/> in an unusable state. After calling <see cref="M:Dispose"/>, you must
        /// release all references to the <see cref="T:SeldaVio.Renvetec.DeviceRegistration"/> so the garbage collector can
        /// reclaim the memory that the <see cref="T:SeldaVio.Renvetec.DeviceRegistration"/> was occupying.</remarks>
        public void Dispose()
        {
            // The null check makes a second Dispose a no-op. Stop runs before the SSDP object is
            // disposed, because Stop calls StopListening on it.
            if (_ssdp != null)
            {
                Stop();

                _ssdp.Dispose();
                _ssdp = null;

                GC.SuppressFinalize(this);
            }
        }

        /// <summary>
        /// Sets the locator.
        /// </summary>
        /// <param name="locator">The locator.</param>
        public static void SetLocator(IDevice locator)
        {
            // Accepts the locator or a device containing it. Setting it also ends a search that is
            // waiting for a locator.
            locator = Common.GetDevice(locator, "urn:schemas-dranetia-com:device:SystemManagerLocatorDevice:1");

            if (locator != null)
                Instance.OnSMLocatorFound(locator.Root.RootDevice);
            else
                throw new ArgumentException("The specified device is not a System Manager Locator.", "locator");
        }

        /// <summary>
        /// Sets the system manager.
        /// </summary>
        /// <param name="sm">The sm.</param>
        public static void SetSystemManager(IDevice sm)
        {
            // sm must not be null, because its Root is read before the type check. Any device
            // under the same root that has the SM type is accepted.
            sm = Common.GetDevice(sm.Root.RootDevice, "urn:schemas-dranetia-com:device:SystemManagerDevice:1");

            if (sm != null)
                Instance.OnSystemManagerFound(sm.Root.RootDevice);
            else
                throw new ArgumentException("The specified device is not a System Manager.", "sm");
        }

        void IDeviceRegistration.SetSystemManager(IDevice sm)
        {
            SetSystemManager(sm);
        }

        bool IDeviceRegistration.RegisterWithSm(IDevice sm)
        {
            return RegisterWithSm(sm);
        }

        /// <summary>
        /// Registers the device with the SM.
        /// </summary>
        /// <param name="remoteUI">The remote user interface.</param>
        public static void BeginRegistration(IDevice remoteUI)
        {
            Instance._remoteUI = remoteUI;

            BeginRegistration();
        }

        /// <summary>
        /// Registers the device with the SM.
        /// </summary>
        public static void BeginRegistration()
        {
            if (Instance._remoteUI == null)
                throw new ArgumentNullException("RemoteUI", "Cannot register with the SM without the RemoteUI Device set.");

            Instance.StartRegistrationThread();
        }

        /// <summary>
        /// Runs synchronously on the calling thread and does not use the job slot.
        /// </summary>
        public static bool RegisterWithSm(IDevice sm)
        {
            if (Instance._remoteUI == null)
                throw new ArgumentNullException("RemoteUI", "Cannot register with the SM without the RemoteUI Device set.");

            // Registration always goes to port 60000 on the SM's address, unlike RegisterInternal,
            // which uses the endpoint from GetLocation.
            IPEndPoint endpoint = new IPEndPoint(sm.Root.RemoteEndPoint.Address, 60000);

            return Instance.PerformRegistration(endpoint);
        }

        /// <summary>
        /// Registers the device with the SM.
        /// </summary>
        public static void Register(IDevice remoteUI)
        {
            Instance._remoteUI = remoteUI;

            Register();
        }

        /// <summary>
        /// Registers the device with the SM.
        /// </summary>
        public static void Register()
        {
            if (Instance._remoteUI == null)
                throw new ArgumentNullException("RemoteUI", "Cannot register with the SM without the RemoteUI Device set.");

            Instance.StartRegistrationThread();
            // If a job was already running, StartRegistrationThread leaves it in place, and this
            // waits on that job, which may be a search rather than a registration.
            Instance._locatorThread.Wait();
        }

        /// <summary>
        /// Aborts the registration process.
        /// </summary>
        /// <remarks>This method has no effect if registration is not in progress.</remarks>
        public static void Stop()
        {
            lock (Instance._threadLock)
            {
                // If we're registering, then lets end it.
                if (Instance._locatorThread != null)
                {
                    // First, stop listening for SSDP advertisements.
                    Instance._ssdp.StopListening();

                    // We might be waiting for the ssdp thread to finish.
                    // Lets tell it to quit waiting.
                    Monitor.Pulse(Instance._threadLock);

                    // Then cancel the registration thread.
                    Instance._locatorThread.Cancel();
                    // Clearing the slot lets the next Start call create a new job at once, instead
                    // of waiting for the cancelled one to complete.
                    Instance._locatorThread = null;
                }
            }
        }

        /// <summary>
        /// Searches the network and finds the System Manager.
        /// </summary>
        /// <remarks>
        /// This method does it all.  When the call returns, the System Manager has been found or not.
        /// </remarks>
        public static void FindSystemManager()
        {
            Instance.StartLocatorThread();
            Instance._locatorThread.Wait();
        }

        /// <summary>
        /// Searches the network and finds the System Manager.
        /// </summary>
        /// <param name="wait">The amount of time to wait for the request to finish.</param>
        /// <returns>True if the request finished within the specified wait time; otherwise false.</returns>
        /// <remarks>
        /// This method does it all.  When the call returns, the System Manager has been found or not.
        /// </remarks>
        public static bool FindSystemManager(TimeSpan wait)
        {
            Instance.StartLocatorThread();
            return Instance._locatorThread.Wait(wait);
        }

        /// <summary>
        /// Begins an async search of the netwoek for the System Manager.
        /// </summary>
        /// <remarks>None of the events are invoked on the calling thread, methods must be thread-safe.</remarks>
        public static void BeginFindSystemManager()
        {
            Instance.StartLocatorThread();
        }

        private bool StartLocatorThread()
        {
            lock (_threadLock)
            {
                // Searches and registrations share this one job slot, so only one runs at a time.
                // A request while a job is still running is ignored and returns false.
                if (_locatorThread == null || _locatorThread.IsComplete)
                {
                    _locatorThread = new ThreadStart(FindSystemManagerInternal);
                    _locatorThread.Start();

                    return true;
                }

                return false;
            }
        }

        private bool StartRegistrationThread()
        {
            lock (_threadLock)
            {
                if (_locatorThread == null || _locatorThread.IsComplete)
                {
                    _locatorThread = new ThreadStart(RegisterInternal);
                    _locatorThread.Name = "RegistrationThread";
                    _locatorThread.Start();

                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Performs a search for the SM using the UPnP location method.
        /// </summary>
        /// <remarks>
        /// This method also invokes the <see cref="SMLocatorFound"/> and <see cref="SystemManagerFound"/> events
        /// </remarks>
        private void LocateSystemManager()
        {
            // Clearing both first means a search that ends without a locator leaves _smLocator
            // null, which RegisterInternal checks.
            _smLocator = null;
            _sm = null;
            OnSMSearchStarted();

            IDevice locator;

            // The wait has no timeout. It ends only on a pulse from OnSMLocatorFound (an SSDP
            // response or SetLocator) or from Stop, so a search with no locator on the network
            // blocks until Stop is called.
            lock (_threadLock)
            {
                // Begin searching for the SystemManagerLocator via ssdp
                _ssdp.StartListening(2901);

                // Now wait until it gets initialized due to SSDP event, unless it was set meanwhile.
                if (_smLocator == null)
                    Monitor.Wait(_threadLock);
            }

            _ssdp.StopListening();

            // Copied once, because SSDP responses or SetLocator can replace the field from other
            // threads.
            locator = _smLocator;

            // If we found it, then try to get the RootDevice.
            if (locator != null)
            {
                LocateSystemManager(locator);
            }
        }

        /// <summary>
        /// Performs a search for the system manager using the locator.
        /// </summary>
        /// <param name="locator">The locator.</param>
        private void LocateSystemManager(IDevice locator)
        {
            ArgHelper.AssertNotNull(locator, "locator");
            // The remote endpoint of the SSDP message should map to the IP address of the system manager.
            Uri location = locator.Root.DeviceDescriptionUrl;

            IDevice sm = GetSmDevice(location.Host);

            // If successful, invoke the SMFound delegate.
            if (sm != null)
                OnSystemManagerFound(sm);
        }

        private static IDevice GetSmDevice(string host)
        {
            // The description is always fetched over HTTP on port 60001 of the given host.
            return RenvetecCommon.LoadDescription(string.Format("http://{0}:60001/SystemManagerDevice.xml", host), RenvetecCommon.ControlPoint.LoadServiceInfo);
        }

        /// <summary>
        /// The actual thread method that does the searching and invokes the RootDeviceFound event.
        /// </summary>
        /// <seealso cref="FindSystemManager()"/>
        /// <seealso cref="FindSystemManager(TimeSpan)"/>
        /// <seealso cref="StartLocatorThread()"/>
        private void FindSystemManagerInternal()
        {
            try
            {
                // Errors are reported through the Error event and never rethrown to the job,
                // except ThreadInterruptedException.
                LocateSystemManager();
            }
            catch (ThreadInterruptedException)
            {
                // Always throw ThreadExceptions
                throw;
            }
            catch (Exception ex)
            {
                OnError(ex);
            }
        }

        /// <summary>
        /// Actual code for the registration.
        /// </summary>
        private void RegisterInternal()
        {
            try
            {
                // Reset on every attempt, so IsRegistered is false until this run completes.
                _isRegistered = false;

                OnDeviceRegistrationStarted();

                // Each pass searches again from scratch. Not finding the locator or its endpoint
                // ends with RegistrationFailed. A false result, a SocketException or any other
                // SystemException retries after 3000 ms (3 s). Other exceptions reach the outer
                // catch and end registration through the Error event.
                while (true)
                {
                    LocateSystemManager();

                    if (_smLocator == null)
                    {
                        Trace.TraceWarning("Registration failed because it could not locate the SM Locator.");
                        OnRegistrationFailed();
                        return;
                    }

                    PublicKey key = new PublicKey();
                    IPEndPoint endPoint = null;

                    // GetLocation leaves key and endPoint untouched on every early return and on
                    // SoapException, so a null endPoint is the only failure signal. Parse errors
                    // in the address or port are not caught there and end registration through the
                    // outer catch.
                    GetLocation(ref key, ref endPoint);

                    if (endPoint == null)
                    {
                        Trace.TraceWarning("Registration failed because it could not locate the SM EndPoint.");
                        OnRegistrationFailed();
                        return;
                    }

                    OnSMLocatorKeyObtained(key);

                    try
                    {
                        if (PerformRegistration(endPoint))
                            return;
                    }
                    catch (SocketException ex)
                    {
                        Trace.TraceError("SocketException occurred while trying to perform registration: {0}", ex.ToString());
                    }
                    catch (SystemException ex)
                    {
                        Trace.TraceError("SystemException occurred while trying to perform registration: {0}", ex.ToString());
                    }

                    Thread.Sleep(3000);
                }
            }
            catch (ThreadInterruptedException)
            {
                // Always rethrow ThreadInterruptedException
                throw;
            }
            catch (Exception ex)
            {
                Trace.TraceError("Registration failed with the following error: {0}", ex.ToString());
                OnError(ex);
            }
        }

        private bool PerformRegistration(IPEndPoint ep)
        {
            KeyRegResult result = RegisterKey(ep);

            // An empty or missing dmUrl counts as failure, even if other fields were returned.
            if (!string.IsNullOrEmpty(result.Location))
            {
                IDevice sm = _sm;

                // The cached SM is reused only when its description URL string equals the returned
                // location exactly. Any difference reloads the description.
                if (sm == null || sm.Root.DeviceDescriptionUrl == null || sm.Root.DeviceDescriptionUrl.OriginalString != result.Location)
                    sm = RenvetecCommon.LoadDescription(result.Location, RenvetecCommon.ControlPoint.LoadServiceInfo);

                if (sm != null)
                    OnSystemManagerFound(sm);

                // Key events are raised even when the SM description could not be loaded, but
                // completion is reported only when an SM device exists.
                OnPublicKeyRegistered(result.PublicKey);
                OnServerKeyObtained(result.ServerKey);

                if (sm != null)
                {
                    OnDeviceRegistrationComplete();
                    return true;
                }

                Trace.TraceWarning("Registration was successful but we failed to find the SM.");
            }
            else
            {
                Trace.TraceWarning("Registration failed because the SM Key registration failed to supply the location of the SM.");
                Trace.TraceInformation("KeyRegResult: (Location = {0}, SecurityMode = {1}, UDN = {2}, PublicKey = {3}, ServerKey = {4}).", result.Location, result.SecurityMode, result.UDN, result.PublicKey, result.ServerKey);
            }

            return false;
        }

        private void GetLocation(ref PublicKey pair, ref IPEndPoint ep)
        {
            const string URN_SYSTEM_MANAGER_LOCATOR = "urn:schemas-dranetia-com:service:SystemManagerLocator:1";

            IDevice sm = _smLocator;

            if (sm == null)
                return;

            IService smLocator = null;
            IAction action = null;

            try
            {
                smLocator = Common.GetService(sm, URN_SYSTEM_MANAGER_LOCATOR);

                if (smLocator == null)
                    return;

                action = smLocator.AddAction("GetLocation");

                if (action == null)
                    return;

                action.Invoke();

                pair = ParseXmlKey(action.GetArgumentValue("key"));

                IPAddress ipaddress = IPAddress.Parse(action.GetArgumentValue("address"));
                int port = int.Parse(action.GetArgumentValue("port"));

                ep = new IPEndPoint(ipaddress, port);
            }
            catch (SoapException ex)
            {
                Trace.TraceError("SoapException occurred while trying to get the location of the SM: {0}", ex.ToString());
            }
            finally
            {
                // Argument values are cleared on every path, including after a failed Invoke.
                if (action != null)
                    action.ClearArgumentValues();
            }
        }

        private static PublicKey ParseXmlKey(string keyXml)
        {
            // Searched with an ordinal comparison, so only a literal lowercase "<key" counts as
            // already wrapped.
            PublicKey key = new PublicKey(string.Empty, string.Empty);
            // The key comes as "<key><ebuff/><nbuff/></key>" text, or as its inner elements.
            if (keyXml.IndexOf("<key", StringComparison.Ordinal) < 0)
                keyXml = "<key>" + keyXml + "</key>";
            key.ReadKeyPair(keyXml, "key");

            return key;
        }

        private KeyRegResult RegisterKey(IPEndPoint remoteEP)
        {
            TcpClient tcp = null;
            NetworkStream stream = null;

            byte[] request = null;

            try
            {
                PublicKey publicKey = KeyPair;

                // Port 0 lets the OS pick any free local port.
                tcp = new TcpClient(new IPEndPoint(IPAddress.Any, 0));
                // The bits argument is sent as keyNBits unchanged.
                request = BuildKeyRegPacket(_remoteUI.UDN, _remoteUI.FriendlyName, 256, publicKey);

                tcp.Connect(remoteEP);

                stream = tcp.GetStream();
                stream.Write(request, 0, request.Length);
                stream.Flush();

                KeyRegResult result = ParseKeyRegResponse(tcp.GetStream());
                // The reported PublicKey is always the local key that was sent, never a value read
                // from the response.
                result.PublicKey = publicKey;

                return result;
            }
            finally
            {
                if (tcp != null) tcp.Close();
                if (stream != null) stream.Close();
            }
        }


        /// <summary>
        /// One section header, then LF-terminated name=value lines in UTF-8, with values inserted
        /// unescaped. For example, udn "uuid:a", name "TV" and bits 256 give
        /// "[keyRegRequest]\ndevUdn=uuid:a\ndeviceName=TV\nkeyNBits=256\n" followed by the two
        /// Base64 key lines.
        /// </summary>
        private static byte[] BuildKeyRegPacket(string udn, string name, int bits, PublicKey publicKey)
        {
            string text =
                "[keyRegRequest]\n" +
                "devUdn=" + udn + "\n" +
                "deviceName=" + name + "\n" +
                "keyNBits=" + bits + "\n" +
                "pubKeyEBuff=" + Base64.Encode(publicKey.Key.Exponent) + "\n" +
                "pubKeyNBuff=" + Base64.Encode(publicKey.Key.Modulus) + "\n";

            return Encoding.UTF8.GetBytes(text);
        }

        private static KeyRegResult ParseKeyRegResponse(Stream stream)
        {
            string keyBuffer = string.Empty;
            string exBuffer = string.Empty;

            KeyRegResult result = new KeyRegResult();

            using (StreamReader reader = new StreamReader(stream))
            {
                string line = reader.ReadLine(); // always [keyRegResponse]

                while ((line = reader.ReadLine()) != null)
                {
                    int index = line.IndexOf("=");

                    if (index == -1)
                        continue;

                    string varName = line.Substring(0, index);
                    string varValue = line.Substring(index + 1);

                    if (varName == "exception")
                        ArgHelper.Break();

                    switch (varName)
                    {
                        case "dmPubKeyEBuff":
                            exBuffer = varValue;
                            break;
                        case "dmPubKeyNBuff":
                            keyBuffer = varValue;
                            break;
                        case "dmUdn":
                            result.UDN = varValue;
                            break;
                        case "dmUrl":
                            result.Location = varValue;
                            break;
                        // A missing or unparsable securityMode leaves 0.
                        case "securityMode":
                            try
                            {
                                result.SecurityMode = int.Parse(varValue);
                            }
                            catch (OverflowException)
                            {
                                result.SecurityMode = 0;
                            }
                            catch (FormatException)
                            {
                                result.SecurityMode = 0;
                            }
                            catch (ArgumentException)
                            {
                                result.SecurityMode = 0;
                            }
                            break;
                    }
                }
            }

            // ServerKey is set only when both halves arrived. Otherwise it keeps the struct
            // default.
            if (!string.IsNullOrEmpty(exBuffer) && !string.IsNullOrEmpty(keyBuffer))
                result.ServerKey = new PublicKey(exBuffer, keyBuffer);

            return result;
        }

        private void OnError(Exception ex)
        {
            if (Error != null)
                Error(this, new UnhandledExceptionEventArgs(ex, false));
        }

        /// <summary>
        /// Called when [SSDP response].
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="SSDPResponseEventArgs"/> instance containing the event data.</param>
        private void OnSSDPResponse(object sender, SSDPResponseEventArgs e)
        {
            // Only announcements of available devices are considered. Every such response costs a
            // description download.
            if (!e.IsAvailable)
                return;

            IDevice locatorDevice = RenvetecCommon.LoadDescription(e.Location, RenvetecCommon.ControlPoint.LoadServiceInfo);

            if (locatorDevice == null)
                return;

            locatorDevice = Common.GetDevice(locatorDevice, "urn:schemas-dranetia-com:device:SystemManagerLocatorDevice:1");

            if (locatorDevice != null)
                OnSMLocatorFound(locatorDevice.Root.RootDevice);
        }

        private void OnDeviceRegistrationStarted()
        {
            if (DeviceRegistrationStarted != null)
                DeviceRegistrationStarted(this, System.EventArgs.Empty);
        }

        private void OnSMSearchStarted()
        {
            if (SMSearchStarted != null)
                SMSearchStarted(this, System.EventArgs.Empty);
        }

        /// <summary>
        /// May run on an SSDP thread or the caller of SetLocator. Setting the field and pulsing
        /// under the lock wakes the waiting search, or makes it skip the wait if the search has not
        /// reached it yet.
        /// </summary>
        private void OnSMLocatorFound(IDevice device)
        {
            lock (_threadLock)
            {
                // First, notify the waiting thread that we finished.
                _smLocator = device;
                Monitor.Pulse(_threadLock);
            }

            // AddDevice returns false for a device the control point already has, so that device
            // is brought back online instead.
            if (!RenvetecCommon.ControlPoint.AddDevice(device))
                // Device already exists; put it online.
                RenvetecCommon.ControlPoint.MakeOnline(device.Root.RootDevice);

            if (SMLocatorFound != null)
                SMLocatorFound(this, new DeviceEventArgs(device));
        }

        private void OnSMLocatorKeyObtained(PublicKey key)
        {
            if (SMLocatorKeyObtained != null)
                SMLocatorKeyObtained(this, new KeyFoundEventArgs(key));
        }


        private void OnPublicKeyRegistered(PublicKey key)
        {
            if (PublicKeyRegistered != null)
                PublicKeyRegistered(this, new KeyFoundEventArgs(key));
        }

        private void OnServerKeyObtained(PublicKey key)
        {
            if (ServerKeyObtained != null)
                ServerKeyObtained(this, new KeyFoundEventArgs(key));
        }

        /// <summary>
        /// Devices that are not SM devices are ignored silently. The root device is what gets
        /// stored and announced.
        /// </summary>
        private void OnSystemManagerFound(IDevice device)
        {
            IDevice sm = Common.GetDevice(device, "urn:schemas-dranetia-com:device:SystemManagerDevice:1");

            if (sm == null)
                return;

            _sm = sm.Root.RootDevice;

            if (!RenvetecCommon.ControlPoint.AddDevice(_sm))
                // Device already exists; put it online.
                RenvetecCommon.ControlPoint.MakeOnline(_sm);

            if (SystemManagerFound != null)
                SystemManagerFound(this, new DeviceEventArgs(_sm));
        }

        private void OnRegistrationFailed()
        {
            if (RegistrationFailed != null)
                RegistrationFailed(this, System.EventArgs.Empty);
        }

        private void OnDeviceRegistrationComplete()
        {
            // Set before the event is raised, so handlers already see IsRegistered as true.
            _isRegistered = true;

            if (DeviceRegistrationComplete != null)
                DeviceRegistrationComplete(this, System.EventArgs.Empty);
        }
    }
}
