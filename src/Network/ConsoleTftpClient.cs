using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml.Linq;

namespace MapRouter.Network
{
    /// <summary>
    /// Reads a console's info file over TFTP (RFC 1350): a read request in octet mode to port 69,
    /// then every data block is acknowledged until the short last one.
    /// </summary>
    class ConsoleTftpClient
    {
        static readonly int TftpPort = 69;
        static readonly string ConsoleInfoFileName = "ConsoleInfo.xml";
        static readonly int BlockSize = 512;

        const byte OpReadRequest = 1;
        const byte OpData = 3;
        const byte OpAck = 4;

        /// <summary>
        /// Returns false when a block does not come within timeoutMs, when the console answers
        /// with an error, or when the file is not XML.
        /// </summary>
        public static bool DownloadConfigInfo(string host, out XDocument doc, int timeoutMs)
        {
            doc = null;

            try
            {
                using (var udpClient = new UdpClient(AddressFamily.InterNetwork))
                using (var content = new MemoryStream())
                {
                    udpClient.Client.ReceiveTimeout = timeoutMs;

                    IPAddress address = Dns.GetHostAddresses(host).First(a => a.AddressFamily == AddressFamily.InterNetwork);
                    byte[] request = new byte[] { 0, OpReadRequest }.Concat(Encoding.ASCII.GetBytes(ConsoleInfoFileName + "\0octet\0")).ToArray();
                    udpClient.Send(request, request.Length, new IPEndPoint(address, TftpPort));

                    // The console answers from a port of its own, which then takes the acks.
                    int expectedBlock = 1;
                    int dataLength;
                    do
                    {
                        IPEndPoint console = null;
                        byte[] packet = udpClient.Receive(ref console);

                        if (packet.Length < 4 || packet[1] != OpData)
                        {
                            Console.WriteLine("TFTP read of {0} from {1} refused", ConsoleInfoFileName, host);
                            return false;
                        }

                        dataLength = packet.Length - 4;
                        // A repeated block is acknowledged again but not stored twice.
                        if (((packet[2] << 8) | packet[3]) == (expectedBlock & 0xFFFF))
                        {
                            content.Write(packet, 4, dataLength);
                            expectedBlock++;
                        }

                        byte[] ack = { 0, OpAck, packet[2], packet[3] };
                        udpClient.Send(ack, ack.Length, console);
                    } while (dataLength == BlockSize);

                    content.Position = 0;
                    doc = XDocument.Load(content);
                    return true;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("TFTP read of {0} from {1} failed: {2}", ConsoleInfoFileName, host, ex.Message);
                return false;
            }
        }
    }
}
