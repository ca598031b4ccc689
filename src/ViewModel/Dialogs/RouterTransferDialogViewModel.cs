using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CommonServiceLocator;
using GalaSoft.MvvmLight.Threading;

namespace MapRouter.ViewModel.Dialogs
{
    /// <summary>
    /// Runs a map transfer with the router off the UI thread and shows how it went. Cancel cancels
    /// a transfer under way; OK appears once it has succeeded.
    /// </summary>
    public abstract class RouterTransferDialogViewModel : DialogViewModelBase
    {
        private string _message;
        private CancellationTokenSource _cancellation = new CancellationTokenSource();

        protected RouterTransferDialogViewModel(string title)
        {
            Title = title;
            OkButton.IsVisible = false;
            CancelButton.OnClicked += (s, e) => _cancellation.Cancel();
        }

        public string Message
        {
            get { return _message; }
            set { Set("Message", ref _message, value); }
        }

        /// <summary>
        /// Runs transfer with the router address that the status listener reported, then hands its
        /// outcome to finished on the UI thread. Without an address nothing is transferred.
        /// </summary>
        protected void Start(Func<string, CancellationToken, bool> transfer, Action<bool> finished)
        {
            string address = ServiceLocator.Current.GetInstance<RouterViewModel>().IpAddress;

            if (string.IsNullOrEmpty(address))
            {
                Message = "The router is not on-line. Go on-line and wait until the router's status is shown.";
                CancelButton.Label = "Close";
                return;
            }

            Message = string.Format("Transferring the map with the router at {0}...", address);

            Task.Run(() => transfer(address, _cancellation.Token)).ContinueWith(t => DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                CancelButton.Label = "Close";
                finished(t.Result);
            }));
        }

        protected void Succeeded(string message)
        {
            Result = MessageBoxResult.OK;
            Message = message;
            OkButton.IsVisible = true;
            CancelButton.IsVisible = false;
        }
    }
}
