/*
 * Compares IP addresses byte by byte so that they sort numerically. The untyped overload first
 * turns IPAddress objects or parseable strings into addresses. Anything else becomes null, and
 * null sorts before every real address.
 */
using System.Collections;
using System.Collections.Generic;
using System.Net;

namespace Renvetec.Controls
{
    /// <summary>
    /// Orders IP addresses numerically (10.0.0.9 before 10.0.0.10), IPv4 before IPv6. Accepts
    /// IPAddress values or their text; anything else sorts first.
    /// </summary>
    public class IPAddressComparer : IComparer, IComparer<IPAddress>
    {
        public int Compare(object x, object y)
        {
            return Compare(ToAddress(x), ToAddress(y));
        }

        public int Compare(IPAddress x, IPAddress y)
        {
            if (x == null || y == null)
                return x == null ? (y == null ? 0 : -1) : 1;

            byte[] a = x.GetAddressBytes();
            byte[] b = y.GetAddressBytes();
            // An IPv4 address has 4 bytes and an IPv6 address 16, so this length check alone puts
            // every IPv4 address before any IPv6 one.
            if (a.Length != b.Length)
                return a.Length.CompareTo(b.Length);

            for (int i = 0; i < a.Length; i++)
                if (a[i] != b[i])
                    return a[i].CompareTo(b[i]);
            return 0;
        }

        private static IPAddress ToAddress(object value)
        {
            IPAddress address = value as IPAddress;
            if (address == null && value is string)
                IPAddress.TryParse((string)value, out address);
            return address;
        }
    }
}
