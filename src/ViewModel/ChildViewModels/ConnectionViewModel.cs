using GalaSoft.MvvmLight;

namespace MapRouter.ViewModel.ChildViewModels
{
    /// <summary>
    /// One routed cell of the routing grid: the destination socket is its place in the list, the
    /// source socket its row. ConnectionType is "M" or "S" for master or slave, and in the hover
    /// preview "N", "D" or "I" for new, deleted or fed by another port.
    /// </summary>
    public class ConnectionViewModel : ViewModelBase
    {
        private bool _isVisible;
        private uint _sourceSocket;
        private bool _isForeignPort;
        private string _label;
        private string _connectionType;

        public bool IsVisible
        {
            get { return _isVisible; }
            set { Set("IsVisible", ref _isVisible, value); }
        }

        public uint SourceSocket
        {
            get { return _sourceSocket; }
            set { Set("SourceSocket", ref _sourceSocket, value); }
        }

        public bool IsForeignPort
        {
            get { return _isForeignPort; }
            set { Set("IsForeignPort", ref _isForeignPort, value); }
        }

        public string Label
        {
            get { return _label; }
            set { Set("Label", ref _label, value); }
        }

        public string ConnectionType
        {
            get { return _connectionType; }
            set { Set("ConnectionType", ref _connectionType, value); }
        }
    }
}
