using System.Collections.ObjectModel;
using MapRouter.ViewModel.ChildViewModels;

namespace MapRouter.ViewModel.Dialogs
{
    /// <summary>
    /// Edits the names of a device's sockets; the caller fills Sockets and applies the labels when
    /// Result is OK.
    /// </summary>
    public class SocketNamesEditDialogViewModel : DialogViewModelBase
    {
        public SocketNamesEditDialogViewModel(string title)
        {
            Title = title;
            Sockets = new ObservableCollection<ConnectionLabelViewModel>();
        }

        public ObservableCollection<ConnectionLabelViewModel> Sockets { get; private set; }
    }
}
