using System.Windows;
using MapRouter.ViewModel.ChildViewModels;

namespace MapRouter.ViewModel.Dialogs
{
    /// <summary>
    /// A question with OK and Cancel, or with a third button that answers No.
    /// </summary>
    public class CustomDialogViewModel : DialogViewModelBase
    {
        private string _message;

        public CustomDialogViewModel()
            : this("OK", null, "Cancel")
        {
        }

        /// <summary>
        /// A null noLabel leaves the No button out.
        /// </summary>
        public CustomDialogViewModel(string okLabel, string noLabel, string cancelLabel)
        {
            Title = "NetCOMMS";
            OkButton.Label = okLabel;
            CancelButton.Label = cancelLabel;

            NoButton = new ButtonViewModel { Label = noLabel, IsVisible = noLabel != null };
            NoButton.OnClicked += (s, e) => Close(MessageBoxResult.No);
        }

        public ButtonViewModel NoButton { get; private set; }

        public string Message
        {
            get { return _message; }
            set { Set("Message", ref _message, value); }
        }
    }
}
