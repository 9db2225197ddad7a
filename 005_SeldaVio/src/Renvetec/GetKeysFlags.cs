/*
 * Bit flags selecting key fields; All is zero, so it sets no bit.
 */
using System;

namespace SeldaVio.Renvetec
{
    [Flags]
    public enum GetKeysFlags
    {
        All = 0,
        UDN = 1,
        FriendlyName = (1 << 1),
        PublicKey = (1 << 2),
        AcceptedState = (1 << 3)
    }
}
