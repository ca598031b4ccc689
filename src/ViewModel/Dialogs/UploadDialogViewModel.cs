/*
 * Uploads a snapshot of the current map through the shared transfer, then reports in the dialog
 * whether the upload succeeded.
 */
using System.Xml.Linq;
using MapRouter.Network;

namespace MapRouter.ViewModel.Dialogs
{
    /// <summary>
    /// Uploads the current map to the router.
    /// </summary>
    public class UploadDialogViewModel : RouterTransferDialogViewModel
    {
        public UploadDialogViewModel()
            : base("Upload map")
        {
            // Built in the constructor, so the upload carries the map as it stood when the dialog
            // opened.
            XDocument mapDoc = RouterMapFileProcessor.CreateRouterMapFile(RouterMapFileProcessor.Create_Flags.ForRouter);

            Start((address, token) => RouterTcpClient.UploadMap(mapDoc, address, token), success =>
            {
                if (success)
                    Succeeded("The map was uploaded to the router.");
                else
                    Message = "The map could not be uploaded to the router.";
            });
        }
    }
}
