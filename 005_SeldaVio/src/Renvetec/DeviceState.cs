namespace SeldaVio.Renvetec
{
    public enum DeviceState
    {
        // The System Manager's names share their values: an online device in step with it is
        // "on" (Synced). Where names share a value, ToString gives one of them by their order
        // here: this order gives None, Synced, Online and Offline, the names the device lists and
        // reports show.
        unknown = 0,
        /// <summary>
        /// Zero means no state is known; the named states start at 1.
        /// </summary>
        None = 0,
        Sync = 1,
        on = Sync,
        Synced = 1,
        Online = 2,
        off = 3,
        Offline = 3,
        Gone = Offline,
        NotSynced = 4,
    }
}
