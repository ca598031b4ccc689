using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using MapRouter.Base;

namespace MapRouter.ViewModel.ChildViewModels
{
    /// <summary>
    /// One router port: the device the Router holds on it, its flags on the main page and on the
    /// routing page, and what the router reports for it. OnClicked comes from the main page's
    /// tile, OnClickedForRouting from the routing page with the option "from" or "to".
    /// </summary>
    public class DeviceViewModel : ButtonViewModel
    {
        private bool _isRedundant;
        private bool _isOpticalConnection;
        private bool _isSelectedAsSource;
        private bool _isSelectedAsDestination;
        private bool _isShownAsSource;
        private bool _isShownAsDestination;
        private bool _isFaulty;
        private Configuration.DeviceDefinition _reportedDeviceDefinition;
        private string _reportedDeviceVersion;

        public event ClickForRoutingHandler OnClickedForRouting;

        public RelayCommand<string> ClickForRoutingCommand { get; private set; }

        public DeviceViewModel(uint portIndex)
        {
            PortIndex = portIndex;
            ClickForRoutingCommand = new RelayCommand<string>(option => OnClickedForRouting?.Invoke(this, option), true);

            Messenger.Default.Register<PortNotification>(this, m =>
            {
                if (m.port == PortIndex)
                    RaisePropertyChanged("IsRouted");
            });
        }

        public uint PortIndex { get; private set; }

        public string PortName
        {
            get { return "Port " + (PortIndex + 1); }
        }

        /// <summary>
        /// The device the Router holds on this port; null when the port is empty. A port that
        /// loses its device is neither FROM nor TO on the routing page.
        /// </summary>
        public Device Device
        {
            get { return Router.Instance.GetDeviceAtPort(PortIndex); }
            set
            {
                Router.Instance.ConnectDeviceToPort(PortIndex, value);
                if (value == null)
                    IsSelectedAsSource = IsSelectedAsDestination = false;
                RaisePropertyChanged("Device");
                RaisePropertyChanged("Name");
                RaisePropertyChanged("AssignedNetworkId");
                RaisePropertyChanged("IsConflictDetected");
            }
        }

        public string Name
        {
            get { return Device?.AssignedName; }
            set
            {
                Device.AssignedName = value;
                RaisePropertyChanged("Name");
            }
        }

        public string AssignedNetworkId
        {
            get { return Device?.AssignedNetworkId; }
            set
            {
                Device.AssignedNetworkId = value;
                RaisePropertyChanged("AssignedNetworkId");
            }
        }

        public bool IsRouted
        {
            get { return Router.Instance.RouterMap.IsPortRouted(PortIndex); }
        }

        public bool IsRedundant
        {
            get { return _isRedundant; }
            set { Set("IsRedundant", ref _isRedundant, value); }
        }

        public bool IsOpticalConnection
        {
            get { return _isOpticalConnection; }
            set { Set("IsOpticalConnection", ref _isOpticalConnection, value); }
        }

        public bool IsSelectedAsSource
        {
            get { return _isSelectedAsSource; }
            set { Set("IsSelectedAsSource", ref _isSelectedAsSource, value); }
        }

        public bool IsSelectedAsDestination
        {
            get { return _isSelectedAsDestination; }
            set { Set("IsSelectedAsDestination", ref _isSelectedAsDestination, value); }
        }

        public bool IsShownAsSource
        {
            get { return _isShownAsSource; }
            set { Set("IsShownAsSource", ref _isShownAsSource, value); }
        }

        public bool IsShownAsDestination
        {
            get { return _isShownAsDestination; }
            set { Set("IsShownAsDestination", ref _isShownAsDestination, value); }
        }

        /// <summary>
        /// The device the router reports on this port; null when it reports none.
        /// </summary>
        public Configuration.DeviceDefinition ReportedDeviceDefinition
        {
            get { return _reportedDeviceDefinition; }
            set
            {
                if (Set("ReportedDeviceDefinition", ref _reportedDeviceDefinition, value))
                    RaisePropertyChanged("IsConflictDetected");
            }
        }

        public string ReportedDeviceVersion
        {
            get { return _reportedDeviceVersion; }
            set { Set("ReportedDeviceVersion", ref _reportedDeviceVersion, value); }
        }

        /// <summary>
        /// The router reports a device on this port that differs from the one assigned to it.
        /// </summary>
        public bool IsConflictDetected
        {
            get { return _reportedDeviceDefinition != null && (Device == null || Device.DeviceDefinition.TypeId != _reportedDeviceDefinition.TypeId); }
        }

        public bool IsFaulty
        {
            get { return _isFaulty; }
            set { Set("IsFaulty", ref _isFaulty, value); }
        }
    }
}
