using System.Collections.Generic;

namespace MapRouter.Base
{
    /// <summary>
    /// A console found on the network, with the entries of its console info for display.
    /// </summary>
    public class NetworkDevice
    {
        public Configuration.DeviceDefinition DeviceDefinition { get; private set; }
        public string HostName { get; set; }
        public Dictionary<string, string> NetworkDeviceInfo { get; private set; }

        public NetworkDevice(Configuration.DeviceDefinition deviceDefinition)
        {
            DeviceDefinition = deviceDefinition;
            NetworkDeviceInfo = new Dictionary<string, string>();
        }
    }
}
