using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;

namespace MapRouter.Network
{
    /// <summary>
    /// Finds the hosts on the local IPv4 networks by pinging every address of each interface's
    /// subnet, this machine's own address included.
    /// </summary>
    class NetworkBrowser
    {
        static readonly int PingTimeoutMs = 500;

        /// <summary>
        /// Adds a host entry for each address that answers. Each address is pinged on its own
        /// thread, so a sweep takes about one timeout. Errors are logged and leave the list as
        /// far as it got.
        /// </summary>
        public static void GetIpList(ref List<IPHostEntry> hostList)
        {
            var hosts = new ConcurrentBag<IPHostEntry>();

            try
            {
                var addresses = new List<IPAddress>();
                foreach (var networkInterface in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (networkInterface.OperationalStatus != OperationalStatus.Up || networkInterface.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                        continue;

                    foreach (var unicastAddress in networkInterface.GetIPProperties().UnicastAddresses)
                        if (unicastAddress.Address.AddressFamily == AddressFamily.InterNetwork)
                            addresses.AddRange(GetSubnetAddresses(unicastAddress.Address, unicastAddress.IPv4Mask));
                }

                var threads = addresses.Distinct().Select(address => new Thread(() =>
                {
                    try
                    {
                        using (var ping = new Ping())
                            if (ping.Send(address, PingTimeoutMs).Status == IPStatus.Success)
                                hosts.Add(GetHostEntry(address));
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Ping of {0} failed: {1}", address, ex.Message);
                    }
                })).ToList();

                threads.ForEach(t => t.Start());
                threads.ForEach(t => t.Join());
            }
            catch (Exception ex)
            {
                Console.WriteLine("An error occurred scanning the local network: " + ex.Message);
            }

            hostList.AddRange(hosts);
        }

        /// <summary>
        /// The host addresses of the subnet, at most the 254 of the /24 around the address.
        /// </summary>
        static IEnumerable<IPAddress> GetSubnetAddresses(IPAddress address, IPAddress mask)
        {
            byte[] bytes = address.GetAddressBytes();
            int hostMask = ~mask.GetAddressBytes()[3] & 255;

            for (int host = 1; host < 255; host++)
                if ((host & ~hostMask) == (bytes[3] & ~hostMask) && (host & hostMask) != 0 && (host & hostMask) != hostMask)
                    yield return new IPAddress(new byte[] { bytes[0], bytes[1], bytes[2], (byte)host });
        }

        /// <summary>
        /// An address with no name is entered under the address itself.
        /// </summary>
        static IPHostEntry GetHostEntry(IPAddress address)
        {
            try
            {
                return Dns.GetHostEntry(address);
            }
            catch (SocketException)
            {
                return new IPHostEntry { HostName = address.ToString(), AddressList = new[] { address } };
            }
        }
    }
}
