namespace SeldaVio.Renvetec
{
    public enum DeviceState
    {
        /// <summary>
        /// Zero means no state is known; the named states start at 1.
        /// </summary>
        None = 0,
        Synced = 1,
        Online = 2,
        Offline = 3,
        NotSynced = 4,
        unknown = None,
        Sync = Synced,
        on = Online,
        off = Offline,
        Gone = Offline,
    }
}
