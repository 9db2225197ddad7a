/*
 * Converts between a network prefix length and the matching subnet mask address, in both
 * directions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;

namespace Renvetec.Net {
    public class CidrHelper {
        public static IPAddress ToIPAddress(int bitCount, bool ipv6 = false) {
            var lastOctetVal = ipv6 ? 16 : 4;
            var octets = new List<byte>(lastOctetVal);
            while (bitCount >= 8) {
                octets.Add(255);
                bitCount -= 8;
            }
            // The 0 to 7 bits left over become one byte with that many high bits set; for 20 bits,
            // two 255 bytes leave 4, which gives 240.
            switch (bitCount) {
                case 7: octets.Add(254); break;
                case 6: octets.Add(252); break;
                case 5: octets.Add(248); break;
                case 4: octets.Add(240); break;
                case 3: octets.Add(224); break;
                case 2: octets.Add(192); break;
                case 1: octets.Add(128); break;
            }

            // Pads with zero bytes to 4 or 16 so IPAddress gets a full IPv4 or IPv6 byte array; 20
            // bits yields 255.255.240.0.
            while (octets.Count < lastOctetVal)
                octets.Add(0);

            return new IPAddress(octets.ToArray());
        }

        public static int FromIPAddress(IPAddress address) {
            byte[] addressBytes = address.GetAddressBytes();
            int ret = 0;
            foreach (var b in addressBytes) {
                var testVal = (byte)0x80;
                for (int i = 0; i < 8; i++) {
                    if ((testVal & b).Equals(testVal)) {
                        ret++;
                        testVal >>= 1;
                    } else
                        return ret;
                }
            }
            return ret;
        }
    }
}
