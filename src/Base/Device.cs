using System.Collections.Generic;

namespace MapRouter.Base
{
    /// <summary>
    /// A device placed on a port: its type, the names the user gave it and its sockets, and the
    /// network device (console host) it is assigned to.
    /// </summary>
    public class Device
    {
        public Configuration.DeviceDefinition DeviceDefinition { get; private set; }
        public string AssignedName { get; set; }
        public string AssignedNetworkId { get; set; }

        /// <summary>
        /// Socket names keyed by the 0-based socket number.
        /// </summary>
        public Dictionary<uint, string> RoutingSourceSocketNames { get; private set; }
        public Dictionary<uint, string> RoutingDestinationSocketNames { get; private set; }

        public Device(Configuration.DeviceDefinition deviceDefinition)
        {
            DeviceDefinition = deviceDefinition;
            RoutingSourceSocketNames = new Dictionary<uint, string>();
            RoutingDestinationSocketNames = new Dictionary<uint, string>();
        }
    }
}
