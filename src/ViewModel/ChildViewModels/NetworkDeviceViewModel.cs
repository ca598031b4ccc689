using System.Collections.Generic;
using MapRouter.Base;
using static MapRouter.Base.Configuration;

namespace MapRouter.ViewModel.ChildViewModels
{
    /// <summary>
    /// A console host found on the network; clicking it assigns it to the selected device. The
    /// device is null while the host has not yet answered with its console info.
    /// </summary>
    public class NetworkDeviceViewModel : ButtonViewModel
    {
        private NetworkDevice _device;

        public NetworkDeviceViewModel(NetworkDevice device, string networkId)
        {
            _device = device;
            NetworkId = networkId;
            Label = networkId;
        }

        public string NetworkId { get; private set; }

        public Device_Type TypeId
        {
            get { return _device == null ? Device_Type.Unknown : _device.DeviceDefinition.TypeId; }
        }

        /// <summary>
        /// The entries of the console info for display; null while unknown.
        /// </summary>
        public Dictionary<string, string> NetworkDeviceInfo
        {
            get { return _device?.NetworkDeviceInfo; }
        }
    }
}
