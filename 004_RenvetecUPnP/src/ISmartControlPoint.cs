/*
 * Declares a control point that finds UPnP devices by search or by address, holds the devices it
 * knows, and tracks whether each is online, with optional background polling. Devices are passed
 * as IDevice, and changes reach callers through events for added, updated, online, offline and
 * removed devices and for the start and end of searches and polls. It is disposable, and
 * IsDisposed reports that state.
 */
namespace Renvetec.UPnP
{
    using System;
    using System.Collections.Specialized;

    public interface ISmartControlPoint : IDisposable
    {
        #region Properties

        bool IsDisposed { get; }

        bool LoadServiceInfo { get; set; }

        int SearchThreads { get; set; }

        short SearchTtl { get; set; }

        bool EnableBroadcastSearch { get; set; }

        int SearchTimeout { get; set; }

        int PollThreads { get; set; }

        int PollInterval { get; set; }

        int PollRetries { get; set; }

        bool IsPolling { get; }

        StringCollection SearchTypes { get; }

        #endregion

        void UpdateUdn(IDevice device, string udn);

        bool AddDevice(IDevice device);

        /// <summary>
        /// Overload that takes a url rather than a device instance; like the other overload, it
        /// reports its outcome as a bool.
        /// </summary>
        bool AddDevice(string url);

        bool RemoveDevice(IDevice device);

        void NotifyOnlineStatusChange(IDevice device);

        bool EnsureDeviceOnline(IDevice device);

        void MakeOffline(IDevice device);

        void MakeOnline(IDevice device);

        bool UpdateDevice(IDevice device);

        void ClearDevices();

        bool HasDevice(IDevice device);

        IDevice GetChildDevice(string deviceUdn);

        #region Setup

        void StartListening(int port);

        void Search(int[] ports);

        void Search(int[] ports, int timeout);

        void StopSearch(bool clearBuffer);

        #endregion

        #region Search

        IDevice[] FindDevices(System.Net.IPAddress ip);

        IDevice[] FindDevices(System.Net.IPAddress ip, int timeoutMs);

        /// <summary>
        /// Ports is a params array, so callers may list none, one or several ports after the
        /// timeout.
        /// </summary>
        IDevice[] FindDevices(System.Net.IPAddress ip, int timeoutMs, params int[] ports);

        IDevice FindDevice(string searchType);

        IDevice FindDevice(string searchType, int timeoutMs, params int[] ports);

        #endregion

        #region Polling

        void StartPolling();

        void StopPolling();

        void Poll();

        #endregion

        event EventHandler<DeviceEventArgs> DeviceAdded;

        event EventHandler<DeviceEventArgs> DeviceUpdated;

        event EventHandler<DeviceEventArgs> DeviceOnline;

        /// <summary>
        /// Unlike the other device events, going offline carries DeviceRemoveEventArgs rather than
        /// DeviceEventArgs.
        /// </summary>
        event EventHandler<DeviceRemoveEventArgs> DeviceOffline;

        event EventHandler<DeviceEventArgs> DeviceRemoved;

        event EventHandler SearchStarted;

        event EventHandler SearchComplete;

        event EventHandler SearchStopped;

        event EventHandler PollStarted;

        event EventHandler PollComplete;

    }
}
