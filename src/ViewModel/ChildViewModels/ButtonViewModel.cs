/*
 * Holds the bindable state of one button and turns its command into the OnClicked event. Each
 * property setter goes through MvvmLight's Set, which raises PropertyChanged only when the value
 * actually changes, so bindings see no extra notifications when the same value is set again.
 */
using System;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;

namespace MapRouter.ViewModel.ChildViewModels
{
    public delegate void ButtonClickHandler(object sender, EventArgs e);
    public delegate void GenericEventHandler(object sender, EventArgs e);
    public delegate void ClickForRoutingHandler(object sender, string option);

    /// <summary>
    /// A button of the views: its texts and state, and the command that raises OnClicked.
    /// </summary>
    public class ButtonViewModel : ViewModelBase
    {
        private string _label;
        private string _toolTipHeader;
        private string _toolTip;
        /// <summary>
        /// A new button starts enabled and visible but not selected.
        /// </summary>
        private bool _isEnabled = true;
        private bool _isSelected;
        private bool _isVisible = true;

        public event ButtonClickHandler OnClicked;

        /// <summary>
        /// Raises OnClicked while the button is enabled; a shortcut key reaches the command even
        /// when the button is disabled.
        /// </summary>
        public RelayCommand ClickCommand { get; private set; }

        public ButtonViewModel()
        {
            // The command is given no CanExecute, so it can always run; the IsEnabled check inside
            // decides whether OnClicked fires. Passing true makes RelayCommand hold the lambda
            // strongly rather than through a weak reference, so it is not collected while the
            // button lives.
            ClickCommand = new RelayCommand(() => { if (IsEnabled) OnClicked?.Invoke(this, EventArgs.Empty); }, true);
        }

        public string Label
        {
            get { return _label; }
            set { Set("Label", ref _label, value); }
        }

        public string ToolTipHeader
        {
            get { return _toolTipHeader; }
            set { Set("ToolTipHeader", ref _toolTipHeader, value); }
        }

        public string ToolTip
        {
            get { return _toolTip; }
            set { Set("ToolTip", ref _toolTip, value); }
        }

        public bool IsEnabled
        {
            get { return _isEnabled; }
            set { Set("IsEnabled", ref _isEnabled, value); }
        }

        public bool IsSelected
        {
            get { return _isSelected; }
            set { Set("IsSelected", ref _isSelected, value); }
        }

        public bool IsVisible
        {
            get { return _isVisible; }
            set { Set("IsVisible", ref _isVisible, value); }
        }
    }
}
