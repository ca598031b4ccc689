using System.Collections.Generic;
using System.Windows;

namespace MapRouter.ViewModel.Dialogs
{
    /// <summary>
    /// A system message box; the view shows it through MessageBoxPresenter.
    /// </summary>
    public class MessageBoxViewModel : IDialogViewModel
    {
        public string Message { get; private set; }
        public string Caption { get; private set; }
        public MessageBoxButton Buttons { get; private set; }
        public MessageBoxImage Image { get; private set; }
        public MessageBoxResult Result { get; set; }

        public MessageBoxViewModel(string message, string caption, MessageBoxButton buttons, MessageBoxImage image)
        {
            Message = message;
            Caption = caption;
            Buttons = buttons;
            Image = image;
        }

        /// <summary>
        /// Adding itself to the dialogs has the view show it, and Add returns once it is closed.
        /// </summary>
        public MessageBoxResult Show(IList<IDialogViewModel> dialogs)
        {
            dialogs.Add(this);
            dialogs.Remove(this);

            return Result;
        }
    }
}
