namespace MapRouter.Base
{
    public enum Routing_Edit_Mode { Set, Invert, Clear }

    public enum Routing_Master_Edit_Mode { Master, Slave, Auto }

    /// <summary>
    /// The source that feeds a destination socket. A new link starts as master; the master/slave
    /// logic of RouterMap demotes it where another console destination already holds the role.
    /// </summary>
    public class Connection
    {
        public uint srcPort;
        public uint srcSocket;
        public bool isMaster;

        public Connection(uint srcPort, uint srcSocket)
        {
            this.srcPort = srcPort;
            this.srcSocket = srcSocket;
            isMaster = true;
        }
    }

    /// <summary>
    /// A link together with the destination port and socket it feeds.
    /// </summary>
    public class ConnectionExt
    {
        public uint dstPort;
        public uint dstSocket;
        public Connection sourceLink;

        public ConnectionExt(uint dstPort, uint dstSocket, Connection sourceLink)
        {
            this.dstPort = dstPort;
            this.dstSocket = dstSocket;
            this.sourceLink = sourceLink;
        }
    }

    public class PortParameters
    {
        public bool IsPortRedundant { get; set; }
    }

    /// <summary>
    /// Sent when the routing of a port changed, so its view refreshes.
    /// </summary>
    public class PortNotification
    {
        public uint port;
    }
}
