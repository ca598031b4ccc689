using System;
using GalaSoft.MvvmLight.Command;

namespace MapRouter.ViewModel.ChildViewModels
{
    /// <summary>
    /// Hands a view event on to the view model: the view passes the event's args as the command
    /// parameter, and they arrive as OnEvent(this, args).
    /// </summary>
    public class GenericCommandHelper
    {
        public event GenericEventHandler OnEvent;

        public RelayCommand<EventArgs> Command { get; private set; }

        public GenericCommandHelper()
        {
            Command = new RelayCommand<EventArgs>(args => OnEvent?.Invoke(this, args), true);
        }
    }
}
