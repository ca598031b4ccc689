/*
 * The WPF application object connects the main view model's buttons and its exit helper to
 * handlers for loading, saving, uploading, downloading and exiting, and at startup it reopens a
 * map. The last map path is stored in persisted user settings, and it also sets the starting
 * folder of the file dialogs. Maps are loaded and saved through RouterMapFileProcessor, and a save
 * reports that it has finished by running an afterSaveAction callback. When the program exits or
 * the session ends with unsaved changes, the user's answer decides whether the exit is vetoed or
 * the program blocks on a shared AutoResetEvent until the save ends.
 */
using MapRouter.Network;
using MapRouter.ViewModel;
using MapRouter.ViewModel.ChildViewModels;
using MapRouter.ViewModel.Dialogs;
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Windows;

using System.Windows.Media.Effects;
using GalaSoft.MvvmLight.Messaging;
using GalaSoft.MvvmLight.Threading;

namespace MapRouter
{
	public partial class App : Application
    {
        static readonly string FileDialogFilter = "CDC MC Router Maps (*.cdcmap)|*.cdcmap|All files (*.*)|*.*";
        static readonly string MapFileDefaultExt = "cdcmap";
        ViewModelLocator _loc = null;

        /// <summary>
        /// Set by afterSaveAction or by a failed IOCompletedNotification, and awaited by
        /// ExitRequested. Because it resets itself, each Set releases exactly one WaitOne.
        /// </summary>
        private static System.Threading.AutoResetEvent SaveFinishedEvent = new System.Threading.AutoResetEvent(false);

        public App()
        {
            _loc = new ViewModelLocator();
            // Runs in the constructor so that the dispatcher helper is ready before OnStartup
            // wires any handlers.
            DispatcherHelper.Initialize();
        }

        public string GetLastDirectory()
        {
            var lastFileName = GetLastFilePath();

            // When no path is stored, the dialogs open in the user's Personal (Documents) folder.
            return string.IsNullOrEmpty(lastFileName) ?
                Environment.GetFolderPath(Environment.SpecialFolder.Personal) :
                Path.GetDirectoryName(lastFileName);
        }

        public string GetLastFilePath()
        {
            return MapRouter.Properties.Settings.Default.MapFilePath;
        }

        public void SaveLastFilePath(string lastFilePath)
        {
            MapRouter.Properties.Settings.Default.MapFilePath = lastFilePath;
            // Saving here persists the setting, so the next launch can reopen the same map.
            MapRouter.Properties.Settings.Default.Save();
        }

        protected override void OnStartup(StartupEventArgs e)
		{
            var vm = _loc.Main;
            var routerVm = _loc.RouterViewModel;
			
            vm.ShowRoutingButton.OnClicked += (object o, EventArgs args) => vm.ShowDialog(routerVm);
            vm.SaveAsMapButton.OnClicked += (object o, EventArgs args) => DoSaveMapAs(null);
            vm.SaveMapButton.OnClicked += (object o, EventArgs argso) => DoSaveMap(null);
            vm.LoadMapButton.OnClicked += (object o, EventArgs args) => DoLoadMap();
            vm.UploadMapButton.OnClicked += (object o, EventArgs args) => UploadMapButtonClicked();
            vm.DownloadMapButton.OnClicked += (object o, EventArgs args) => DownloadMapButtonClicked();
			vm.ExitCommandHelper.OnEvent += (object o, EventArgs args) => ExitButtonClicked(args);
            
            vm.SaveMapButton.IsEnabled = false;

            // Initialize persisted settings from command line or persistant xml file
            var args = Environment.GetCommandLineArgs();
            // A single argument is taken as the map path. For example, "MapRouter.exe a.cdcmap"
            // gives Length 2, because args[0] is the executable. Any other count uses the stored
            // path. File.Exists is false for null or empty, so no stored path means no load.
            var mapFilePath = (args.Length == 2) ? args[1] : GetLastFilePath();
            if (System.IO.File.Exists(mapFilePath)) RouterMapFileProcessor.LoadRouterMap(mapFilePath, null);
        }

        protected override void OnSessionEnding(SessionEndingCancelEventArgs e)
        {
            ExitRequested(e);
        }

		protected override void OnExit(ExitEventArgs e)
		{
			RouterStatusListener.Instance.Abort();
			NetworkDeviceListener.Instance.Abort();
			base.OnExit(e);
		}
		
