/*
 * Downloads and uploads the router's per-port map over TCP port 9760, converting between the
 * router's packet stream and an XML document of Port elements. Every packet begins with a
 * three-byte header: a command or port byte, then the total packet length as a little-endian
 * 16-bit value that includes the header. Map packets carry XML text followed by an ESC byte (27).
 * An upload sends a start packet, one packet per port and a stop packet, reading a reply after
 * each. A download sends one request packet and reads port packets until a read fails or a packet
 * is rejected.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using System.Windows;
using System.Xml.Linq;
using MapRouter.Base;

namespace MapRouter.Network
{
    class RouterTcpClient
    {
        static readonly int PortToConnect = 9760;

        static readonly int BufferSize = 4096;

        /// <summary>
        /// Reads port packets only while data is already waiting on the stream, and keeps a packet
        /// only if a single Read returns all its bytes and the last one is ESC.
        /// </summary>
        static bool GetdMapForPort(NetworkStream netStream, out XDocument xmlDoc)
        {
            byte[] buffer = new byte[] { 77, 0, 0, 0, 0 };
            // The length field holds the array's own length, 5, so the header is [77, 5, 0]
            // followed by two zero bytes.
            buffer[1] = (byte)(buffer.Length & 255);
            buffer[2] = (byte)((buffer.Length >> 8) & 255);
            bool ret = false;
            xmlDoc = new XDocument();

            try
            {
                netStream.Write(buffer, 0, buffer.Length);
                netStream.Flush();

                while (netStream.CanRead && netStream.DataAvailable)
                {
                    byte[] readBuffer = new byte[3]; // we will read packet header first, then packet data
                    if (netStream.Read(readBuffer, 0, readBuffer.Length) == readBuffer.Length)
                    {
                        if (readBuffer[0] < 1 || readBuffer[0] > Configuration.NUM_PORTS)
                        {
                            break; // this should not happen, at least unless we change protocol
                        }

                        int portNum = (int)readBuffer[0];
                        // The length field counts the 3 header bytes, so they are subtracted: a
                        // header of [1, 0x40, 0x00] leaves 61 payload bytes.
                        int requiredBytes = (int)((int)readBuffer[1] + ((int)readBuffer[2] << 8) - readBuffer.Length);
                        readBuffer = new byte[requiredBytes];
                        int readBytes = netStream.Read(readBuffer, 0, readBuffer.Length);

                        if (readBytes == readBuffer.Length && readBuffer[readBytes - 1] == 27)
                        {
                            string xmlString = System.Text.Encoding.Default.GetString(readBuffer, 0, readBytes - 1);
                            XDocument xml = XDocument.Parse(xmlString);
                            xmlDoc.Add(new XElement("Port",
                                new XAttribute("num", portNum),
                                xml));
                            ret = true;
                        }
                    }
                }


                netStream.Flush();
                netStream.Close();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Exception dowloading router map file: " + ex);
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Returns true only if every packet went out and no cancellation was requested. Connection
        /// and I/O errors are logged and give false, including a reply that does not arrive within
        /// the 2 s read timeout in SendPackage.
        /// </summary>
        public static bool UploadMap(XDocument mapDoc, string ipAddress, CancellationToken cancelationToken)
        {
            Console.WriteLine("Started uploading router map file");
            try
            {
                using (var client = new TcpClient())
                {
                    client.Connect(ipAddress, PortToConnect);

                    var netStream = client.GetStream();
                    netStream.WriteTimeout = 2000;
                    netStream.ReadTimeout = 2000;

                    // One buffer is reused for every packet; SendPackage writes only as many bytes
                    // as the header's length field says, so leftovers from earlier packets are not
                    // sent.
                    var buffer = new byte[BufferSize];

                    buffer[0] = (byte)'S';             // command to start map upload
                    // Start command with a total length of 5: the 3 header bytes and two zero
                    // bytes.
                    buffer[1] = (byte)(5);
                    buffer[2] = (byte)(0);
                    buffer[3] = (byte)(0);
                    buffer[4] = (byte)(0);
                    SendPackage(netStream, buffer);

                    foreach (var portElement in mapDoc.Root.Elements("Port"))
                    {
                        byte port = byte.Parse(portElement.Attribute("num").Value);

                        string strValue = "";

                        // The children of each Port element are joined as XML text; the port
                        // number itself travels only as the header's first byte.
                        foreach (var element in portElement.Elements())
                            strValue += element.ToString();

                        if (strValue.Length > 0)
                        {
                            // Adds 3 header bytes and the trailing ESC: 100 ASCII bytes of XML
                            // give a 104-byte packet, sent as [port, 104, 0, XML..., 27].
                            int length = System.Text.Encoding.ASCII.GetByteCount(strValue) + 4;

                            // A packet over 4096 bytes would not fit the buffer, so that port is
                            // skipped while the remaining ports are still sent.
                            if  ( length > BufferSize )
                            {
                                Console.WriteLine("Skipping upload for port {0} as buffer size = {1} is bigger than {2} bytes", port, length, BufferSize);
                                continue;
                            }

                            length = System.Text.Encoding.ASCII.GetBytes(strValue, 0, strValue.Length, buffer, 3) + 4;
                            buffer[0] = port;
                            buffer[1] = (byte)(length & 255);
                            buffer[2] = (byte)((length >> 8) & 255);
                            buffer[length - 1] = 27;    // ESC
                           
                            

                            // On cancellation the remaining ports are skipped, but the stop packet
                            // below is still sent and the method then returns false.
                            if (cancelationToken.IsCancellationRequested)
                                break;

                            Console.WriteLine("Sending data for port {0}, data length {1}: {2}", port, length, strValue);
                            SendPackage(netStream, buffer);
                        }
                    }

                    buffer[0] = (byte)'P';        // command to stop map upload
                    buffer[1] = (byte)(5);
                    buffer[2] = (byte)(0);
                    buffer[3] = (byte)(0);
                    buffer[4] = (byte)(0);
                    SendPackage(netStream, buffer);
                }

                Console.WriteLine("Success uploading router map file");
                return !cancelationToken.IsCancellationRequested;
            }
            catch (SocketException ex)
            {
                Console.WriteLine("Unable to connect to the router: " + ex);
                return false;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Unable to send data to the router:" + ex);
                return false;
            }

        }

        /// <summary>
        /// Sends the first length bytes of the buffer, taking length from header bytes 1 and 2. It
        /// then blocks in one Read for the router's reply of up to 100 bytes, which is only logged.
        /// </summary>
        static bool SendPackage(NetworkStream netStream, byte[] buffer)
        {
            int length = buffer[1] + (buffer[2] << 8);

            netStream.Write(buffer, 0, length);
            netStream.Flush();

            if (netStream.CanRead)
            {
                var readBuffer = new byte[100];
                var bytesRead = netStream.Read(readBuffer, 0, readBuffer.Length);
                Console.WriteLine("Reply: " + System.BitConverter.ToString(readBuffer, 0, bytesRead));
                return true;
            }
            return false;
        }

        /// <summary>
        /// Reads until the buffer holds requiredBytes, sleeping 100 ms after each read. Reads that
        /// return zero bytes count against a budget of 5 retries, after which it returns false.
        /// </summary>
        static bool GetBytesFromStream(NetworkStream netStream, byte[] readBuffer, int requiredBytes)
        {
            int maxReadRetries = 5;
            int readBytes = 0;

            while (readBytes < requiredBytes)
            {
                int newReadBytes = netStream.Read(readBuffer, readBytes, requiredBytes - readBytes);
                if (newReadBytes == 0)
                {
                    if (maxReadRetries-- == 0)
                    {
                        // Skipped for 3-byte header reads, where running out of data just ends
                        // DownloadMap's loop.
                        if (requiredBytes > 3)
                            Console.WriteLine("Received {0} bytes, expected {1}, no more data available", readBytes, requiredBytes);

                        return false;
                    }
                }
                readBytes += newReadBytes;
                Thread.Sleep(100);
            }

            return true;
        }

        public static bool DownloadMap(out XDocument mapDoc, string ipAddress, CancellationToken cancelationToken)
        {
            Console.WriteLine("Started downloading router map file");

            bool retVal = false;
            // Port elements are appended under this Router root, after FileVersion.
            mapDoc = new XDocument(new XElement("Router", new XElement("FileVersion", "1.0")));

            try
            {
                using (var client = new TcpClient())
                {
                    client.Connect(ipAddress, PortToConnect);

                    var netStream = client.GetStream();
                    netStream.WriteTimeout = 2000;
                    netStream.ReadTimeout = 2000;

                    // Same request as in GetdMapForPort: command byte 77 with a total length of 5.
                    byte[] buffer = new byte[] { 77, 0, 0, 0, 0 };
                    buffer[1] = (byte)(buffer.Length & 255);
                    buffer[2] = (byte)((buffer.Length >> 8) & 255);
                    netStream.Write(buffer, 0, buffer.Length);
                    netStream.Flush();

                    while (netStream.CanRead)
                    {
                        // read in packet header
                        int headerLength = 3;
                        byte[] readBuffer = new byte[headerLength];

                        // A failed header read ends the loop but keeps retVal, so a download that
                        // already received a port still counts as successful.
                        if (!GetBytesFromStream(netStream, readBuffer, headerLength))
                            break;

                        int portNum = (int)readBuffer[0];
                        // Example: header [2, 0x20, 0x00] gives 32 bytes in total, so 29 payload
                        // bytes are read: 28 of XML, then ESC.
                        int totalPacketLength = (int)(readBuffer[1] + (readBuffer[2] << 8));

                        Console.WriteLine("Received header for port={0}, data length={1}", portNum, totalPacketLength);
                        totalPacketLength -= headerLength;

                        // A port outside 1 to NUM_PORTS also ends the loop without clearing
                        // retVal.
                        if (portNum < 1 || portNum > Configuration.NUM_PORTS) // ports are numbered 1,2,3,4,...
                        {
                            break; // this should not happen, at least unless we change protocol
                        }

                        readBuffer = new byte[totalPacketLength];

                        if (!GetBytesFromStream(netStream, readBuffer, totalPacketLength))
                        {
                            retVal = false;
                            break;
                        }

                        if (readBuffer[totalPacketLength - 1] != 27) // should see ESC (0x1B)
                        {
                            Console.WriteLine("Incorrect data terminator: {0:x}", readBuffer[totalPacketLength - 1]);
                            retVal = false;
                            break;
                        }

                        string xmlString = System.Text.Encoding.Default.GetString(readBuffer, 0, totalPacketLength - 1);
                        Console.WriteLine("Success receiving map for port {0}: {1}", portNum, xmlString);
                        // Wraps the text in a Port element carrying the port number, the same
                        // shape UploadMap reads back.
                        XElement xml = XElement.Parse("<Port num=\"" + portNum + "\">" + xmlString + "</Port>");
                        mapDoc.Root.Add(xml);
                        retVal = true;
                    }

                    netStream.Flush();
                    netStream.Close();
                }
                Console.WriteLine("Success downloading router map file");
                // Cancellation is checked only here, after the whole download; a cancelled
                // download returns false even if data arrived.
                return retVal && !cancelationToken.IsCancellationRequested;
            }
            catch (SocketException ex)
            {
                Console.WriteLine("Unable to connect to the router: " + ex);
                return false;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Exception dowloading router map file: " + ex);
                return false;
            }
        }

    }
}
