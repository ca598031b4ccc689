/*
 * Shows a WPF message box built from the view model and stores the clicked result back on it.
 */
using MapRouter.ViewModel.Dialogs;
using System.Windows;

namespace MapRouter.Dialogs
{
    public class MessageBoxPresenter : IDialogBoxPresenter<MessageBoxViewModel>
    {
        public void Show(MessageBoxViewModel vm)
        {
            vm.Result = MessageBox.Show(vm.Message, vm.Caption, vm.Buttons, vm.Image);
        }
    }
}