        bool DoLoadMap()
        {
            var vm = _loc.Main;
            var routerVm = _loc.RouterViewModel;

            var openFileDialog = new OpenFileDialog()
            {
                InitialDirectory = GetLastDirectory(),
                Filter = FileDialogFilter,
            };

            if (openFileDialog.ShowDialog() == true)
            {
                var xmlFileName = openFileDialog.FileName;
                // The path is stored before the same-file check, so it is remembered even when the
                // load is skipped.
                SaveLastFilePath(xmlFileName);

                // Picking the map that is already open changes nothing and returns false. The
                // comparison ignores case, because Windows paths do.
                if ((routerVm.RouterFilePath != null) &&
                    (routerVm.RouterFilePath.Equals(xmlFileName, StringComparison.OrdinalIgnoreCase)))
                {
                    return false;
                }

                // IsDirty is cleared before the load, so the freshly loaded map starts clean.
                Action loadMapAction = () =>
                {
                    vm.DoMapInitialise();
                    routerVm.IsDirty = false;
                    RouterMapFileProcessor.LoadRouterMap(xmlFileName, null);
                };

                // The map loads here only when it is clean or when the user declined to save (No).
                // For any other answer, loadMapAction is handed to SaveAndScheduleActionIfRequired
                // and is not run here. True is returned either way.
                if (!routerVm.IsDirty || (vm.SaveAndScheduleActionIfRequired(loadMapAction)==MessageBoxResult.No))
                {
                    vm.IsUIEnabled = false;
                    loadMapAction();
                }
                return true;
            }

            return false;
        }

		bool DoSaveMapAs(Action afterSaveAction)
		{
            var vm = _loc.Main;
			var routerVm = _loc.RouterViewModel;

			var saveFile = new SaveFileDialog()
			{
				Filter = FileDialogFilter,
				DefaultExt = MapFileDefaultExt,
                InitialDirectory = GetLastDirectory(),
			};

			if (saveFile.ShowDialog() == true)
			{
                vm.IsUIEnabled = false;
				var xmlFileName = saveFile.FileName;
                SaveLastFilePath(xmlFileName);
				// afterSaveAction is passed through unchanged; the exit path uses it to signal
				// SaveFinishedEvent.
				RouterMapFileProcessor.SaveRouterMap(xmlFileName, afterSaveAction);
				return true;
			}

			return false;
		}

		public bool DoSaveMap(Action afterSaveAction)
		{
            var vm = _loc.Main;
			var routerVm = _loc.RouterViewModel;

			// A map with no file path yet falls back to Save As, which asks the user for a name.
			if (string.IsNullOrEmpty(routerVm.RouterFilePath))
			{
                return DoSaveMapAs(afterSaveAction);
			}
			else
			{
                vm.IsUIEnabled = false;
                RouterMapFileProcessor.SaveRouterMap(routerVm.RouterFilePath, afterSaveAction);
				return true;
			}
        }

		bool UploadMapButtonClicked()
		{
			var vm = new UploadDialogViewModel();
            _loc.Main.ShowDialog(vm);
            // True only when the dialog ended with OK.
            return vm.Result == MessageBoxResult.OK;
		}

        bool DownloadMapButtonClicked()
        {
            var vm = new DownloadDialogViewModel();
            _loc.Main.ShowDialog(vm);
            return vm.Result == MessageBoxResult.OK;
        }

        /// <summary>
        /// Called both for session ending and for the exit command. Cancel vetoes the exit; OK
        /// blocks here until the save has finished, and a save that failed vetoes it too; No
        /// exits without saving.
        /// </summary>
        void ExitRequested(CancelEventArgs cancelEventArgs)
		{
			var vm = _loc.Main;
			var routerVm = _loc.RouterViewModel;

            Action afterSaveAction = () => { SaveFinishedEvent.Set(); };

            if (routerVm.IsDirty)
			{
                // A save that fails to write runs no afterSaveAction; its failed
                // IOCompletedNotification ends the wait instead.
                Messenger.Default.Register<IOCompletedNotification>(this, m => { if (!m.success) SaveFinishedEvent.Set(); });

				var result = vm.SaveAndScheduleActionIfRequired(afterSaveAction);
                if (result == MessageBoxResult.Cancel)
                {
                    cancelEventArgs.Cancel = true;
                }
                else if (result == MessageBoxResult.OK)
                {
                    // OK means a save has started; it runs afterSaveAction when the file is
                    // written. A failed save leaves the map dirty, and the program stays open.
                    SaveFinishedEvent.WaitOne();
                    if (routerVm.IsDirty) cancelEventArgs.Cancel = true;
                }

                Messenger.Default.Unregister<IOCompletedNotification>(this);
			}
		}

		void ExitButtonClicked(EventArgs args)
		{
            // The exit command shares the same dirty-map prompt and veto logic as session ending.
            ExitRequested(args as CancelEventArgs);
		}
	}
}
