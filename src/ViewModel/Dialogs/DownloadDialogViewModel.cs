using System;
using System.Windows;
using System.Xml.Linq;
using CommonServiceLocator;
using GalaSoft.MvvmLight.Messaging;
using MapRouter.Base;
using MapRouter.Network;

namespace MapRouter.ViewModel.Dialogs
{
    /// <summary>
    /// Downloads the router's map and puts it in place of the editor's, as Load does. No file
    /// holds the downloaded map, so it is marked dirty.
    /// </summary>
    public class DownloadDialogViewModel : RouterTransferDialogViewModel
    {
        public DownloadDialogViewModel()
            : base("Download map")
        {
            XDocument mapDoc = null;

            Start((address, token) => RouterTcpClient.DownloadMap(out mapDoc, address, token), success =>
            {
                if (!success)
                {
                    Message = "The map could not be downloaded from the router.";
                    return;
                }

                MainViewModel vm = ServiceLocator.Current.GetInstance<MainViewModel>();
                RouterViewModel routerVm = ServiceLocator.Current.GetInstance<RouterViewModel>();

                Action replaceMapAction = () =>
                {
                    vm.DoMapInitialise();
                    RouterMapFileProcessor.LoadRouterMap(mapDoc);
                    UndoRedoManager.Instance.RecordingEnabled = true;
                    routerVm.IsDirty = true;
                    Messenger.Default.Send(new IOCompletedNotification { success = true, nextAction = null });
                };

                // A dirty map is offered for saving first; after a save the map is replaced once
                // the save has finished.
                MessageBoxResult answer = routerVm.IsDirty ? vm.SaveAndScheduleActionIfRequired(replaceMapAction) : MessageBoxResult.No;

                if (answer == MessageBoxResult.No)
                    replaceMapAction();

                if (answer == MessageBoxResult.Cancel)
                    Message = "The downloaded map was not loaded.";
                else
                    Succeeded("The map was downloaded from the router.");
            });
        }
    }
}
