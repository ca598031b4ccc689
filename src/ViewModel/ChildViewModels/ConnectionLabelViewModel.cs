/*
 * Holds the bindable state of one socket label, tied to a fixed SocketIndex, and passes the end of
 * an edit on as OnEventRaised. Setters go through MvvmLight's Set, which raises PropertyChanged
 * only on a real change.
 */
using System;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;

namespace MapRouter.ViewModel.ChildViewModels
{
    /// <summary>
    /// The number or the editable name of one socket on the routing page. The view runs
    /// EditedCommand when the user has finished editing Label, which raises OnEventRaised.
    /// </summary>
    public class ConnectionLabelViewModel : ViewModelBase
    {
        private string _label;
        private string _toolTip;
        private bool _isRouted;
        /// <summary>
        /// Labels start visible, not routed and not highlighted.
        /// </summary>
        private bool _isVisible = true;
        private bool _isHighlighted;

        public event GenericEventHandler OnEventRaised;

        public RelayCommand EditedCommand { get; private set; }

        public ConnectionLabelViewModel(uint socketIndex)
        {
            SocketIndex = socketIndex;
            // The command is given no CanExecute, so it can always run, and true keeps the lambda
            // strongly held. Handlers get the label itself as sender with EventArgs.Empty, so they
            // read SocketIndex and Label from it.
            EditedCommand = new RelayCommand(() => OnEventRaised?.Invoke(this, EventArgs.Empty), true);
        }

        /// <summary>
        /// Set only by the constructor, so a label keeps its socket for its whole lifetime.
        /// </summary>
        public uint SocketIndex { get; private set; }

        public string Label
        {
            get { return _label; }
            set { Set("Label", ref _label, value); }
        }

        public string ToolTip
        {
            get { return _toolTip; }
            set { Set("ToolTip", ref _toolTip, value); }
        }

        public bool IsRouted
        {
            get { return _isRouted; }
            set { Set("IsRouted", ref _isRouted, value); }
        }

        public bool IsVisible
        {
            get { return _isVisible; }
            set { Set("IsVisible", ref _isVisible, value); }
        }

        public bool IsHighlighted
        {
            get { return _isHighlighted; }
            set { Set("IsHighlighted", ref _isHighlighted, value); }
        }
    }
}
