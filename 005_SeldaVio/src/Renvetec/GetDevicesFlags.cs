using System;

namespace SeldaVio.Renvetec
{
    /// <summary>
    /// Flags to indicate what information about a device should be retrieved.
    /// </summary>
    [Flags]
    public enum GetDevicesFlags
    {
        /// <summary>
        /// UDN is zero, so it is always included and cannot be tested with a bit check.
        /// </summary>
        UDN = 0,
        DbId = (1 << 0),
        Type = (1 << 1),
        State = (1 << 2),
        /// <summary>
        /// Bit 3 is left unused.
        /// </summary>
        Attributes = (1 << 4),
        ServiceInfo = (1 << 5),
    }
}
