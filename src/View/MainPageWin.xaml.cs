using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using CommonServiceLocator;
using MapRouter.Dialogs;
using MapRouter.ViewModel;
using MapRouter.ViewModel.Dialogs;

namespace MapRouter.View
{
    /// <summary>
    /// The main window. It shows each dialog view model that is added to MainViewModel.Dialogs.
    /// </summary>
    public partial class MainPageWin : Window
    {
        public MainPageWin()
        {
            InitializeComponent();

            ServiceLocator.Current.GetInstance<MainViewModel>().Dialogs.CollectionChanged += DialogsChanged;
        }

        /// <summary>
        /// A message box goes through MessageBoxPresenter. A user dialog gets a window that shows
        /// the view model through its template: a modal one has closed when the Add that showed it
        /// returns, so its caller reads Result next. A closed window's view model leaves the dialogs.
        /// </summary>
        void DialogsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action != NotifyCollectionChangedAction.Add)
                return;

            var dialogs = (ObservableCollection<IDialogViewModel>)sender;

            foreach (IDialogViewModel dialogVm in e.NewItems)
            {
                if (dialogVm is MessageBoxViewModel messageBoxVm)
                {
                    new MessageBoxPresenter().Show(messageBoxVm);
                    continue;
                }

                var userDialogVm = (IUserDialogViewModel)dialogVm;
                var window = new Window
                {
                    Content = userDialogVm,
                    Owner = this,
                    Title = (userDialogVm as DialogViewModelBase)?.Title ?? "Routing",
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                };

                if (userDialogVm.IsModal)
                {
                    window.SizeToContent = SizeToContent.WidthAndHeight;
                    window.ResizeMode = ResizeMode.NoResize;
                }
                else
                {
                    window.Width = 1200;
                    window.Height = 800;
                }

                EventHandler close = (s, a) => window.Close();
                userDialogVm.DialogClosing += close;
                window.Closed += (s, a) =>
                {
                    userDialogVm.DialogClosing -= close;
                    dialogs.Remove(userDialogVm);
                };

                if (userDialogVm.IsModal)
                    window.ShowDialog();
                else
                    window.Show();
            }
        }
    }
}
