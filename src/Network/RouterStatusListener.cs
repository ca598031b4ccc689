/*
 * Listens for router status datagrams on UDP port 7800 while enabled, polling every five seconds,
 * and decodes the per-port device and version bytes. It then sends a
 * RouterReportChangedNotification through the messenger. A new socket is opened each time the
 * listener is enabled and closed when it is disabled. If no valid packet arrives within ten
 * seconds, the watchdog sends a default, disconnected notification.
 */
using System;
using MapRouter.Base;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using GalaSoft.MvvmLight.Messaging;

namespace MapRouter.Network
{
    internal class RouterStatusListener : Listener
    {
        private static readonly int PortToListen = 7800;
        private static readonly string Header = "STATUSDATA";
        private static readonly string Footer = "END";
        private static readonly int ReadIntervalMs = 5000;
        private static readonly int FailureDetectionIntevalMs = ReadIntervalMs * 2;
        private UdpClient udpClient;
        private IPEndPoint ipEndPoint;

        private static readonly RouterStatusListener instance = new RouterStatusListener();

        public static RouterStatusListener Instance
        {
            get { return instance; }
        }

        protected override void TimerCallback(Object state)
        {
            Console.WriteLine("No status data from router in due time, setting IsConnected flag to false");
            // Sent directly from the timer's thread, without going through the UI dispatcher.
            Messenger.Default.Send<RouterReportChangedNotification>(new RouterReportChangedNotification());
        }

        private RouterStatusListener()
            : base(ReadIntervalMs, FailureDetectionIntevalMs)
        {
        }

        protected override void PrepareReceiveData()
        {
            udpClient = new UdpClient(PortToListen);
            ipEndPoint = new IPEndPoint(IPAddress.Any, 0);

            Console.WriteLine("Started listening for UDP messages on port {0}", PortToListen);
        }

        protected override bool ReceiveData()
        {
            try
            {
                // payload consists of N bytes for version and device IDs:
                const int payloadLength = (int)Configuration.NUM_PORTS * 2;

                // The header adds 10 characters and the footer 3, so with four ports the packet
                // would be 10 + 3 + 8 = 21 bytes.
                int dataLength = Header.Length + Footer.Length + payloadLength;

                // A shorter queue is treated as no data yet; returning false leaves the watchdog
                // running.
                if (udpClient.Available < (dataLength - 1))
                {
                    // not yet ready to receive... wait for ReadIntervalMs
                    return false;
                }

                // read data from all available packets
                byte[] bytes = udpClient.Receive(ref ipEndPoint);

                // Only the first datagram is decoded; any others queued since the last poll are
                // read and discarded, so the next poll starts from fresh data.
                while (udpClient.Available > 0)
                    udpClient.Receive(ref ipEndPoint);

                // remove footer before checking length as \r will be removed in WLAN data transfer
                int bytesRecCount = bytes.Length;
                string sourceAddr = ipEndPoint?.Address?.ToString();

                // A packet one byte short is accepted too, for the case in the comment above; any
                // other length falls through to return false.
                if (bytesRecCount == dataLength || (bytesRecCount == (dataLength - 1) && sourceAddr != null)) // \r was removed in data transmission
                {
                    Console.WriteLine("Received status data from {0}:", sourceAddr);
                    Console.WriteLine(BitConverter.ToString(bytes, Header.Length, payloadLength));

                    var notification = new RouterReportChangedNotification
                    {
                        isConnected = true,
                        receivedFromIPAddress = sourceAddr
                    };

                    // The payload starts right after the header and holds one byte pair per port,
                    // device id then version, so port i's id sits at offset 10 + 2i.
                    for (int i = 0, j = Header.Length; i < Configuration.NUM_PORTS; ++i, j += 2)
                    {
                        notification.report[i].version = bytes[j + 1].ToString();

                        notification.report[i].reportedDev = Configuration.getDeviceById(bytes[j]);
                    }

                    Messenger.Default.Send<RouterReportChangedNotification>(notification);

                    return true;
                }
            }

            catch (Exception ex)
            {
                Console.WriteLine("Exception thrown in ReceiveData(). Error: " + ex.Message);
            }

            return false;
        }

        protected override void FinaliseReceiveData()
        {
            udpClient.Close();
        }
    }
}
