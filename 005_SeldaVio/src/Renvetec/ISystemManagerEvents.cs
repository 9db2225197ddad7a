using System;

namespace SeldaVio.Renvetec
{
    /// <summary>
    /// Provides a specific event handler for System Manager  online and offline messages.
    /// </summary>
    public interface ISystemManagerEvents
    {
        RenvetecDevice SystemManager { get; }

        /// <summary>
        /// Raised when the System Manager comes online or goes offline; SystemManager gives the
        /// current device.
        /// </summary>
        event EventHandler<RenvetecDeviceEventArgs> SMOnline;
        event EventHandler<RenvetecDeviceEventArgs> SMOffline;
    }
}
