/*
 * Decides whether an HTTP connection comes from the machine the server runs on. The remote and
 * local addresses are both mapped to IPv6 so that IPv4 and IPv6 forms compare alike. A connection
 * is local when its remote address equals its local address, is a loopback address, or is one of
 * the host's own DNS-resolved addresses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using Microsoft.AspNetCore.Http;

namespace Obratia.Stanza.Authentication
{
    public class IpAuthentication : IIpAuthentication
    {
        /// <summary>
        /// The host's addresses are resolved on first use. With PublicationOnly, racing threads may
        /// each run the lookup, but only one result is kept, and a lookup that throws is not
        /// cached, so it is tried again later.
        /// </summary>
        private static readonly Lazy<HashSet<IPAddress>> LocalHostIps = new(() =>
            Dns.GetHostAddresses(Dns.GetHostName()).Select(ip => ip.MapToIPv6()).ToHashSet(),
            LazyThreadSafetyMode.PublicationOnly);

        private static bool IsAddressLocalHost(IPAddress ipAddress)
        {
            try
            {
                return IPAddress.IsLoopback(ipAddress) || LocalHostIps.Value.Contains(ipAddress);
            }
            catch
            {
                // Any exception, such as a failing DNS lookup, means the address is treated as not
                // local.
                return false;
            }
        }

        public bool IsConnectionLocalHost(ConnectionInfo connection)
        {
            // A null connection or a missing address on either side makes the result false.
            var ipv6RemoteAddress = connection?.RemoteIpAddress?.MapToIPv6();
            var ipv6LocalAddress = connection?.LocalIpAddress?.MapToIPv6();
            return ipv6RemoteAddress != null && ipv6LocalAddress != null 
                                             && (ipv6LocalAddress.Equals(ipv6RemoteAddress)
                                                 || IsAddressLocalHost(ipv6RemoteAddress));
        }
    }
}
