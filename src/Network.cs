/*
 * Returns the IPv4 and IPv6 unicast addresses of every network interface whose status is Up, in
 * enumeration order; interfaces in any other state contribute nothing.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;

namespace Norvilin.Robobase
{
    public static class Network
    {
        public static IPAddress[] GetAllAvaliableIPAddress()
        {
            var list = new List<IPAddress>();
            foreach (var networkInterface in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (networkInterface.OperationalStatus == OperationalStatus.Up)
                {
                    var ipInfos = networkInterface.GetIPProperties().UnicastAddresses;
                    foreach (var unicastIpAddressInformation in ipInfos)
                    {
                        // Only these two address families are kept; an address of any other family
                        // is skipped.
                        if (unicastIpAddressInformation.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                            list.Add(unicastIpAddressInformation.Address);
                        if (unicastIpAddressInformation.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
                            list.Add(unicastIpAddressInformation.Address);
                    }
                }
            }

            return list.ToArray();
        }
    }
}
