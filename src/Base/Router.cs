namespace MapRouter.Base
{
    /// <summary>
    /// The router being edited: its routing map and the device plugged into each port.
    /// </summary>
    public class Router
    {
        static readonly Router _instance = new Router();

        Device[] _devices = new Device[Configuration.NUM_PORTS];

        public static Router Instance
        {
            get { return _instance; }
        }

        public RouterMap RouterMap { get; private set; }

        private Router()
        {
            RouterMap = new RouterMap();
        }

        /// <summary>
        /// Null when the port is empty.
        /// </summary>
        public Device GetDeviceAtPort(uint port)
        {
            return _devices[port];
        }

        /// <summary>
        /// Puts a device on the port; null empties it.
        /// </summary>
        public void ConnectDeviceToPort(uint port, Device device)
        {
            _devices[port] = device;
        }
    }
}
