// Stand-in for the 12-port audio network router, so that NetCOMMS's on-line jobs can run
// without the device. It keeps the map uploaded to it over TCP (port 9760) and sends its status
// datagram every second (UDP port 7800). The devices on its ports come from the command line,
// like plugging them in.
//
//   RouterStub.exe [--listen address] [--status-to address] [port=id[:version] ...]
//
// --listen: the address taking map transfers (default: all); --status-to: where the status goes
// (default 127.0.0.1); port=id:version: the device id (NetCOMMS's Device_Type value) and version
// reported on port 1..12, e.g. 1=5:2 for a CDC8 of version 2 on port 1.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace RouterStub
{
    class Program
    {
        const int MapPort = 9760;
        const int StatusPort = 7800;
        const int NumPorts = 12;
        const byte Esc = 27;
        const byte Ack = 6;
        const byte Nak = 21;

        /// <summary>
        /// The stored map: the XML text of each port, keyed by port number (1..12).
        /// </summary>
        static SortedDictionary<byte, byte[]> _storedMap = new SortedDictionary<byte, byte[]>();

        static void Main(string[] args)
        {
            IPAddress listenAddress = IPAddress.Any;
            IPAddress statusAddress = IPAddress.Loopback;
            byte[] portStatus = new byte[NumPorts * 2];

            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--listen")
                    listenAddress = IPAddress.Parse(args[++i]);
                else if (args[i] == "--status-to")
                    statusAddress = IPAddress.Parse(args[++i]);
                else
                {
                    string[] port = args[i].Split('=', ':');
                    int index = (int.Parse(port[0]) - 1) * 2;
                    portStatus[index] = byte.Parse(port[1]);
                    portStatus[index + 1] = port.Length > 2 ? byte.Parse(port[2]) : (byte)1;
                }
            }

            new Thread(() => SendStatus(new IPEndPoint(statusAddress, StatusPort), portStatus)) { IsBackground = true }.Start();

            var listener = new TcpListener(listenAddress, MapPort);
            listener.Start();
            Console.WriteLine("Router stand-in: maps on {0}:{1}, status to {2}:{3}", listenAddress, MapPort, statusAddress, StatusPort);

            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        /// <summary>
        /// "STATUSDATA", then the device id and version of each port, then "END", every second.
        /// </summary>
        static void SendStatus(IPEndPoint target, byte[] portStatus)
        {
            byte[] datagram = Encoding.ASCII.GetBytes("STATUSDATA").Concat(portStatus).Concat(Encoding.ASCII.GetBytes("END")).ToArray();

            using (var udpClient = new UdpClient())
            {
                while (true)
                {
                    udpClient.Send(datagram, datagram.Length, target);
                    Thread.Sleep(1000);
                }
            }
        }

        /// <summary>
        /// Each packet is a 3-byte header (port 1..12 or a command byte, then the little-endian
        /// total length) and its data. 'S' starts a new map, a port packet holds that port's XML
        /// ended by ESC, 'P' stores the new map, and each of these is answered with a short reply.
        /// 'M' is answered with the stored map.
        /// </summary>
        static void Serve(TcpClient client)
        {
            var newMap = new SortedDictionary<byte, byte[]>();

            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                byte[] header;
                while ((header = Read(stream, 3)) != null)
                {
                    byte[] data = Read(stream, (header[1] | header[2] << 8) - 3);
                    if (data == null)
                        break;

                    byte reply = Ack;
                    switch (header[0])
                    {
                        case (byte)'S':
                            newMap = new SortedDictionary<byte, byte[]>();
                            break;
                        case (byte)'P':
                            _storedMap = newMap;
                            Console.WriteLine("Stored a map of {0} ports", newMap.Count);
                            break;
                        case (byte)'M':
                            SendMap(stream, _storedMap);
                            continue;
                        default:
                            if (header[0] >= 1 && header[0] <= NumPorts && data.Length > 0 && data[data.Length - 1] == Esc)
                                newMap[header[0]] = data.Take(data.Length - 1).ToArray();
                            else
                                reply = Nak;
                            break;
                    }

                    stream.Write(new[] { header[0], reply }, 0, 2);
                }
            }
        }

        /// <summary>
        /// Each stored port as a packet of the upload's form, then a header whose port is 0.
        /// </summary>
        static void SendMap(NetworkStream stream, SortedDictionary<byte, byte[]> map)
        {
            var packets = new MemoryStream();

            foreach (var port in map)
            {
                int length = port.Value.Length + 4;
                packets.Write(new[] { port.Key, (byte)(length & 255), (byte)(length >> 8) }, 0, 3);
                packets.Write(port.Value, 0, port.Value.Length);
                packets.WriteByte(Esc);
            }
            packets.Write(new byte[] { 0, 3, 0 }, 0, 3);

            stream.Write(packets.ToArray(), 0, (int)packets.Length);
        }

        /// <summary>
        /// Exactly count bytes, or null when the peer closes first.
        /// </summary>
        static byte[] Read(NetworkStream stream, int count)
        {
            byte[] buffer = new byte[count];

            for (int read = 0, n; read < count; read += n)
                if ((n = stream.Read(buffer, read, count - read)) == 0)
                    return null;

            return buffer;
        }
    }
}
