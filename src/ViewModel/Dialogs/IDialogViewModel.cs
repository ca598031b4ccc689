using System;

namespace MapRouter.ViewModel.Dialogs
{
    /// <summary>
    /// A view model that the main view shows as a dialog once it is added to MainViewModel.Dialogs.
    /// </summary>
    public interface IDialogViewModel
    {
    }

    /// <summary>
    /// A dialog with a window of its own. A modal one has closed by the time
    /// MainViewModel.ShowDialog returns; DialogClosing asks the view to close the window.
    /// </summary>
    public interface IUserDialogViewModel : IDialogViewModel
    {
        bool IsModal { get; }

        void RequestClose();

        event EventHandler DialogClosing;
    }

    /// <summary>
    /// Shows a dialog view model of type T, returning once the dialog has closed.
    /// </summary>
    public interface IDialogBoxPresenter<T> where T : IDialogViewModel
    {
        void Show(T vm);
    }
}
