/*
 * Gives every dialog its OK and Cancel buttons and turns a click on either into a Result, followed
 * by a request that the view close the window.
 */
using System;
using System.Windows;
using GalaSoft.MvvmLight;
using MapRouter.ViewModel.ChildViewModels;

namespace MapRouter.ViewModel.Dialogs
{
    /// <summary>
    /// A modal dialog with OK and Cancel buttons. Result stays Cancel when the window is closed
    /// any other way.
    /// </summary>
    public abstract class DialogViewModelBase : ViewModelBase, IUserDialogViewModel
    {
        private string _title;

        public event EventHandler DialogClosing;

        protected DialogViewModelBase()
        {
            Result = MessageBoxResult.Cancel;

            OkButton = new ButtonViewModel { Label = "OK" };
            OkButton.OnClicked += (s, e) => Close(MessageBoxResult.OK);

            CancelButton = new ButtonViewModel { Label = "Cancel" };
            CancelButton.OnClicked += (s, e) => Close(MessageBoxResult.Cancel);
        }

        public bool IsModal
        {
            get { return true; }
        }

        public string Title
        {
            get { return _title; }
            set { Set("Title", ref _title, value); }
        }

        public MessageBoxResult Result { get; protected set; }

        public ButtonViewModel OkButton { get; private set; }

        public ButtonViewModel CancelButton { get; private set; }

        /// <summary>
        /// Result is set before DialogClosing is raised, so a handler of that event already sees
        /// the answer of the button that was clicked.
        /// </summary>
        protected void Close(MessageBoxResult result)
        {
            Result = result;
            RequestClose();
        }

        /// <summary>
        /// Raises DialogClosing without touching Result, so a close requested from outside keeps
        /// Cancel unless a button set something else first.
        /// </summary>
        public void RequestClose()
        {
            DialogClosing?.Invoke(this, EventArgs.Empty);
        }
    }
}
