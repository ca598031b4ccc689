using System.Linq;

namespace MapRouter.Base
{
    /// <summary>
    /// The router's fixed sizes and the table of the devices that can sit on its ports.
    /// </summary>
    public class Configuration
    {
        public const uint NUM_PORTS = 12;

        /// <summary>
        /// Two racks of 64 sockets each.
        /// </summary>
        public const uint MaxRoutedSockets = 128;

        /// <summary>
        /// The value of each type is the id the router reports for it in its status data.
        /// </summary>
        public enum Device_Type { Unknown, CDC5, CDC6, CDC7, CDC7s, CDC8, MC_3216C, MC_6448 }

        public enum Device_Group { Undefined, Console, Stagebox, AES, DANTE, MADI }

        public class DeviceDefinition
        {
            public Device_Type TypeId { get; private set; }
            public string TypeName { get; private set; }
            public Device_Group Group { get; private set; }
            public uint RoutingSourceSockets { get; private set; }
            public uint RoutingDestinationSockets { get; private set; }
            public bool RedundancySupported { get; private set; }

            public DeviceDefinition(Device_Type typeId, Device_Group group, uint routingSourceSockets, uint routingDestinationSockets, bool redundancySupported)
            {
                TypeId = typeId;
                TypeName = typeId.ToString();
                Group = group;
                RoutingSourceSockets = routingSourceSockets;
                RoutingDestinationSockets = routingDestinationSockets;
                RedundancySupported = redundancySupported;
            }

            /// <summary>
            /// Only consoles answer on the network with their console info.
            /// </summary>
            public bool IsConsoleConnectionInfoSupported()
            {
                return Group == Device_Group.Console;
            }
        }

        static readonly DeviceDefinition[] _devices =
        {
            new DeviceDefinition(Device_Type.Unknown, Device_Group.Undefined, MaxRoutedSockets, MaxRoutedSockets, false),
            new DeviceDefinition(Device_Type.CDC5, Device_Group.Console, MaxRoutedSockets, MaxRoutedSockets, true),
            new DeviceDefinition(Device_Type.CDC6, Device_Group.Console, MaxRoutedSockets, MaxRoutedSockets, true),
            new DeviceDefinition(Device_Type.CDC7, Device_Group.Console, MaxRoutedSockets, MaxRoutedSockets, true),
            new DeviceDefinition(Device_Type.CDC7s, Device_Group.Console, MaxRoutedSockets, MaxRoutedSockets, true),
            new DeviceDefinition(Device_Type.CDC8, Device_Group.Console, MaxRoutedSockets, MaxRoutedSockets, true),
            new DeviceDefinition(Device_Type.MC_3216C, Device_Group.Stagebox, 32, 16, true),
            new DeviceDefinition(Device_Type.MC_6448, Device_Group.Stagebox, 64, 48, true),
        };

        public static DeviceDefinition getDeviceByTypeId(Device_Type typeId)
        {
            return _devices.FirstOrDefault(d => d.TypeId == typeId);
        }

        /// <summary>
        /// Reads the TYPE text of a map file; null when the name is unknown.
        /// </summary>
        public static DeviceDefinition getDeviceByTypeName(string typeName)
        {
            return _devices.FirstOrDefault(d => d.TypeName == typeName);
        }

        /// <summary>
        /// Reads the device id the router reports for a port. 0 means no device, and an id not in
        /// the table gives null too.
        /// </summary>
        public static DeviceDefinition getDeviceById(byte id)
        {
            return id == 0 ? null : _devices.FirstOrDefault(d => (byte)d.TypeId == id);
        }
    }
}
