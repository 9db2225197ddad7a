/*
 * Validates the NSM's failover address on interface eth0:1 against the main address on eth0 over
 * an SSH shell. Each interface's address and mask are scraped from ifconfig output. The check
 * fails when either value cannot be parsed, when the masks differ, or when the two addresses fall
 * in different networks under the shared mask.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using Renvetec.Core;
using SeldaVio;
using SeldaVio.Renvetec;
using QuaviZa.Diagnostics.Services;

namespace QuaviZa.Diagnostics.DiagnosticsClasses
{
    /// <summary>
    /// Diagnostic for validating the failover settings.
    /// </summary>
    public class NsmManagerValidation : NsmDiagnostic
    {
        public NsmManagerValidation(ISshManager sshManager)
            : base(sshManager)
        {

        }

        public override string Description
        {
            get { return "Validate that the NSM's failover ip is setup correctly."; }
        }

        protected override DiagnosticOverallResult RunInternal(Tamir.SharpSsh.SshShell shell, RenvetecDevice device, ILogger log)
        {
            // Check to make sure this is an OS shell.
            var res = base.RunInternal(shell, device, log);
            if (res != DiagnosticOverallResult.Pass)
                return res;

            IPAddress eth1Ip, eth0Ip;
            IPAddress eth1Mask, eth0Mask;

            if (!GetInterfaceProperties(shell, "eth0:1", out eth1Ip, out eth1Mask))
            {
                log.LogError("Could not determine interface info for eth0:1");
                return DiagnosticOverallResult.Fail;
            }

            // A loopback address on eth0:1 ends the check with the passing base result, without
            // reading eth0.
            if (eth1Ip.Equals(IPAddress.Loopback))
                return res;

            if (!GetInterfaceProperties(shell, "eth0", out eth0Ip, out eth0Mask))
            {
                log.LogError("Could not determine interface info for eth0");
                return DiagnosticOverallResult.Fail;
            }

            // Masks are compared first, because the network test below applies only the eth0 mask
            // to both addresses.
            if (!eth1Mask.Equals(eth0Mask))
            {
                log.LogError("Failover and Main interface subnet masks do not match.");
                return DiagnosticOverallResult.Fail;
            }

            if (!AreSameSubnet(eth0Ip, eth1Ip, eth0Mask))
            {
                log.LogError("Failover and Main interface are not on the same subnet.");
                return DiagnosticOverallResult.Fail;
            }

            log.Log("Manager validation was successful.", Level.Debug);
            return res;
        }

        static bool AreSameSubnet(IPAddress mainIp, IPAddress failoverIp, IPAddress mask)
        {
            var networkAddr1 = GetNetworkAddress(mainIp, mask);
            var networkAddr2 = GetNetworkAddress(failoverIp, mask);

            // The networks match only if every byte is equal; the index walk assumes both arrays
            // have the same length, as two IPv4 addresses do.
            return !networkAddr1.Where((t, i) => t != networkAddr2[i]).Any();
        }

        private static byte[] GetNetworkAddress(IPAddress ip, IPAddress mask)
        {
            var ipAddr = ip.GetAddressBytes();
            var maskAddr = mask.GetAddressBytes();

            var networkAddr = new byte[ipAddr.Length];
            for (int i = 0; i < ipAddr.Length; i++)
            {
                networkAddr[i] = (byte)(ipAddr[i] & maskAddr[i]);
            }

            return networkAddr;
        }

        private static bool GetInterfaceProperties(Tamir.SharpSsh.SshShell shell, string iface, out IPAddress addr, out IPAddress subnetMask)
        {
            // The sed keeps only the digits and dots after "inet addr:", and the second command
            // keeps those after "Mask:", so each output should be a bare dotted address.
            var ip = SSH.SendCommand(shell,
                string.Format("ifconfig {0} | grep inet | sed -re \"s/.*inet addr:([0-9\\.]+).*/\\1/g\"", iface));
            var mask = SSH.SendCommand(shell,
                string.Format("ifconfig {0} | grep inet | sed -re \"s/.*Mask:([0-9\\.]+).*/\\1/g\"", iface));

            addr = null;
            subnetMask = null;

            // Evaluation short-circuits: if the address does not parse, the mask is never parsed
            // and stays null, and the caller uses neither value when false is returned.
            return IPAddress.TryParse(ip, out addr) &&
                   IPAddress.TryParse(mask, out subnetMask);
        }
    }
}
