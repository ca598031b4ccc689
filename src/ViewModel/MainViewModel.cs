/*
 * Connects the map editor's port tiles, device-type buttons, discovered network devices and
 * command buttons to the router view model, the router map and the undo/redo manager. A click on a
 * port tile selects it, or completes a pending Move or Swap. The type, rename, delete, redundancy,
 * optical and network-assignment commands each open a chain on UndoRedoManager, record paired
 * do/undo delegates, set the dirty flag and close the chain with a refresh action. After each
 * change, ReavaluateAvailableCommands recomputes which panels and buttons are usable from the
 * selection and the Move, Swap and Listening toggles. Messenger notifications feed in I/O
 * completion, dirty-flag changes and the current set of network devices.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Collections.ObjectModel;
using MapRouter.ViewModel.ChildViewModels;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;
using MapRouter.Base;
using static MapRouter.Base.Configuration;
using MapRouter.Dialogs;
using MapRouter.ViewModel.Dialogs;
using MapRouter.Network;

namespace MapRouter.ViewModel
{
    /// <summary>
    /// The main view model of the map viewer, holding the command buttons, type buttons and network devices.
    /// </summary>
    /// <seealso cref="GalaSoft.MvvmLight.ViewModelBase" />
    public class MainViewModel : ViewModelBase
    {
        /// <summary>
        /// Set to true in the constructor, and set back to true when a new map is initialised or
        /// when an I/O completion runs no follow-up action.
        /// </summary>
        private bool _isUIEnabled;
        /// <summary>
        /// This field and the panel flags below are written through their properties, mostly from
        /// ReavaluateAvailableCommands, so that bindings get change notifications.
        /// </summary>
        private bool _isFileCommandsPanelAvailable;
        private bool _isUndoRedoCommandsPanelAvailable;
        private bool _isRoutingCommandsPanelAvailable;
        private bool _isTypeButtonsPanelAvailable;
        /// <summary>
        /// Backs IsCommandButtonsPanelAvailable. Assign the property rather than this field, or
        /// bindings will not see the change.
        /// </summary>
        private bool _isComamndButtonsPanelAvailable;
        private bool _isNetworkDevicesPanelAvailable;

        /// <summary>
        /// ShowDialog appends dialog view models here, and DoMessageBox passes this same collection
        /// to MessageBoxViewModel.Show.
        /// </summary>
        private ObservableCollection<IDialogViewModel> _dialogs;

        /// <summary>
        /// Taken from ViewModelLocator in the constructor. It holds the port tiles, the selection,
        /// the map name and path, and the dirty flag that this class reads and changes.
        /// </summary>
        private RouterViewModel _routerVm;

        /// <summary>
        /// Keyed by the string keys of NetworkDevicesChangedNotification. Entries are added,
        /// replaced and removed only in that notification's handler.
        /// </summary>
        private Dictionary<string, NetworkDeviceViewModel> _networkDevices;

        /// <summary>
        /// Exposes the single collection created in the constructor and has no setter, so a binding
        /// sees every dialog that ShowDialog adds.
        /// </summary>
        public ObservableCollection<IDialogViewModel> Dialogs
        {
            get { return _dialogs; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is UI enabled.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is UI enabled; otherwise, <c>false</c>.
        /// </value>
        public bool IsUIEnabled
        {
            // Set is called with the property name as a string. Renaming this property without
            // updating that string would stop its change notification.
            get { return _isUIEnabled; }

            set
            {
                // MvvmLight's Set raises PropertyChanged only when the new value differs from the
                // stored one.
                Set("IsUIEnabled", ref _isUIEnabled, value);
            }
        }

        /// <summary>
        /// This and the other panel flags are recomputed by ReavaluateAvailableCommands on every
        /// selection or mode change, so a value set elsewhere lasts only until the next evaluation.
        /// </summary>
        public bool IsFileCommandsPanelAvailable
        {
            get { return _isFileCommandsPanelAvailable; }

            set
            {
                Set("IsFileCommandsPanelAvailable", ref _isFileCommandsPanelAvailable, value);
            }
        }

        public bool IsUndoRedoCommandsPanelAvailable
        {
            get { return _isUndoRedoCommandsPanelAvailable; }

            set
            {
                Set("IsUndoRedoCommandsPanelAvailable", ref _isUndoRedoCommandsPanelAvailable, value);
            }
        }

        public bool IsRoutingCommandsPanelAvailable
        {
            get { return _isRoutingCommandsPanelAvailable; }

            set
            {
                Set("IsRoutingCommandsPanelAvailable", ref _isRoutingCommandsPanelAvailable, value);
            }
        }

        public bool IsTypeButtonsPanelAvailable
        {
            get { return _isTypeButtonsPanelAvailable; }

            set
            {
                Set("IsTypeButtonsPanelAvailable", ref _isTypeButtonsPanelAvailable, value);
            }
        }

        public bool IsCommandButtonsPanelAvailable
        {
            get { return _isComamndButtonsPanelAvailable; }

            set
            {
                Set("IsCommandButtonsPanelAvailable", ref _isComamndButtonsPanelAvailable, value);
            }
        }

        public bool IsNetworkDevicesPanelAvailable
        {
            get { return _isNetworkDevicesPanelAvailable; }

            set
            {
                Set("IsNetworkDevicesPanelAvailable", ref _isNetworkDevicesPanelAvailable, value);
            }
        }

        /// <summary>
        /// Gets the type buttons.
        /// </summary>
        /// <value>
        /// The type buttons.
        /// </value>
        public Collection<DeviceTypeViewModel> TypeButtons { get; private set; }

        /// <summary>
        /// Gets a copy of a list of network devices.
        /// </summary>
        /// <value>
        /// The network devices.
        /// </value>
        public List<NetworkDeviceViewModel> UnfilteredNetworkDevices
        {
            get
            {
                // Builds a new list on every read. It leaves out Unknown-type entries, ignores the
                // current selection and does not update IsEnabled.
                List<NetworkDeviceViewModel> allNetworkDevices = new List<NetworkDeviceViewModel>(_networkDevices.Values.Where(d => d.TypeId != Device_Type.Unknown));

                return allNetworkDevices;
            }
        }

        /// <summary>
        /// Gets the network devices.
        /// </summary>
        /// <value>
        /// The network devices.
        /// </value>
        public List<NetworkDeviceViewModel> NetworkDevices
        {
            get
            {
                // Computed on every read. Code that changes the selection or assignments calls
                // RaisePropertyChanged("NetworkDevices") so that the view reads this again.
                DeviceViewModel selectedDevVm = _routerVm.GetSelectedDeviceViewModel();

                List<NetworkDeviceViewModel> networkDevices;
                
                // In the designer, the router data is replaced with a fixed pair of sample
                // entries.
                if (IsInDesignModeStatic)
                {
                    networkDevices = new List<NetworkDeviceViewModel>();

                    NetworkDevice network0 = new NetworkDevice(Configuration.getDeviceByTypeId(Device_Type.CDC7));
                    network0.NetworkDeviceInfo.Add("Console Friendly Name", "Nickname");
                    networkDevices.Add(new NetworkDeviceViewModel(network0, "ECOMIXER7"));
                    // The second sample entry has no NetworkDevice, so the designer also shows the
                    // look of an entry with no device behind it.
                    networkDevices.Add(new NetworkDeviceViewModel(null, "ECOMIXER9"));
                }
                else
                {
                    // With nothing selected, every entry passes. With a selection, an entry passes
                    // only if the selected port holds a device and the entry is Unknown or has
                    // that device's type. For example, a selected empty port gives an empty list,
                    // and a selected CDC7 device gives the CDC7 and Unknown entries.
                    networkDevices = new List<NetworkDeviceViewModel>(_networkDevices.Values.Where(d => selectedDevVm == null || (selectedDevVm.Device != null && (d.TypeId == Device_Type.Unknown || d.TypeId == selectedDevVm.Device.DeviceDefinition.TypeId))));
                    // The list is new, but its items are the dictionary's shared view models, so
                    // the IsEnabled values set here also show on the objects that
                    // UnfilteredNetworkDevices returns.
                    foreach (NetworkDeviceViewModel networkDevice in networkDevices)
                    {
                        bool isEnabled = true;
                        foreach (DeviceViewModel devVm in _routerVm.DevicePorts)
                        {
                            // An entry is disabled if its type is Unknown or if any port's device
                            // already has its NetworkId assigned. For example, NetworkId "X" on
                            // port 3 greys out "X" while any port is selected.
                            if (networkDevice.TypeId == Device_Type.Unknown ||
                                (devVm.Device != null && devVm.Device.AssignedNetworkId == networkDevice.NetworkId))
                            {
                                isEnabled = false;
                            }
                        }
                        // Every entry in the filtered list gets a fresh value, so an entry that
                        // was released elsewhere becomes enabled again on the next read.
                        networkDevice.IsEnabled = isEnabled;
                    }
                }

                // In design mode this returns the sample list without touching IsEnabled.
                return networkDevices;
            }
        }

        
        /// <summary>
        /// Gets or sets the rename button.
        /// </summary>
        /// <value>
        /// The rename button.
        /// </value>
        public ButtonViewModel RenameButton { get; private set; }

        /// <summary>
        /// Gets or sets the delete button.
        /// </summary>
        /// <value>
        /// The delete button.
        /// </value>
        public ButtonViewModel DeleteButton { get; private set; }

        /// <summary>
        /// Gets or sets the move button.
        /// </summary>
        /// <value>
        /// The move button.
        /// </value>
        public ButtonViewModel MoveButton { get; private set; }

        /// <summary>
        /// Gets or sets the swap button.
        /// </summary>
        /// <value>
        /// The swap button.
        /// </value>
        public ButtonViewModel SwapButton { get; private set; }

        // File operations
        /// <summary>
        /// Gets or sets the new map button.
        /// </summary>
        /// <value>
        /// The new map button.
        /// </value>
        public ButtonViewModel NewMapButton { get; private set; }

        /// <summary>
        /// Gets or sets the load map button.
        /// </summary>
        /// <value>
        /// The load map button.
        /// </value>
        public ButtonViewModel LoadMapButton { get; private set; }

        /// <summary>
        /// Gets or sets the save as map button.
        /// </summary>
        /// <value>
        /// The save as map button.
        /// </value>
        public ButtonViewModel SaveAsMapButton { get; private set; }

        /// <summary>
        /// Gets or sets the save map button.
        /// </summary>
        /// <value>
        /// The save map button.
        /// </value>
        public ButtonViewModel SaveMapButton { get; private set; }

        /// <summary>
        /// Gets or sets the listening button.
        /// </summary>
        /// <value>
        /// The listening button.
        /// </value>
        public ButtonViewModel ListeningButton { get; private set; }

        /// <summary>
        /// Gets or sets the upload map button.
        /// </summary>
        /// <value>
        /// The upload map button.
        /// </value>
        public ButtonViewModel UploadMapButton { get; private set; }

        /// <summary>
        /// Gets or sets the download map button.
        /// </summary>
        /// <value>
        /// The download map button.
        /// </value>
        public ButtonViewModel DownloadMapButton { get; private set; }

        // Routing operations
        /// <summary>
        /// Gets or sets the show routing button.
        /// </summary>
        /// <value>
        /// The show routing button.
        /// </value>
        public ButtonViewModel ShowRoutingButton { get; private set; }

        /// <summary>
        /// Gets or sets the redundant button.
        /// </summary>
        /// <value>
        /// The redundant button.
        /// </value>
        public ButtonViewModel MakeRedundantButton { get; private set; }

        /// <summary>
        /// Gets or sets the optical button.
        /// </summary>
        /// <value>
        /// The optical button.
        /// </value>
        public ButtonViewModel MakeOpticalButton { get; private set; }

        /// <summary>
        /// Gets or sets the unassign network device button.
        /// </summary>
        /// <value>
        /// The optical unassign network device button.
        /// </value>
        public ButtonViewModel UnassignNetworkDeviceButton { get; private set; }

        /// <summary>
        /// Gets or sets the exit command helper.
        /// </summary>
        /// <value>
        /// The exit command helper.
        /// </value>
        public GenericCommandHelper ExitCommandHelper { get; private set; }

        /// <summary>
        /// Gets the application version
        /// </summary>
        /// <value>
        /// The version.
        /// </value>
        public string Version
        {
            // Returns the executing assembly's version in Version.ToString form, which has four
            // parts: major.minor.build.revision.
            get { return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(); }
        }

        /// <summary>
        /// Synchronises the paired device.
        /// </summary>
        /// <param name="selectedDevVm">The paired device vm.</param>
        private void SynchronisePairedDevice(DeviceViewModel selectedDevVm)
        {
            // ExecuteForPairedPort supplies the partner view model d. Every step below happens
            // inside that callback, so nothing is recorded or sent to the router map when the
            // callback does not run.
            _routerVm.ExecuteForPairedPort(selectedDevVm, delegate (DeviceViewModel d) {
                // The partner's state is captured before the copy so that undo can put back
                // exactly what the partner held.
                var saved = new { device = d.Device, isRedundant = d.IsRedundant, isSelected = d.IsSelected, isOpticalConnection = d.IsOpticalConnection };

                // The do delegate copies the selected port's device, redundancy, selection and
                // optical flag onto the partner, and undo restores the snapshot. Callers open a
                // chain first, so this records into the same undo step as their own change.
                UndoRedoManager.Instance.ExecuteAndRecordNewAction(
                                             delegate
                                             {
                    d.Device = selectedDevVm.Device;
                    d.IsRedundant = selectedDevVm.IsRedundant;
                    d.IsSelected = selectedDevVm.IsSelected;
                    d.IsOpticalConnection = selectedDevVm.IsOpticalConnection;
                },
                                             delegate
                {
                    d.Device = saved.device;
                    d.IsRedundant = saved.isRedundant;
                    d.IsSelected = saved.isSelected;
                    d.IsOpticalConnection = saved.isOpticalConnection;
                });

                // Sends the selected port's current redundancy to the router map after the partner
                // is updated, using the selected port's index and not the partner's.
                Router.Instance.RouterMap.SetPortRedundancy(selectedDevVm.PortIndex, selectedDevVm.IsRedundant);

            });
        }

        /// <summary>
        /// Saves the and schedule action if required.
        /// </summary>
        /// <param name="afterSaveAction">The after save action.</param>
        public MessageBoxResult SaveAndScheduleActionIfRequired(Action afterSaveAction)
        {
            // The three buttons are Save, Don't Save and Cancel. The message names the file path,
            // or "the map" when there is no path yet, for example right after DoMapInitialise.
            CustomDialogViewModel messageBox = new CustomDialogViewModel("Save", "Don't Save", "Cancel")
            {
                Message = string.Format("Do you want to save changes to {0}?", _routerVm.RouterFilePath ?? "the map")
            };

            // The answer is read as soon as ShowDialog returns, so the dialog must be answered
            // while it is being added to Dialogs.
            ShowDialog(messageBox);

            // Only Save starts a save. In that case the follow-up action runs after the I/O
            // finishes; when no save starts (Save As cancelled) the answer is Cancel. On Don't
            // Save the caller runs the action itself, and on Cancel nothing happens.
            if (messageBox.Result == MessageBoxResult.OK)
            {
                // DoSaveMap receives the follow-up action, so the follow-up runs later through
                // IOCompletedNotification and not here.
                if (!((App)Application.Current).DoSaveMap(afterSaveAction))
                    return MessageBoxResult.Cancel;
            }

            // For Don't Save, callers such as NewMapButton look for MessageBoxResult.No and run
            // their action themselves.
            return messageBox.Result;
        }

        /// <summary>
        /// Does the map re initialise.
        /// </summary>
        public void DoMapInitialise()
        {
            // The router map's routing is cleared before the port tiles are reset, so validation
            // further down sees an empty map.
            Router.Instance.RouterMap.ClearMap();

            // Each port loses its device, optical flag and redundancy. Network assignments and
            // selection flags are not reset here.
            foreach (DeviceViewModel devVm in _routerVm.DevicePorts)
            {
                devVm.Device = null;
                devVm.IsOpticalConnection = false;
                devVm.IsRedundant = false;
            }
            
            // With a null path, the next save prompt says "the map", as
            // SaveAndScheduleActionIfRequired shows.
            _routerVm.RouterMapName = null;
            _routerVm.RouterFilePath = null;

            // Validation runs after every port is empty, so no error marks from the old map
            // remain.
            _routerVm.ValidateDeviceStatus();

            // Cleared after all the resets above, so the new map starts clean whatever those
            // setters did to the flag. The DirtyFlagChangedNotification handler then enables
            // Upload and disables Save.
            _routerVm.IsDirty = false;

            // The undo history is dropped so that undo cannot bring back devices or routing from
            // the discarded map.
            UndoRedoManager.Instance.Clear();
        }

        /// <summary>
        /// Called whenever the state of object (mode, selection) on designer changes and all command enablements has to be re-evaluated.
        /// </summary>
        private void ReavaluateAvailableCommands()
        {
            // Selection count and the selected device are read once at the start. An empty
            // selected port gives a selectedDevice of null.
            int selectionCount = _routerVm.GetDeviceSelectionCount();
            DeviceViewModel selectedDevVm = _routerVm.GetSelectedDeviceViewModel();
            Device selectedDevice = selectedDevVm == null ? null : selectedDevVm.Device;

            // Move/Swap modes have priority
            if (MoveButton.IsSelected)
            {
                IsFileCommandsPanelAvailable = false;
                IsRoutingCommandsPanelAvailable = false;
                IsUndoRedoCommandsPanelAvailable = false;
                IsTypeButtonsPanelAvailable = false;
                IsNetworkDevicesPanelAvailable = false;
                RenameButton.IsEnabled = false;
                DeleteButton.IsEnabled = false;
                SwapButton.IsEnabled = false;
            }
            else if (SwapButton.IsSelected)
            {
                IsFileCommandsPanelAvailable = false;
                IsRoutingCommandsPanelAvailable = false;
                IsUndoRedoCommandsPanelAvailable = false;
                IsTypeButtonsPanelAvailable = false;
                IsNetworkDevicesPanelAvailable = false;
                RenameButton.IsEnabled = false;
                DeleteButton.IsEnabled = false;
                MoveButton.IsEnabled = false;
            }
            else
            {
                // Toggling type has priority
                if (selectionCount == 1)
                {
                    IsTypeButtonsPanelAvailable = true;
                    IsCommandButtonsPanelAvailable = true;
                    MakeOpticalButton.IsEnabled = true;
                }
                else
                {
                    IsTypeButtonsPanelAvailable = false;
                    IsCommandButtonsPanelAvailable = false;
                    MakeOpticalButton.IsEnabled = false;
                }

                // Device details has priority
                if (selectionCount == 1 && selectedDevice != null)
                {
                    RenameButton.IsEnabled = true;
                    DeleteButton.IsEnabled = true;
                    // A redundant device spans two ports, so it cannot be moved or swapped.
                    MoveButton.IsEnabled = !selectedDevVm.IsRedundant;
                    SwapButton.IsEnabled = !selectedDevVm.IsRedundant;
                    // The button stays usable on a redundant device so that redundancy can be
                    // switched off. Otherwise it needs an even port, an empty next port and a
                    // definition that supports redundancy. For example, port 4 with port 5 empty
                    // is allowed, but port 5 never is. The PortIndex + 1 lookup runs only for even
                    // ports and needs DevicePorts to have an entry after that port.
                    MakeRedundantButton.IsEnabled = (selectedDevVm.IsRedundant || (selectedDevVm.PortIndex % 2 == 0 && _routerVm.DevicePorts[(int)(selectedDevVm.PortIndex + 1)].Device == null && (selectedDevice.DeviceDefinition.RedundancySupported)));
                    UnassignNetworkDeviceButton.IsEnabled = (selectedDevice != null && selectedDevVm.AssignedNetworkId != null);

                    // The network list opens for a device whose definition supports console
                    // connection info, when the app is on-line or the device already has an
                    // assignment that can be viewed or removed.
                    IsNetworkDevicesPanelAvailable = selectedDevice.DeviceDefinition.IsConsoleConnectionInfoSupported() && (ListeningButton.IsSelected || selectedDevVm.AssignedNetworkId != null);
                }
                else
                {
                    RenameButton.IsEnabled = false;
                    DeleteButton.IsEnabled = false;
                    MoveButton.IsEnabled = false;
                    SwapButton.IsEnabled = false;
                    MakeRedundantButton.IsEnabled = false;
                    UnassignNetworkDeviceButton.IsEnabled = false;

                    // With no device selected, the list appears only as a preview: the
                    // PreviewNetworkDevices setting must be on, nothing selected and the app
                    // on-line.
                    IsNetworkDevicesPanelAvailable = Properties.Settings.Default.PreviewNetworkDevices && selectionCount == 0 && ListeningButton.IsSelected;
                }

                // The file, routing and undo/redo panels come back whenever neither Move nor Swap
                // is active.
                IsFileCommandsPanelAvailable = true;
                IsRoutingCommandsPanelAvailable = true;
                IsUndoRedoCommandsPanelAvailable = true;

                // Counts ports that hold a device. A redundant pair counts twice because its
                // second port holds the same device.
                int routedDevicesCount = 0;
                foreach (DeviceViewModel devVm in _routerVm.DevicePorts)
                {
                    if (devVm.Device != null) { routedDevicesCount++; }
                }

                // Needs at least two routed ports. For example, one redundant device on ports 0
                // and 1 counts as 2 and enables the button.
                ShowRoutingButton.IsEnabled = routedDevicesCount > 1;

                // Download is possible only while on-line. Upload and Save are driven by
                // DirtyFlagChangedNotification instead.
                DownloadMapButton.IsEnabled = ListeningButton.IsSelected;
            }
        }


        /// <summary>
        /// Devices the placeholder clicked.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
        private void DevicePlaceholderClicked(object sender, EventArgs e)
        {
            // The sender goes through GetBaseDeviceViewModel, and every comparison below uses the
            // result rather than the raw sender.
            DeviceViewModel devVm = _routerVm.GetBaseDeviceViewModel(sender as DeviceViewModel);
            DeviceViewModel selectedDevVm = _routerVm.GetSelectedDeviceViewModel();

            // Existing selection
            if (selectedDevVm != null)
            {
                // Move operation
                if (MoveButton.IsSelected)
                {
                    // Clicking the selected port itself while in Move mode just ends the mode
                    // without changing anything.
                    if (selectedDevVm != devVm)
                    {
                        // Confirmation is asked only when the target port is routed, because its
                        // routing is about to be erased.
                        if (!devVm.IsRouted || IsUserHappyToRemoveAllConnections(devVm.PortName))
                        {
                            // The chain action runs when the chain ends and again after each undo
                            // or redo. It refreshes port displays and validation for both ports,
                            // and the commands, which follow the selection.
                            Action action = delegate()
                            {
                                GalaSoft.MvvmLight.Messaging.Messenger.Default.Send(new PortNotification() { port = selectedDevVm.PortIndex });
                                GalaSoft.MvvmLight.Messaging.Messenger.Default.Send(new PortNotification() { port = devVm.PortIndex });

                                _routerVm.SelectionAsSourceAsDestinationChanged(); 
                                _routerVm.ValidateDeviceStatus();
                                ReavaluateAvailableCommands();
                            };

                            // Everything recorded between StartChainOfActions and
                            // EndChainOfActions forms one chain. No step between the two calls may
                            // return early, or the chain would stay open.
                            UndoRedoManager.Instance.StartChainOfActions(action);

                            // The target's routing is cleared before the source's routing moves
                            // onto it. In the opposite order, the clear would erase the routing
                            // that was just moved.
                            Router.Instance.RouterMap.ClearRoutingForPort(devVm.PortIndex);
                            Router.Instance.RouterMap.MoveRouting(selectedDevVm.PortIndex, devVm.PortIndex);

                            // The source and destination highlight moves with the device. The
                            // routing above and the devices below are recorded for undo; the
                            // highlight changes made here are not.
                            devVm.IsSelectedAsSource = selectedDevVm.IsSelectedAsSource;
                            devVm.IsSelectedAsDestination = selectedDevVm.IsSelectedAsDestination;

                            // The selection follows the device to its new port.
                            selectedDevVm.IsSelected = false;
                            devVm.IsSelected = true;

                            // Both devices are captured before the do delegate runs, so undo can
                            // restore the target's original device, which may be null.
                            Device savedDevice = selectedDevVm.Device;
                            Device savedTargetDevice = devVm.Device;

                            // Do puts the moved device on the target and empties the source. Undo
                            // puts both ports back as they were.
                            UndoRedoManager.Instance.ExecuteAndRecordNewAction(
                                delegate()
                                {
                                    devVm.Device = savedDevice;
                                    selectedDevVm.Device = null;
                                },
                                delegate()
                                {
                                    devVm.Device = savedTargetDevice;
                                    selectedDevVm.Device = savedDevice;
                                });

                            // Marks the map as changed. The dirty-flag notification then updates
                            // Save and Upload.
                            _routerVm.IsDirty = true;

                            UndoRedoManager.Instance.EndChainOfActions(action);
                        }
                    }
                    // Move mode ends after any second click, including a declined confirmation or
                    // a click on the same port.
                    MoveButton.IsSelected = false;

                    // Swap operation
                }
                else if (SwapButton.IsSelected)
                {
                    // Clicking the selected port itself while in Swap mode only ends the mode.
                    if (selectedDevVm != devVm)
                    {
                        Action action = delegate()
                        {
                            GalaSoft.MvvmLight.Messaging.Messenger.Default.Send(new PortNotification() { port = selectedDevVm.PortIndex });
                            GalaSoft.MvvmLight.Messaging.Messenger.Default.Send(new PortNotification() { port = devVm.PortIndex });

                            _routerVm.SelectionAsSourceAsDestinationChanged(); 
                            _routerVm.ValidateDeviceStatus();
                            ReavaluateAvailableCommands();
                        };

                        UndoRedoManager.Instance.StartChainOfActions(action);

                        // Routing swaps in both directions, so no confirmation is needed: no
                        // connection is lost.
                        Router.Instance.RouterMap.SwapRouting(selectedDevVm.PortIndex, devVm.PortIndex);

                        // The source and destination highlights are exchanged along with the
                        // devices, using tmp for each flag in turn.
                        bool tmp = devVm.IsSelectedAsSource;
                        devVm.IsSelectedAsSource = selectedDevVm.IsSelectedAsSource;
                        selectedDevVm.IsSelectedAsSource = tmp;

                        tmp = devVm.IsSelectedAsDestination;
                        devVm.IsSelectedAsDestination = selectedDevVm.IsSelectedAsDestination;
                        selectedDevVm.IsSelectedAsDestination = tmp;

                        // The selection moves to the port that was clicked, which now holds the
                        // previously selected device.
                        selectedDevVm.IsSelected = false;
                        devVm.IsSelected = true;

                        // Both devices are captured before the swap. Do and undo are mirror
                        // assignments of the same pair.
                        var saved = new { dev1 = selectedDevVm.Device, dev2 = devVm.Device };

                        UndoRedoManager.Instance.ExecuteAndRecordNewAction(
                            delegate()
                            {
                                devVm.Device = saved.dev1;
                                selectedDevVm.Device = saved.dev2;
                            },
                            delegate()
                            {
                                devVm.Device = saved.dev2;
                                selectedDevVm.Device = saved.dev1;
                            });

                        _routerVm.IsDirty = true;

                        UndoRedoManager.Instance.EndChainOfActions(action);
                    }
                    // Swap mode ends after any second click, whether or not a swap happened.
                    SwapButton.IsSelected = false;

                    // Selected one other device in addition to the current selection
                }
                else
                {
                    // The current selection and its partner port are cleared first, so at most one
                    // port, together with its partner, stays selected.
                    selectedDevVm.IsSelected = false;
                    _routerVm.ExecuteForPairedPort(selectedDevVm, delegate (DeviceViewModel d) { d.IsSelected = false; });

                    // Clicking the selected port again toggles it off. For example, clicking
                    // selected port 2 leaves nothing selected.
                    if (devVm != selectedDevVm)
                    {
                        devVm.IsSelected = true;
                        // The paired port of the newly selected device is selected with it, as on a
                        // first selection.
                        _routerVm.ExecuteForPairedPort(devVm, delegate (DeviceViewModel d) { d.IsSelected = true; });
                    }
                    // The NetworkDevices filter depends on the selection, so the list is re-read.
                    RaisePropertyChanged("NetworkDevices");
                }
            }
            else
            {
                // With no earlier selection, the clicked port and its partner are selected.
                devVm.IsSelected = true;

                _routerVm.ExecuteForPairedPort(devVm, delegate (DeviceViewModel d) { d.IsSelected = true; });

                RaisePropertyChanged("NetworkDevices");
            }

            // Runs on every path, including an ended Move or Swap mode, so the panels match the
            // new selection and mode.
            ReavaluateAvailableCommands();

            return;
        }

        /// <summary>
        /// Reassigns the device type.
        /// </summary>
        /// <param name="dev">The dev.</param>
        /// <param name="typeId">The type id.</param>
        private bool ReassignDeviceType(DeviceViewModel devVm, Device_Type typeId)
        {
            // Returns false without doing anything when no port is given or the port already holds
            // a device of the requested type.
            if (devVm != null && (devVm.Device == null || devVm.Device.DeviceDefinition.TypeId != typeId))
            {
                // The name carries over only for a routed device whose old and new definitions are
                // both in the Undefined group. In every other case the new device starts with an
                // empty name.
                string deviceName = "";

                DeviceDefinition deviceDefinition = Configuration.getDeviceByTypeId(typeId);
                // Changing to a different group on a routed port erases that port's routing, which
                // needs the user's confirmation.
                if (devVm.Device != null && devVm.IsRouted)
                {
                    if (deviceDefinition.Group == Device_Group.Undefined && devVm.Device.DeviceDefinition.Group == Device_Group.Undefined)
                    {
                        deviceName = devVm.Device.AssignedName;
                    }
                    else
                    {
                        // Declining returns false before anything is recorded, so the caller's
                        // open chain ends with nothing in it.
                        if (!IsUserHappyToRemoveAllConnections(devVm.PortName)) return false;
                        Router.Instance.RouterMap.ClearRoutingForPort(devVm.PortIndex);
                    }
                }

                // Redundancy is removed first when the new definition does not support it.
                // DoToggleRedundancy records its own step in the caller's chain, ahead of the
                // device change.
                if (devVm.IsRedundant && !deviceDefinition.RedundancySupported) DoToggleRedundancy(devVm);
                
                // The new Device is created once, here, so redo puts back the same instance and
                // does not make a fresh one.
                var saved = new { oldDev = devVm.Device, newDev = new Device(deviceDefinition) { AssignedName = deviceName } };

                UndoRedoManager.Instance.ExecuteAndRecordNewAction(
                                             () => devVm.Device = saved.newDev,
                                             () => devVm.Device = saved.oldDev);

                // True tells DeviceTypeClicked to copy the change onto the partner port and mark
                // the map dirty.
                return true;
            }
            return false;
        }

        /// <summary>
        /// Devices the type clicked.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
        private void DeviceTypeClicked(object sender, EventArgs e)
        {
            // The selection is read before the chain opens. ReassignDeviceType handles a null
            // selection by returning false.
            DeviceViewModel selectedDevVm = _routerVm.GetSelectedDeviceViewModel();

            // Runs when the chain ends and after each undo or redo. It refreshes the network list,
            // highlights, validation and commands, which all depend on the device type.
            Action action = () => {
                RaisePropertyChanged("NetworkDevices");
                _routerVm.SelectionAsSourceAsDestinationChanged();
                _routerVm.ValidateDeviceStatus();

                ReavaluateAvailableCommands();
            };

            UndoRedoManager.Instance.StartChainOfActions(action);

            // The sender is the clicked DeviceTypeViewModel, and its TypeId is the requested type.
            if (ReassignDeviceType(selectedDevVm, (sender as DeviceTypeViewModel).TypeId))
            {
                // Only a successful change is copied onto the partner port, inside the same chain,
                // so one undo reverts both tiles.
                SynchronisePairedDevice(selectedDevVm);

                _routerVm.IsDirty = true;
            }

            UndoRedoManager.Instance.EndChainOfActions(action);
        }

        /// <summary>
        /// Networks the device clicked.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
        private void NetworkDeviceClicked(object sender, EventArgs e)
        {
            // The sender is the clicked network entry from _networkDevices.
            DeviceViewModel selectedDevVm = _routerVm.GetSelectedDeviceViewModel();
            NetworkDeviceViewModel selectedNetworkDevVm = sender as NetworkDeviceViewModel;

            // Needs a selected port that holds a device. Clicking the entry already assigned to
            // that port does nothing.
            if (selectedDevVm != null && selectedDevVm.Device != null && selectedDevVm.AssignedNetworkId != selectedNetworkDevVm.NetworkId)
            {
                Action action = () => {
                    RaisePropertyChanged("NetworkDevices");
                    ReavaluateAvailableCommands();
                    // The standby tile of a pair shows the same device's console.
                    _routerVm.ExecuteForPairedPort(selectedDevVm, d => d.RaisePropertyChanged("AssignedNetworkId"));
                };

                UndoRedoManager.Instance.StartChainOfActions(action);

                // The old and new ids are captured so that undo brings back the previous
                // assignment, which may be null.
                var saved = new { oldNetworkId = selectedDevVm.AssignedNetworkId, newNetworkId = selectedNetworkDevVm.NetworkId };

                UndoRedoManager.Instance.ExecuteAndRecordNewAction(
                                             () => selectedDevVm.AssignedNetworkId = saved.newNetworkId,
                                             () => selectedDevVm.AssignedNetworkId = saved.oldNetworkId);

                // An assignment counts as a map change, so Save becomes available.
                _routerVm.IsDirty = true;

                UndoRedoManager.Instance.EndChainOfActions(action);
            }
        }

        /// <summary>
        /// Dos the message box.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="caption">The caption.</param>
        public MessageBoxResult DoMessageBox(string message, string caption, MessageBoxButton buttons = MessageBoxButton.OK, MessageBoxImage image = MessageBoxImage.None)
        {
            // Passes the shared Dialogs collection to the message box view model and returns
            // whatever Show reports.
            var messageBoxVM = new MessageBoxViewModel(message, caption, buttons, image);
            var result = messageBoxVM.Show(Dialogs); 

            return result;
        }

        /// <summary>
        ///  Shows message box where user can confirm removing all associated connections.
        /// </summary>
        /// <param name="portName">Port name to be displayed in the message.</param>
        /// <returns></returns>
        public bool IsUserHappyToRemoveAllConnections(string portName)
        {
            // Any answer other than OK, including closing the dialog, counts as no.
            CustomDialogViewModel messageBox = new CustomDialogViewModel() { Message = string.Format("This operation will remove all connections where {0} is used a souce or a destination. Are you sure?", portName) };

            ShowDialog(messageBox);

            // Callers go ahead with routing removal only when this returns true.
            return (messageBox.Result == MessageBoxResult.OK);
        }


        /// <summary>
        /// Show the specified dialog view model.
        /// </summary>
        /// <param name="dlgVm">Dialog vm.</param>
        public void ShowDialog(IDialogViewModel dlgVm)
        {
            // Only show once
            foreach (IDialogViewModel existingDlg in Dialogs)
            {
                // This compares references, so the same instance is never added twice, but two
                // separate dialogs with the same text both get added.
                if (existingDlg == dlgVm)
                {
                    return;
                }
            }

            // Adding to the observable collection is what makes the dialog appear.
            Dialogs.Add(dlgVm);
        }

        /// <summary>
        /// Does the toggle redundancy.
        /// </summary>
        /// <param name="selectedDevVm">The selected device vm.</param>
        private void DoToggleRedundancy(DeviceViewModel selectedDevVm)
        {
            // Expects the first port of a pair, because the partner is always taken as PortIndex +
            // 1. MakeRedundantButton calls this only for even ports.
            DeviceViewModel pairedDevVm = _routerVm.DevicePorts[(int)(selectedDevVm.PortIndex + 1)];
            // The same delegate serves as do and undo because it flips the state, and running it
            // twice restores the start. Switching on copies the device and optical flag to the
            // partner and selects it. Switching off empties the partner, clears its optical flag
            // and deselects it.
            Action action = () => {
                selectedDevVm.IsRedundant = !selectedDevVm.IsRedundant;
                pairedDevVm.IsRedundant = selectedDevVm.IsRedundant;
                pairedDevVm.IsOpticalConnection = (selectedDevVm.IsRedundant ? selectedDevVm.IsOpticalConnection : false);
                pairedDevVm.Device = (selectedDevVm.IsRedundant ? selectedDevVm.Device : null); // When selecting redundancy, pull over the following device type....
                pairedDevVm.IsSelected = pairedDevVm.IsRedundant;
            };

            // Undo leaves the partner empty. That matches its earlier state because redundancy is
            // offered only when the next port is empty.
            UndoRedoManager.Instance.ExecuteAndRecordNewAction(action, action);

            // Tells the router map the first port's redundancy after the flip.
            Router.Instance.RouterMap.SetPortRedundancy(selectedDevVm.PortIndex, selectedDevVm.IsRedundant);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="MainViewModel" /> class.
        /// </summary>
        public MainViewModel()
        {
            // The type and command panels start hidden until a port is selected. The design-mode
            // block at the end of the constructor overrides this.
            _isUIEnabled = true;
            _isTypeButtonsPanelAvailable = false;
            _isComamndButtonsPanelAvailable = false;
            _isNetworkDevicesPanelAvailable = false;

            _dialogs = new ObservableCollection<IDialogViewModel>();

            // All routing and port state lives in this router view model. This class holds only
            // view state and network entries.
            _routerVm = new ViewModelLocator().RouterViewModel;

            _networkDevices = new Dictionary<string, NetworkDeviceViewModel>();
            
            // The click handlers are attached to the ports that exist at construction time.
            foreach (DeviceViewModel devVm in _routerVm.DevicePorts)
            {
                devVm.OnClicked += DevicePlaceholderClicked;
            }

            // A successful I/O with a follow-up runs only that action. For example, New's
            // mapInitialise after a save re-enables the UI itself. A failure, or no follow-up,
            // re-enables the UI and refreshes here, and the follow-up is skipped.
            GalaSoft.MvvmLight.Messaging.Messenger.Default.Register<IOCompletedNotification>(this, (IOCompletedNotification o) =>
            {
                if (o.nextAction != null && o.success)
                {
                    o.nextAction();
                }
                else
                {
                    IsUIEnabled = true;
                    ReavaluateAvailableCommands();

                    _routerVm.SelectionAsSourceAsDestinationChanged();
                    _routerVm.ValidateDeviceStatus();
                    RaisePropertyChanged("NetworkDevices");
                }
            });

            // A map with unsaved changes can be saved but not uploaded. For example, after an edit
            // Save becomes enabled and Upload disabled.
            GalaSoft.MvvmLight.Messaging.Messenger.Default.Register<DirtyFlagChangedNotification>(this, (DirtyFlagChangedNotification o) =>
            {
                UploadMapButton.IsEnabled = !_routerVm.IsDirty;
                SaveMapButton.IsEnabled = _routerVm.IsDirty;

            });

            GalaSoft.MvvmLight.Messaging.Messenger.Default.Register<NetworkDevicesChangedNotification>(this, delegate (NetworkDevicesChangedNotification message)
            {
                bool refresh = false;

                // Entries missing from the message are removed. ToList takes a copy of the keys
                // first, because removing while enumerating the dictionary's keys would throw.
                foreach (string key in _networkDevices.Keys.Where(k => !message.networkDevices.ContainsKey(k)).ToList())
                {
                    _networkDevices.Remove(key);
                    refresh = true;
                }

                foreach (KeyValuePair<string, NetworkDevice> kvp in message.networkDevices)
                {
                    NetworkDeviceViewModel networkDevVm;
                    // A new view model is made for an unseen key, or to replace an Unknown entry
                    // once the message supplies a device. For example, "A" held as Unknown and now
                    // sent with a device is rebuilt. An existing entry sent with null is kept as
                    // it is.
                    if (!_networkDevices.TryGetValue(kvp.Key, out networkDevVm) || (kvp.Value != null && networkDevVm.TypeId == Device_Type.Unknown))
                    {
                        var networkDevice = new NetworkDeviceViewModel(kvp.Value, kvp.Key);
                        // Each new view model gets its own click handler, including the ones that
                        // replace an Unknown entry.
                        networkDevice.OnClicked += NetworkDeviceClicked;
                        _networkDevices[kvp.Key] = networkDevice;

                        refresh = true;
                    }
                }

                // The view is told to re-read the list only when an entry was added, replaced or
                // removed.
                if (refresh) RaisePropertyChanged("NetworkDevices");

            });


            // One button per value of Device_Type, in enum order, each sharing the
            // DeviceTypeClicked handler.
            TypeButtons = new Collection<DeviceTypeViewModel>();
            // Add device type buttons...
            foreach (Device_Type typeId in Enum.GetValues(typeof(Device_Type)))
            {
                DeviceTypeViewModel vm = new DeviceTypeViewModel(typeId);
                vm.ToolTipHeader = vm.Label;
                vm.ToolTip = string.Format("Set the type of the selected device to '{0}'", vm.Label);
                vm.OnClicked += DeviceTypeClicked;

                TypeButtons.Add(vm);
            }

            RenameButton = new ButtonViewModel();
            RenameButton.Label = "Name";
            RenameButton.ToolTipHeader = "Change name (F2)";
            RenameButton.ToolTip = "Give or change a friendly name assigned to the device";
            RenameButton.OnClicked += delegate (object s, EventArgs e)
            {
                // Does nothing when no port is selected.
                DeviceViewModel selectedDevVm = _routerVm.GetSelectedDeviceViewModel();
                if (selectedDevVm != null)
                {
                    // The dialog is pre-filled with the current name.
                    TextEditDialogViewModel dialogVm = new TextEditDialogViewModel() { Title = "Device name edit dialog", Text= selectedDevVm.Name, Message = string.Format("Enter device name:") };

                    ShowDialog(dialogVm);

                    // Only OK applies the name, and an unchanged name records nothing and leaves
                    // the map clean.
                    if (dialogVm.Result == MessageBoxResult.OK)
                    {
                        if (selectedDevVm.Name != dialogVm.Text)
                        {
                            // Refreshes the commands and the partner tile, which shows the same
                            // device's name, when the chain ends and after each undo or redo.
                            Action action = delegate() {
                                ReavaluateAvailableCommands();
                                // The standby tile of a pair shows the same device's name.
                                _routerVm.ExecuteForPairedPort(selectedDevVm, d => d.RaisePropertyChanged("Name"));
                            };

                            UndoRedoManager.Instance.StartChainOfActions(action);

                            // The old name is captured before the do delegate runs, so undo can
                            // restore it.
                            string savedName = selectedDevVm.Name;

                            UndoRedoManager.Instance.ExecuteAndRecordNewAction(
                                            () => selectedDevVm.Name = dialogVm.Text,
                                            () => selectedDevVm.Name = savedName);

                            _routerVm.IsDirty = true;

                            UndoRedoManager.Instance.EndChainOfActions(action);
                        }
                    }
                }
                return;
            };

            DeleteButton = new ButtonViewModel();
            DeleteButton.Label = "Delete";
            DeleteButton.ToolTipHeader = "Delete selected device (Del)";
            DeleteButton.ToolTip = "Delete selected device and all mapping associated with it";
            DeleteButton.OnClicked += delegate (object s, EventArgs e)
            {
                // Does nothing when no port is selected.
                DeviceViewModel selectedDevVm = _routerVm.GetSelectedDeviceViewModel();
                if (selectedDevVm != null)
                {
                    // Confirmation is asked only when the port is routed, because its connections
                    // will be removed.
                    if (!selectedDevVm.IsRouted || IsUserHappyToRemoveAllConnections(selectedDevVm.PortName))
                    {
                        Action action = delegate()
                        {
                            _routerVm.SelectionAsSourceAsDestinationChanged();
                            _routerVm.ValidateDeviceStatus();
                            
                            ReavaluateAvailableCommands();
                        };

                        UndoRedoManager.Instance.StartChainOfActions(action);

                        // The routing is removed inside the chain, before the device is cleared.
                        Router.Instance.RouterMap.ClearRoutingForPort(selectedDevVm.PortIndex);

                        // A redundant device's partner port is cleared together with it. The
                        // partner is null for a device that is not redundant and is never touched
                        // then.
                        DeviceViewModel pairedDevVm = selectedDevVm.IsRedundant ? _routerVm.DevicePorts[(int)(selectedDevVm.PortIndex + 1)] : null;
                        var saved = new { device = selectedDevVm.Device, isRedundant = selectedDevVm.IsRedundant, isSelected = selectedDevVm.IsSelected };

                        // Do empties the port, and for a redundant device also empties the partner
                        // and clears the partner's selection and optical flag. Undo restores the
                        // device and redundancy, then copies them onto the partner.
                        UndoRedoManager.Instance.ExecuteAndRecordNewAction(
                                                     delegate 
                             {
                                 selectedDevVm.Device = null;
                                 selectedDevVm.IsRedundant = false;

                                 if (saved.isRedundant)
                                 {
                                     pairedDevVm.Device = null;
                                     pairedDevVm.IsRedundant = false;
                                     pairedDevVm.IsSelected = false;
                                     pairedDevVm.IsOpticalConnection = false;
                                 }
                             },
                                                     delegate 
                             {
                                 selectedDevVm.Device = saved.device;
                                 selectedDevVm.IsRedundant = saved.isRedundant;

                                 if (saved.isRedundant)
                                 {
                                     pairedDevVm.Device = selectedDevVm.Device;
                                     pairedDevVm.IsRedundant = true;
                                     pairedDevVm.IsSelected = selectedDevVm.IsSelected;
                                     pairedDevVm.IsOpticalConnection = selectedDevVm.IsOpticalConnection;
                                 }
                             });

                        // The router map's redundancy is reset only when the deleted device was
                        // redundant.
                        if (saved.isRedundant)
                            Router.Instance.RouterMap.SetPortRedundancy(selectedDevVm.PortIndex, false);

                        _routerVm.IsDirty = true;

                        UndoRedoManager.Instance.EndChainOfActions(action);
                    }
                }
            };

            MoveButton = new ButtonViewModel();
            MoveButton.Label = "Move";
            MoveButton.ToolTipHeader = "Move (Ctrl+M)";
            MoveButton.ToolTip = "Move selected device and all associated mapping to another port";
            MoveButton.OnClicked += delegate (object s, EventArgs e)
            {
                // A click with EventArgs flips Move mode. A call with null EventArgs leaves
                // IsSelected as it is and only re-evaluates.
                if (e != null) (s as ButtonViewModel).IsSelected = !(s as ButtonViewModel).IsSelected;

                ReavaluateAvailableCommands();
            };

            SwapButton = new ButtonViewModel();
            SwapButton.Label = "Swap";
            SwapButton.ToolTipHeader = "Swap (Ctrl+W)";
            SwapButton.ToolTip = "Swap two devices including all associated mapping";
            SwapButton.OnClicked += delegate (object s, EventArgs e)
            {
                // Swap mode is flipped the same way as Move mode.
                if (e != null) (s as ButtonViewModel).IsSelected = !(s as ButtonViewModel).IsSelected;

                ReavaluateAvailableCommands();
            };

            NewMapButton = new ButtonViewModel();
            NewMapButton.Label = "New";
            NewMapButton.ToolTipHeader = "New (Ctrl+N)";
            NewMapButton.ToolTip = "Create a new map file";
            NewMapButton.OnClicked += delegate (object s, EventArgs e)
            {
                // Resets the map, re-enables the UI and refreshes. It runs either here or after a
                // save completes.
                Action mapInitialise = delegate()
                                        {
                                            DoMapInitialise();

                                            IsUIEnabled = true;
                                            ReavaluateAvailableCommands();

                                            _routerVm.SelectionAsSourceAsDestinationChanged();
                                            RaisePropertyChanged("NetworkDevices");
                                        };
                // Runs at once for a clean map or after Don't Save. After Save it runs later
                // through IOCompletedNotification, and after Cancel it does not run.
                if (!_routerVm.IsDirty || SaveAndScheduleActionIfRequired(mapInitialise) == MessageBoxResult.No)
                {
                    mapInitialise();
                }
            };

            LoadMapButton = new ButtonViewModel();
            LoadMapButton.Label = "Load";
            LoadMapButton.ToolTipHeader = "Load (Ctrl+L)";
            LoadMapButton.ToolTip = "Load an existing map file";

            SaveAsMapButton = new ButtonViewModel();
            SaveAsMapButton.Label = "Save as";
            SaveAsMapButton.ToolTipHeader = "Save as (Ctrl+Alt+S)";
            SaveAsMapButton.ToolTip = "Save the map with a new name";

            // Its enabled state follows the dirty flag through DirtyFlagChangedNotification.
            SaveMapButton = new ButtonViewModel();
            SaveMapButton.Label = "Save";
            SaveMapButton.ToolTipHeader = "Save (Ctrl+S)";
            SaveMapButton.ToolTip = "Save the active map";

            ExitCommandHelper = new GenericCommandHelper();

            ListeningButton = new ButtonViewModel();
            ListeningButton.Label = "Go on-line";
            ListeningButton.ToolTipHeader = "Go on-line (Ctrl+O)";
            ListeningButton.ToolTip = "Toggle on-line/off-line mode";
            ListeningButton.OnClicked += delegate (object s, EventArgs e)
            {
                // A click with EventArgs flips on-line mode. Null EventArgs applies the current
                // IsSelected again without flipping it.
                if (e != null) (s as ButtonViewModel).IsSelected = !(s as ButtonViewModel).IsSelected;

                // Going on-line enables both listeners and changes the label to offer the way
                // back. Going off-line does the opposite.
                if (ListeningButton.IsSelected)
                {
                    RouterStatusListener.Instance.Enable();
                    NetworkDeviceListener.Instance.Enable();

                    ListeningButton.Label = "Go off-line";
                    ListeningButton.ToolTipHeader = "Go off-line (Ctrl+O)";
                }
                else
                {
                    RouterStatusListener.Instance.Disable();
                    NetworkDeviceListener.Instance.Disable();

                    ListeningButton.Label = "Go on-line";
                    ListeningButton.ToolTipHeader = "Go on-line (Ctrl+O)";
                }

                // The network list and Download depend on on-line mode, so the commands are
                // recomputed.
                ReavaluateAvailableCommands();
            };

            // Enabled only when the map has no unsaved changes.
            UploadMapButton = new ButtonViewModel();
            UploadMapButton.Label = "Upload map";
            UploadMapButton.ToolTipHeader = "Upload map (Ctrl+T)";
            UploadMapButton.ToolTip = "Show Upload dialog box";

            // Enabled only while on-line, as set by ReavaluateAvailableCommands.
            DownloadMapButton = new ButtonViewModel();
            DownloadMapButton.Label = "Download map";
            DownloadMapButton.ToolTipHeader = "Download map (Ctrl+D)";
            DownloadMapButton.ToolTip = "Show Download dialog box";

            ShowRoutingButton = new ButtonViewModel();
            ShowRoutingButton.Label = "Show Routing";
            ShowRoutingButton.ToolTipHeader = "Show Routing (Ctrl+E)";
            ShowRoutingButton.ToolTip = "Show Routing page";
            ShowRoutingButton.OnClicked += delegate (object s, EventArgs e)
            {
                // The source and destination flags are updated on every port before the commands
                // are recomputed.
                _routerVm.UpdateAllShownAsSourceAsDestinationFlags();
                ReavaluateAvailableCommands();
            };

            MakeRedundantButton = new ButtonViewModel();
            MakeRedundantButton.Label = "Redundant";
            MakeRedundantButton.ToolTipHeader = "Redundant (Ctrl+R)";
            MakeRedundantButton.ToolTip = "Mark selected device as a redundant one";
            MakeRedundantButton.OnClicked += delegate (object s, EventArgs e)
            {
                DeviceViewModel selectedDevVm = _routerVm.GetSelectedDeviceViewModel();
                // The even-port check is repeated here, so a call that bypasses the button's
                // enabled state cannot pair an odd port.
                if (selectedDevVm != null && selectedDevVm.PortIndex % 2 == 0)
                {
                    // Revalidates the ports and recomputes the commands when the chain ends and
                    // after each undo or redo.
                    Action action = () =>
                    {
                        ReavaluateAvailableCommands();
                        _routerVm.ValidateDeviceStatus();
                    };

                    UndoRedoManager.Instance.StartChainOfActions(action);

                    DoToggleRedundancy(selectedDevVm);

                    _routerVm.IsDirty = true;

                    UndoRedoManager.Instance.EndChainOfActions(action);
                }
            };

            MakeOpticalButton = new ButtonViewModel();
            MakeOpticalButton.Label = "Optical";
            MakeOpticalButton.ToolTipHeader = "Optical (Ctrl+F)";
            MakeOpticalButton.ToolTip = "Toggle the type of connection for selected device";
            MakeOpticalButton.OnClicked += delegate (object s, EventArgs e)
            {
                DeviceViewModel selectedDevVm = _routerVm.GetSelectedDeviceViewModel();
                if (selectedDevVm != null)
                {
                    Action action = () =>
                    {
                        ReavaluateAvailableCommands();
                        _routerVm.ValidateDeviceStatus();
                    };

                    UndoRedoManager.Instance.StartChainOfActions(action);

                    // Flipping the flag is its own inverse, so do and undo are the same operation.
                    UndoRedoManager.Instance.ExecuteAndRecordNewAction(
                                 () => selectedDevVm.IsOpticalConnection = !selectedDevVm.IsOpticalConnection,
                                 () => selectedDevVm.IsOpticalConnection = !selectedDevVm.IsOpticalConnection);

                    // Copies the new optical flag, and the rest of the port's state, onto the
                    // partner in the same chain.
                    SynchronisePairedDevice(selectedDevVm);

                    _routerVm.IsDirty = true;

                    UndoRedoManager.Instance.EndChainOfActions(action);
                }
            };

            UnassignNetworkDeviceButton = new ButtonViewModel();
            UnassignNetworkDeviceButton.Label = "Unassign";
            UnassignNetworkDeviceButton.ToolTipHeader = "Unassign (Ctrl+U)";
            UnassignNetworkDeviceButton.ToolTip = "Unassign selected device from the device found on network";
            UnassignNetworkDeviceButton.OnClicked += delegate (object s, EventArgs e)
            {
                DeviceViewModel selectedDevVm = _routerVm.GetSelectedDeviceViewModel();
                // A port with no assignment records nothing.
                if (selectedDevVm != null && selectedDevVm.AssignedNetworkId != null)
                {
                    // Refreshes the commands, the network list and the partner tile's assignment
                    // when the chain ends and after each undo or redo.
                    Action action = () =>
                    {
                        ReavaluateAvailableCommands();
                        RaisePropertyChanged("NetworkDevices");
                        _routerVm.ExecuteForPairedPort(selectedDevVm, d => d.RaisePropertyChanged("AssignedNetworkId"));
                    };

                    // The id is captured before it is cleared, so undo can put it back.
                    string savedNetworkId = selectedDevVm.AssignedNetworkId;
                    UndoRedoManager.Instance.StartChainOfActions(action);
                    UndoRedoManager.Instance.ExecuteAndRecordNewAction(
                                             () => selectedDevVm.AssignedNetworkId = null,
                                             () => selectedDevVm.AssignedNetworkId = savedNetworkId);

                    _routerVm.IsDirty = true;

                    UndoRedoManager.Instance.EndChainOfActions(action);
                }
            };

            // Runs only after every button above exists, because this method reads and sets all of
            // them.
            ReavaluateAvailableCommands();

            // In the designer, all three panels are forced visible to show the layout.
            if (IsInDesignModeStatic)
            {
                IsTypeButtonsPanelAvailable = true;
                IsCommandButtonsPanelAvailable = true;
                IsNetworkDevicesPanelAvailable = true;
            }          
        }
    }
}
