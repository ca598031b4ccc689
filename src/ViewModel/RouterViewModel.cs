/*
 * Drives a socket routing page for twelve router ports, where one port is chosen as the routing
 * source and one as the destination and their sockets form a grid of cells. Port clicks set
 * per-port selection flags, and SelectionAsSourceAsDestinationChanged then reads those flags into
 * _source and _destination and raises change notices. The view pulls the lazily rebuilt label and
 * connection collections from property getters. Mouse moves over the grid turn pixel positions
 * into socket indices and rebuild a preview on a copy of the live router map. Clicks and the
 * Route/Clear ALL buttons change the live map inside undo/redo action chains. Toolbar button
 * groups set the selection count, the edit mode and the master mode that both the preview and the
 * real edit use.
 */
namespace MapRouter.ViewModel
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls.Primitives;
    using System.Windows.Input;
    using GalaSoft.MvvmLight;
    using GalaSoft.MvvmLight.Messaging;
    using CommonServiceLocator;
    using MapRouter.Base;
    using MapRouter.Behaviours;
    using MapRouter.Dialogs;
    using MapRouter.Network;
    using MapRouter.ViewModel.ChildViewModels;
    using MapRouter.ViewModel.Dialogs;

    public class RouterViewModel : ViewModelBase, IUserDialogViewModel, IScrollController
    {
        #region Internals
        /// <summary>
        /// Pixel size of one grid cell, read from the resource dictionary in the constructor; mouse
        /// positions are divided by it to get socket indices.
        /// </summary>
        public double _gridSize;
        /// <summary>
        /// Ratio of MapGridSize to ZoomedMapGridSize. Overview drag deltas are multiplied by it
        /// before ScrollController is raised; with sizes 20 and 10, a 5 pixel drag scrolls 10.
        /// </summary>
        public double _overviewMapScale;

        /// <summary>
        /// Only written in SelectionAsSourceAsDestinationChanged, where it is set to false.
        /// </summary>
        public bool IsModal { get; private set; }

        /// <summary>
        /// Raised by ReturnFromRoutingButton. When no handler is attached to DialogClosing, nothing
        /// happens.
        /// </summary>
        public virtual void RequestClose()
        {
            // Message the viewmodel of requested status change
            if (DialogClosing != null)
                DialogClosing(this, new EventArgs());
        }

        public event EventHandler DialogClosing;
        /// <summary>
        /// Raised by the overview-map pan helper with the drag deltas already scaled by
        /// _overviewMapScale.
        /// </summary>
        public event OverviewMapDragHandler ScrollController;
        #endregion

        #region Members
        /// <summary>
        /// Null makes RouterMapName report "New MAP" instead of an empty name.
        /// </summary>
        private string _routerMapName = null;
        private string _routerFilePath = null;

        private string _ipAddress;
        private bool _isConnected = false;
        private bool _isDirty = false;

        /// <summary>
        /// The flag and the width both follow the ShowSocketLabelPanels button.
        /// _savedSocketPanelWidth keeps the width to restore when the panel is shown again after
        /// being hidden.
        /// </summary>
        private bool _isSocketLabelPanelAvailable;
        private GridLength _socketLabelPanelWidth;
        private double _savedSocketPanelWidth;

        /// <summary>
        /// The chosen routing ends. Nearly every routing getter and handler requires both to be
        /// non-null and does nothing, or returns an empty result, otherwise.
        /// </summary>
        private DeviceViewModel _source;
        private DeviceViewModel _destination;

        /// <summary>
        /// Name collections are sized to the selected device's socket count and rebuilt on demand.
        /// Number collections always hold Configuration.MaxRoutedSockets items, labelled "1"
        /// upwards from index 0.
        /// </summary>
        private ObservableCollection<ConnectionLabelViewModel> _routingSourceSocketNames;
        private ObservableCollection<ConnectionLabelViewModel> _routingSourceSocketNumbers;
        private ObservableCollection<ConnectionLabelViewModel> _routingDestinationSocketNames;
        private ObservableCollection<ConnectionLabelViewModel> _routingDestinationSocketNumbers;

        /// <summary>
        /// One item per destination socket index, Configuration.MaxRoutedSockets in all.
        /// PopulateConnections refills the items in place rather than replacing them.
        /// </summary>
        private ObservableCollection<ConnectionViewModel> _connections;

        /// <summary>
        /// Written through the private setter only by SelectionAsSourceAsDestinationChanged. Design
        /// mode assigns _source directly, without a change notice.
        /// </summary>
        public DeviceViewModel RoutingSource
        {
            get
            {
                return _source;
            }

            private set
            {
                Set("RoutingSource", ref _source, value);
            }
        }
        public DeviceViewModel RoutingDestination
        {
            get
            {
                return _destination;
            }

            private set
            {
                Set("RoutingDestination", ref _destination, value);
            }
        }

        /// <summary>
        /// The getter substitutes "New MAP" for a null name. The setter stores whatever it is
        /// given, null included.
        /// </summary>
        public string RouterMapName
        {
            get
            {
                return _routerMapName != null ? _routerMapName : "New MAP";
            }
            set
            {
                Set("RouterMapName", ref _routerMapName, value);
            }
        }

        public string RouterFilePath
        {
            get
            {
                return _routerFilePath;
            }
            set
            {
                Set("RouterFilePath", ref _routerFilePath, value);
            }
        }
        #endregion

        #region Properties used for binding

        /// <summary>
        /// Each tuple holds the button, the number of cells it selects, its label and its tooltip
        /// header, in that order.
        /// </summary>
        public Collection<Tuple<ButtonViewModel, int, string, string>> RouteXnButtonList { get; private set; }

        public ButtonViewModel RouteEditModeSetButton { get; private set; }
        public ButtonViewModel RouteEditModeInvertButton { get; private set; }
        public ButtonViewModel RouteEditModeClearButton { get; private set; }
        /// <summary>
        /// Pairs each edit-mode button with the mode it sets; the constructor makes the group
        /// behave as a radio group.
        /// </summary>
        public Collection<Tuple<ButtonViewModel, Routing_Edit_Mode>> RouteEditModeList { get; private set; }

        public ButtonViewModel RouteEditMasterModeButton { get; private set; }
        public ButtonViewModel RouteEditSlaveModeButton { get; private set; }
        public ButtonViewModel RouteEditAutoModeButton { get; private set; }
        /// <summary>
        /// Pairs each master-mode button with the mode it sets. The buttons are shown only for a
        /// stagebox source routed to a console destination.
        /// </summary>
        public Collection<Tuple<ButtonViewModel, Routing_Master_Edit_Mode>> RouteEditMasterModeList { get; private set; }

        public ButtonViewModel ReturnFromRoutingButton { get; private set; }

        /// <summary>
        /// Filled in the constructor with twelve ports created with indices 0 to 11. Code
        /// throughout indexes this list by PortIndex, so item i must stay the port created with i.
        /// </summary>
        public Collection<DeviceViewModel> DevicePorts { get; private set; }
        public string IpAddress
        {
            get
            {
                return _ipAddress;
            }

            set
            {
                Set("IpAddress", ref _ipAddress, value);
            }
        }

        public bool IsConnected
        {
            get
            {
                return _isConnected;
            }

            set
            {
                Set("IsConnected", ref _isConnected, value);
            }
        }

        public bool IsSocketLabelPanelAvailable
        {
            get
            {
                return _isSocketLabelPanelAvailable;
            }

            set
            {
                Set("IsSocketLabelPanelAvailable", ref _isSocketLabelPanelAvailable, value);
            }
        }

        /// <summary>
        /// On a real change, the setter also syncs the show/hide button: any width above zero
        /// selects it, and zero deselects it. IsSocketLabelPanelAvailable is not touched here.
        /// </summary>
        public GridLength SocketLabelPanelWidth
        {
            get
            {
                return _socketLabelPanelWidth;
            }

            set
            {
                if (Set("SocketLabelPanelWidth", ref _socketLabelPanelWidth, value))
                {
                    ShowSocketLabelPanels.IsSelected = value.Value > 0;
                    SetShowSocketLabelButtonLabel();
                }
            }
        }

        /// <summary>
        /// DirtyFlagChangedNotification is sent only when the value actually changes, because Set
        /// returns false for an equal value.
        /// </summary>
        public bool IsDirty
        {
            get
            {
                return _isDirty;
            }

            set
            {
                if (Set("IsDirty", ref _isDirty, value))
                    Messenger.Default.Send<DirtyFlagChangedNotification>(new DirtyFlagChangedNotification());
            }
        }

        /// <summary>
        /// Computed, with no backing field, so SelectionAsSourceAsDestinationChanged raises its
        /// change notice explicitly.
        /// </summary>
        public bool IsRoutingEnabled
        {
            get
            {
                return _source != null && _destination != null;
            }
        }

        #region Commands and Events
        public GenericCommandHelper MouseClickHelper { get; private set; }
        public GenericCommandHelper MouseMoveHelper { get; private set; }
        public GenericCommandHelper MouseEnterHelper { get; private set; }
        public GenericCommandHelper MouseLeaveHelper { get; private set; }

        public ButtonViewModel ShowSocketLabelPanels { get; private set; }

        public ButtonViewModel EditSrcSocketLabelsButton { get; private set; }
        public ButtonViewModel EditDstSocketLabelsButton { get; private set; }

        /// <summary>
        /// Gets helper for Overview map drag
        /// </summary>
        public GenericCommandHelper MouseOverviewMapPanHelper { get; private set; }

        /// <summary>
        /// Gets the undo button
        /// </summary>
        public ButtonViewModel UndoButton { get; private set; }

        /// <summary>
        /// Gets the redo button
        /// </summary>
        public ButtonViewModel RedoButton { get; private set; }

        /// <summary>
        /// Gets the swap source and destination button
        /// </summary>
        public ButtonViewModel SwapSourceDestinationButton { get; private set; }

        #endregion
        #endregion

        #region Implementation

        public RouterViewModel()
        {
            _routerMapName = null;
            _routerFilePath = null;
            _isConnected = false;
            _isDirty = false;
            _source = null;
            _destination = null;

            _routingSourceSocketNames = new ObservableCollection<ConnectionLabelViewModel>();
            // Number labels are 1-based text over 0-based socket indices: index 0 shows "1" and
            // index 5 shows "6".
            _routingSourceSocketNumbers = new ObservableCollection<ConnectionLabelViewModel>(Enumerable.Range(0, (int)Configuration.MaxRoutedSockets).Select((i) => new ConnectionLabelViewModel((uint)i) { Label = (i + 1).ToString() }));

            _routingDestinationSocketNames = new ObservableCollection<ConnectionLabelViewModel>();
            _routingDestinationSocketNumbers = new ObservableCollection<ConnectionLabelViewModel>(Enumerable.Range(0, (int)Configuration.MaxRoutedSockets).Select((i) => new ConnectionLabelViewModel((uint)i) { Label = (i + 1).ToString() }));

            // The live and preview connection collections must hold exactly MaxRoutedSockets
            // items, since PopulateConnections indexes them up to that bound. The hover collection
            // starts empty and is sized to SelectionCount when first read.
            _connections = new ObservableCollection<ConnectionViewModel>(Enumerable.Range(0, (int)Configuration.MaxRoutedSockets).Select((i) => new ConnectionViewModel()));
            _mouseHoveringConnections = new ObservableCollection<ConnectionViewModel>();
            _changePreviewConnections = new ObservableCollection<ConnectionViewModel>(Enumerable.Range(0, (int)Configuration.MaxRoutedSockets).Select((i) => new ConnectionViewModel()));

            DevicePorts = new Collection<DeviceViewModel>();
            // Twelve ports are hard-coded here, and the same count is used by the report handler,
            // ValidateDeviceStatus and UpdateAllShownAsSourceAsDestinationFlags.
            for (uint i = 0; i < 12; i++)
            {
                DeviceViewModel newDeviceViewModel = new DeviceViewModel(i);
                newDeviceViewModel.OnClickedForRouting += new ClickForRoutingHandler(DeviceClickedForRouting);
                DevicePorts.Add(newDeviceViewModel);
            }

            // Gives ChangePreviewConnections a map to read before the first hover builds a real
            // preview.
            _changePreviewRouterMap = Router.Instance.RouterMap.CreateCopy();

            MouseClickHelper = new GenericCommandHelper();
            MouseMoveHelper = new GenericCommandHelper();
            MouseEnterHelper = new GenericCommandHelper();
            MouseLeaveHelper = new GenericCommandHelper();
            MouseClickHelper.OnEvent += new GenericEventHandler(RoutingMapMouseClicked);
            MouseMoveHelper.OnEvent += new GenericEventHandler(RoutingMapMouseMoved);
            // Entering the map shows the edit preview and leaving hides it. Leaving also clears
            // the row and column highlight set by the last mouse move.
            MouseEnterHelper.OnEvent += (o, s) => { IsEditPreviewShown = true; RaisePropertyChanged("MouseHoveringConnections"); };
            MouseLeaveHelper.OnEvent += (o, s) => { IsEditPreviewShown = false; RaisePropertyChanged("MouseHoveringConnections"); HighlightSocketLabels(false); };

            MouseOverviewMapPanHelper = new GenericCommandHelper();
            // Arguments that are not DragDeltaEventArgs, or the absence of a ScrollController
            // handler, make the drag a no-op.
            MouseOverviewMapPanHelper.OnEvent += new GenericEventHandler((o, s) =>
            {
                DragDeltaEventArgs e = s as DragDeltaEventArgs;
                if (e != null && ScrollController != null)
                    ScrollController(this, new ScrollControllerEventArgs(e.HorizontalChange * _overviewMapScale, e.VerticalChange * _overviewMapScale));
            });

            ResourceDictionary resourceDictionary = new ResourceDictionary();
            // The three keys read below must exist and hold doubles, because the values are
            // unboxed straight to double.
            resourceDictionary.Source = new Uri("/NetCOMMS;component/ResourceDictionary.xaml", UriKind.RelativeOrAbsolute);

            _gridSize = (double)resourceDictionary["MapGridSize"];
            _overviewMapScale = _gridSize / (double)resourceDictionary["ZoomedMapGridSize"];

            _savedSocketPanelWidth = (double)resourceDictionary["DefaultLabelPaneExtension"];

            // The label is set once here, from the initial IsSelected value, and again after every
            // toggle.
            ShowSocketLabelPanels = new ButtonViewModel();
            SetShowSocketLabelButtonLabel();
            ShowSocketLabelPanels.ToolTipHeader = "Show/Hide (Alt+H)";
            ShowSocketLabelPanels.ToolTip = "Show/Hide socket name labels";
            ShowSocketLabelPanels.OnClicked += new ButtonClickHandler((s, e) =>
            {
                if (e != null) // Do not update state on initial call
                    (s as ButtonViewModel).IsSelected = !(s as ButtonViewModel).IsSelected;

                IsSocketLabelPanelAvailable = ShowSocketLabelPanels.IsSelected;
                SetShowSocketLabelButtonLabel();

                // When shown, the panel reopens at the saved width. When hidden, the larger of the
                // default extension and the current width is saved first: with a default of 150
                // and a current width of 220, 220 is kept; with 100, 150 is kept.
                if (IsSocketLabelPanelAvailable)
                {
                    SocketLabelPanelWidth = new GridLength(_savedSocketPanelWidth);
                }
                else
                {
                    _savedSocketPanelWidth = (double)resourceDictionary["DefaultLabelPaneExtension"];
                    if (_savedSocketPanelWidth < SocketLabelPanelWidth.Value)
                        _savedSocketPanelWidth = SocketLabelPanelWidth.Value;
                    // Setting the width to zero also runs the SocketLabelPanelWidth setter, which
                    // deselects the button and relabels it again.
                    SocketLabelPanelWidth = new GridLength(0);
                }
            });

            // Builds one editable label per socket 0 to c-1 from the names dictionary; a missing
            // name gives a null label. IsRouted comes from the predicate f. The code reads the
            // dialog's Result straight after ShowDialog. On OK, every label goes through
            // ChangeSocketLabelHandler, which records an undo step only for labels that differ
            // from the dictionary.
            Action<SocketNamesEditDialogViewModel, Dictionary<uint, string>, int, Func<uint, bool>>
            SocketEditDialogAction = (dlg, d, c, f) =>
                {
                    for (uint i = 0; i < c; i++)
                    {
                        ConnectionLabelViewModel rsvm = new ConnectionLabelViewModel(i);

                        string sockname;
                        d.TryGetValue(i, out sockname);
                        rsvm.Label = sockname;
                        rsvm.ToolTip = sockname;
                        rsvm.IsRouted = f(i);
                        dlg.Sockets.Add(rsvm);
                    }

                    ServiceLocator.Current.GetInstance<MainViewModel>().ShowDialog(dlg);

                    if (dlg.Result == MessageBoxResult.OK)
                    {
                        foreach (ConnectionLabelViewModel clvm in dlg.Sockets)
                        {
                            ChangeSocketLabelHandler(clvm, d);
                        }
                    }
                };

            EditSrcSocketLabelsButton = new ButtonViewModel();
            EditSrcSocketLabelsButton.Label = "FROM";
            EditSrcSocketLabelsButton.ToolTipHeader = "Edit FROM sockets";
            EditSrcSocketLabelsButton.ToolTip = "Show dialog to edit the FROM socket names";
            EditSrcSocketLabelsButton.OnClicked += new ButtonClickHandler((s, e) =>
            {
                // Does nothing until a source port with a device is selected.
                if (_source != null && _source.Device != null)
                {
                    // The predicate captures _source and is evaluated while the dialog is filled,
                    // so it checks the source selected at the time of the click.
                    SocketEditDialogAction(new SocketNamesEditDialogViewModel(string.Format("FROM sockets for {0} on {1}", _source.Device.DeviceDefinition.TypeName, _source.PortName)),
                                      _source.Device.RoutingSourceSocketNames, (int)_source.Device.DeviceDefinition.RoutingSourceSockets,
                                      (i) => Router.Instance.RouterMap.IsSourceSocketRouted(_source.PortIndex, i));
                }
            });

            EditDstSocketLabelsButton = new ButtonViewModel();
            EditDstSocketLabelsButton.Label = "TO";
            EditDstSocketLabelsButton.ToolTipHeader = "Edit TO sockets";
            EditDstSocketLabelsButton.ToolTip = "Show dialog to edit the TO socket names";
            EditDstSocketLabelsButton.OnClicked += new ButtonClickHandler((s, e) =>
            {
                // Does nothing until a destination port with a device is selected.
                if (_destination != null && _destination.Device != null)
                {
                    SocketEditDialogAction(new SocketNamesEditDialogViewModel(string.Format("TO sockets for {0} on {1}", _destination.Device.DeviceDefinition.TypeName, _destination.PortName)),
                                      _destination.Device.RoutingDestinationSocketNames, (int)_destination.Device.DeviceDefinition.RoutingDestinationSockets,
                                      (i) => Router.Instance.RouterMap.IsDestinationSocketRouted(_destination.PortIndex, i));
                }
            });

            // Matches the x1 button, which starts selected below.
            SelectionCount = 1;

            RouteXnButtonList = new Collection<Tuple<ButtonViewModel, int, string, string>>()
            {
                Tuple.Create(new ButtonViewModel(), 1, "x1", "x1 (Alt+1)"),
                Tuple.Create(new ButtonViewModel(), 4, "x4", "x4 (Alt+4)"),
                Tuple.Create(new ButtonViewModel(), 8, "x8", "x8 (Alt+8)"),
                Tuple.Create(new ButtonViewModel(), 16, "x16", "x16"),
                Tuple.Create(new ButtonViewModel(), 32, "x32", "x32"),
            };

            RouteXnButtonList[0].Item1.IsSelected = true;

            // Each button's click handler selects itself, deselects the rest and sets
            // SelectionCount from its tuple. It then rebuilds the preview map and the hover cells
            // so the new cell count shows at once.
            RouteXnButtonList.ToList().ForEach(o =>
            {
                o.Item1.Label = o.Item3;
                o.Item1.ToolTipHeader = o.Item4;
                o.Item1.ToolTip = "Set the number of concurrently edited cells";
                o.Item1.OnClicked += new ButtonClickHandler((sender, args) =>
                {
                    RouteXnButtonList.ToList().ForEach(i =>
                    {
                        if (i.Item1 == sender)
                        {
                            SelectionCount = (uint)i.Item2;
                            i.Item1.IsSelected = true;
                        }
                        else
                        {
                            i.Item1.IsSelected = false;
                        }
                    });
                    UpdateChangePreviewRouterMap();
                    RaisePropertyChanged("MouseHoveringConnections");
                });
            });

            // The starting mode must match the button created selected on the next line.
            EditMode = Routing_Edit_Mode.Set;
            RouteEditModeSetButton = new ButtonViewModel { IsSelected = true };
            RouteEditModeSetButton.Label = "Set";
            RouteEditModeSetButton.ToolTipHeader = "Set (Alt+S)";
            RouteEditModeSetButton.ToolTip = "Set the map edit mode to Set";

            RouteEditModeInvertButton = new ButtonViewModel();
            RouteEditModeInvertButton.Label = "Invert";
            RouteEditModeInvertButton.ToolTipHeader = "Invert (Alt+I)";
            RouteEditModeInvertButton.ToolTip = "Set the map edit mode to Invert";

            RouteEditModeClearButton = new ButtonViewModel();
            RouteEditModeClearButton.Label = "Clear";
            RouteEditModeClearButton.ToolTipHeader = "Clear (Alt+C)";
            RouteEditModeClearButton.ToolTip = "Set the map edit mode to Clear";

            RouteEditModeList = new Collection<Tuple<ButtonViewModel, Routing_Edit_Mode>>()
            {
                Tuple.Create(RouteEditModeSetButton, Routing_Edit_Mode.Set),
                Tuple.Create(RouteEditModeInvertButton, Routing_Edit_Mode.Invert),
                Tuple.Create(RouteEditModeClearButton, Routing_Edit_Mode.Clear),
            };

            RouteEditModeList.ToList().ForEach(o =>
            {
                o.Item1.OnClicked += new ButtonClickHandler((sender, args) =>
                {
                    // Every button is cleared first and only the sender is reselected, so exactly
                    // one mode button stays selected.
                    RouteEditModeList.ToList().ForEach(i => i.Item1.IsSelected = false);
                    RouteEditModeList.Where(i => i.Item1 == sender).ToList().ForEach(s =>
                    {
                        EditMode = s.Item2;
                        s.Item1.IsSelected = true;
                    });
                    UpdateChangePreviewRouterMap();
                    RaisePropertyChanged("MouseHoveringConnections");
                });
            });

            // Auto matches RouteEditAutoModeButton, which is the button created selected.
            MasterEditMode = Routing_Master_Edit_Mode.Auto;
            RouteEditMasterModeButton = new ButtonViewModel();
            RouteEditMasterModeButton.Label = "Master";
            RouteEditMasterModeButton.ToolTipHeader = "Master (Alt+Shift+M)";
            RouteEditMasterModeButton.ToolTip = "Set the edit mode to Master, all new or replaced connections will be marked as master";

            RouteEditSlaveModeButton = new ButtonViewModel();
            RouteEditSlaveModeButton.Label = "Slave";
            RouteEditSlaveModeButton.ToolTipHeader = "Slave (Alt+Shift+S)";
            RouteEditSlaveModeButton.ToolTip = "Set the edit mode to Slave, all new or replaced connections will be marked as slave";

            RouteEditAutoModeButton = new ButtonViewModel { IsSelected = true };
            RouteEditAutoModeButton.Label = "Auto";
            RouteEditAutoModeButton.ToolTipHeader = "Auto (Alt+Shift+A)";
            RouteEditAutoModeButton.ToolTip = "Set the edit mode to Auto (Slave if the source is already routed and Master - otherwise)";

            RouteEditMasterModeList = new Collection<Tuple<ButtonViewModel, Routing_Master_Edit_Mode>>()
            {
                Tuple.Create(RouteEditMasterModeButton, Routing_Master_Edit_Mode.Master),
                Tuple.Create(RouteEditSlaveModeButton, Routing_Master_Edit_Mode.Slave),
                Tuple.Create(RouteEditAutoModeButton, Routing_Master_Edit_Mode.Auto),
            };

            RouteEditMasterModeList.ToList().ForEach(o =>
            {
                o.Item1.OnClicked += new ButtonClickHandler((sender, args) =>
                {
                    RouteEditMasterModeList.ToList().ForEach(i => i.Item1.IsSelected = false);
                    RouteEditMasterModeList.Where(i => i.Item1 == sender).ToList().ForEach(s =>
                    {
                        MasterEditMode = s.Item2;
                        s.Item1.IsSelected = true;
                    });
                    UpdateChangePreviewRouterMap();
                    RaisePropertyChanged("MouseHoveringConnections");
                });
            });

            // Both buttons start disabled. UpdateRoutingButtons enables them once both ends are
            // chosen.
            RouteAllButton = new ButtonViewModel() { Label = "Route ALL", IsEnabled = false };
            RouteAllButton.ToolTipHeader = "Route ALL (Alt+A)";
            RouteAllButton.ToolTip = "Create connection for every socket of the selected source/destination";
            RouteAllButton.OnClicked += new ButtonClickHandler(RouteAllClicked);

            ClearAllButton = new ButtonViewModel() { Label = "Clear ALL", IsEnabled = false };
            ClearAllButton.ToolTipHeader = "Clear ALL (Alt+Del)";
            ClearAllButton.ToolTip = "Clear connection between the selected source and destination";
            ClearAllButton.OnClicked += new ButtonClickHandler(ClearRoutingForPorts);

            ReturnFromRoutingButton = new ButtonViewModel();
            ReturnFromRoutingButton.Label = "Back to main page";
            ReturnFromRoutingButton.ToolTipHeader = "Back to main page (Alt+F4)";
            ReturnFromRoutingButton.ToolTip = "Close the Routing Page and return to the Main Page";
            ReturnFromRoutingButton.OnClicked += (s, e) => RequestClose();

            // Copies connection state and IP address, and for each of the twelve ports the
            // reported version and device definition. m.report must therefore hold at least twelve
            // entries. Fault flags are recomputed after all ports are updated.
            Messenger.Default.Register<RouterReportChangedNotification>(this, (m) =>
                {
                    IsConnected = m.isConnected;
                    IpAddress = m.receivedFromIPAddress;

                    for (int i = 0; i < 12; i++)
                    {
                        DevicePorts[i].ReportedDeviceVersion = m.report[i].version;
                        DevicePorts[i].ReportedDeviceDefinition = m.report[i].reportedDev;
                    }

                    ValidateDeviceStatus();
                });

            UndoButton = new ButtonViewModel();
            UndoButton.Label = "Undo";
            UndoButton.ToolTipHeader = "Undo (Ctrl+Z)";
            UndoButton.ToolTip = "Reverces the last action";
            // IsDirty takes whatever ExecuteUndo returns, so a false result clears the dirty flag.
            UndoButton.OnClicked += new ButtonClickHandler((s, e) => IsDirty = UndoRedoManager.Instance.ExecuteUndo());
            UndoButton.IsEnabled = false;

            RedoButton = new ButtonViewModel();
            RedoButton.Label = "Redo";
            RedoButton.ToolTipHeader = "Redo (Ctrl+Y)";
            RedoButton.ToolTip = "Repeats the last action";
            // IsDirty likewise takes the result of ExecuteRedo.
            RedoButton.OnClicked += new ButtonClickHandler((s, e) => IsDirty = UndoRedoManager.Instance.ExecuteRedo());
            RedoButton.IsEnabled = false;

            // Undo and redo start disabled, and from then on follow only this notification.
            Messenger.Default.Register<UndoRedoChangedNotification>(this, (m) =>
                {
                    UndoButton.IsEnabled = m.IsUndoAvailable;
                    RedoButton.IsEnabled = m.IsRedoAvailable;
                });

            SwapSourceDestinationButton = new ButtonViewModel();
            SwapSourceDestinationButton.Label = "Swap TO/FROM";
            SwapSourceDestinationButton.ToolTipHeader = "Swap TO/FROM (Alt+W)";
            SwapSourceDestinationButton.ToolTip = "Swap the source and destination for the routing";
            // The swap is done only through the per-port selection flags, and the selection is
            // then re-read. A missing end stays missing after the swap; the partner of a redundant
            // end swaps with it.
            SwapSourceDestinationButton.OnClicked += new ButtonClickHandler((s, e) =>
                {
                    if (_source != null)
                    {
                        DevicePorts[(int)_source.PortIndex].IsSelectedAsDestination = true;
                        DevicePorts[(int)_source.PortIndex].IsSelectedAsSource = false;
                        ExecuteForPairedPort(_source, d => { d.IsSelectedAsDestination = true; d.IsSelectedAsSource = false; });
                    }
                    if (_destination != null)
                    {
                        DevicePorts[(int)_destination.PortIndex].IsSelectedAsSource = true;
                        DevicePorts[(int)_destination.PortIndex].IsSelectedAsDestination = false;
                        ExecuteForPairedPort(_destination, d => { d.IsSelectedAsSource = true; d.IsSelectedAsDestination = false; });
                    }

                    // Re-reads the swapped flags into _source and _destination and refreshes every
                    // dependent view.
                    SelectionAsSourceAsDestinationChanged();
                });

            // Code runs in Blend --> create design time data.
            if (IsInDesignModeStatic)
            {
                // Recording stays off while the sample routing is built, so none of it becomes
                // undoable, and is turned back on at the end of this block.
                UndoRedoManager.Instance.RecordingEnabled = false;

                Router.Instance.ConnectDeviceToPort(0, new Device(Configuration.getDeviceByTypeId(Configuration.Device_Type.CDC8)) { AssignedName = "Monitors" });
                Router.Instance.ConnectDeviceToPort(1, new Device(Configuration.getDeviceByTypeId(Configuration.Device_Type.CDC6)) { AssignedName = "FoH" });
                Router.Instance.ConnectDeviceToPort(4, new Device(Configuration.getDeviceByTypeId(Configuration.Device_Type.MC_3216C)) { AssignedName = "Stage box 1 with very long name" });
                Router.Instance.ConnectDeviceToPort(5, new Device(Configuration.getDeviceByTypeId(Configuration.Device_Type.MC_6448)) { AssignedName = "Stage box 2" });

                Router.Instance.ConnectDeviceToPort(2, new Device(Configuration.getDeviceByTypeId(Configuration.Device_Type.CDC6)) { AssignedName = "Test name 1" });
                Router.Instance.ConnectDeviceToPort(3, new Device(Configuration.getDeviceByTypeId(Configuration.Device_Type.CDC7)) { AssignedName = "Test name 2" });
                Router.Instance.ConnectDeviceToPort(6, new Device(Configuration.getDeviceByTypeId(Configuration.Device_Type.CDC8)) { AssignedName = "Test name 3" });
                Router.Instance.ConnectDeviceToPort(7, new Device(Configuration.getDeviceByTypeId(Configuration.Device_Type.CDC6)) { AssignedName = "Test name 4" });
                Router.Instance.ConnectDeviceToPort(8, new Device(Configuration.getDeviceByTypeId(Configuration.Device_Type.CDC6)) { AssignedName = "Test name 5" });
                Router.Instance.ConnectDeviceToPort(9, new Device(Configuration.getDeviceByTypeId(Configuration.Device_Type.CDC7)) { AssignedName = "Test name 6" });
                Router.Instance.ConnectDeviceToPort(10, new Device(Configuration.getDeviceByTypeId(Configuration.Device_Type.CDC8)) { AssignedName = "Test name 7" });
                Router.Instance.ConnectDeviceToPort(11, new Device(Configuration.getDeviceByTypeId(Configuration.Device_Type.CDC8)) { AssignedName = "Test name 8" });

                // Arguments are source port, source socket, destination port, destination socket,
                // edit mode and master mode, in the same order RouteMultipleSockets uses.
                Router.Instance.RouterMap.RouteSingleSocket(4, 0, 0, 1, Routing_Edit_Mode.Set, Routing_Master_Edit_Mode.Auto);
                Router.Instance.RouterMap.RouteSingleSocket(4, 1, 0, 2, Routing_Edit_Mode.Set, Routing_Master_Edit_Mode.Auto);
                Router.Instance.RouterMap.RouteSingleSocket(4, 1, 0, 4, Routing_Edit_Mode.Set, Routing_Master_Edit_Mode.Auto);
                Router.Instance.RouterMap.RouteSingleSocket(5, 2, 0, 5, Routing_Edit_Mode.Set, Routing_Master_Edit_Mode.Auto);

                IsEditPreviewShown = true;
                SelectionCount = 4;
                SrcSocketMousePosition = 3;
                DstSocketMousePosition = 9;
                EditMode = Routing_Edit_Mode.Set;

                // Port 4 becomes the source and port 0 the destination, matching the _source and
                // _destination fields assigned below.
                DevicePorts[4].IsSelectedAsSource = true;
                DevicePorts[0].IsSelectedAsDestination = true;
                DevicePorts[0].ReportedDeviceDefinition = Configuration.getDeviceByTypeId(Configuration.Device_Type.CDC8);
                DevicePorts[1].ReportedDeviceDefinition = Configuration.getDeviceByTypeId(Configuration.Device_Type.CDC7);
                DevicePorts[2].ReportedDeviceDefinition = Configuration.getDeviceByTypeId(Configuration.Device_Type.CDC6);
                DevicePorts[4].ReportedDeviceDefinition = Configuration.getDeviceByTypeId(Configuration.Device_Type.MC_6448);
                DevicePorts[5].ReportedDeviceDefinition = Configuration.getDeviceByTypeId(Configuration.Device_Type.MC_3216C);

                DevicePorts[0].IsRedundant = true;
                DevicePorts[1].IsRedundant = true;

                DevicePorts[0].AssignedNetworkId = "ECOMIXER4007";
                DevicePorts[1].AssignedNetworkId = "ECOMIXER6001";
                DevicePorts[2].AssignedNetworkId = "ECOMIXER7001";
                DevicePorts[3].AssignedNetworkId = "ECOMIXER7002";
                DevicePorts[6].AssignedNetworkId = "ECOMIXER8001";
                DevicePorts[7].AssignedNetworkId = "ECOMIXER8002";
                DevicePorts[8].AssignedNetworkId = "ECOMIXER9001";
                DevicePorts[9].AssignedNetworkId = "ECOMIXER9002";

                // These fields are set directly, not through the properties, so no change notices
                // are raised for them.
                _source = DevicePorts[4];
                _destination = DevicePorts[0];
                _ipAddress = "192.168.1.1";

                IsSocketLabelPanelAvailable = true;
                SocketLabelPanelWidth = new GridLength(_savedSocketPanelWidth);

                // Dictionary.Add throws on a key that already exists, so these two names must not
                // already be present.
                _source.Device.RoutingSourceSocketNames.Add(0, "From P.5 S.1");
                _source.Device.RoutingSourceSocketNames.Add(1, "From P.5 S.2");
                _routingSourceSocketNumbers[1].IsHighlighted = true;
                RoutingSourceSocketAtMouse = _routingSourceSocketNumbers[(int)SrcSocketMousePosition];
                RoutingDestinationSocketAtMouse = _routingDestinationSocketNumbers[(int)DstSocketMousePosition];
                RoutingDestinationSocketAtMouse.IsHighlighted = true;

                UndoRedoManager.Instance.RecordingEnabled = true;
            }
        }

        /// <summary>
        /// Counts selected ports but counts a redundant pair once, through its even port. For
        /// example, selected redundant ports 0 and 1 plus port 4 give 2.
        /// </summary>
        public int GetDeviceSelectionCount()
        {
            int count = 0;

            foreach (var dev in DevicePorts)
                if (dev.IsSelected && (!dev.IsRedundant || dev.PortIndex % 2 == 0))
                    count++;

            return count;
        }

        /// <summary>
        /// Returns the lowest-indexed selected port, or null when none is selected.
        /// </summary>
        public DeviceViewModel GetSelectedDeviceViewModel()
        {
            foreach (var dev in DevicePorts)
                if (dev.IsSelected)
                    return dev;

            return null;
        }

        /// <summary>
        /// Maps the odd half of a redundant pair to its even partner, so port 3 in a pair gives
        /// DevicePorts[2]. Even, non-redundant and null inputs come back unchanged.
        /// </summary>
        public DeviceViewModel GetBaseDeviceViewModel(DeviceViewModel devVm)
        {
            if (devVm != null && devVm.IsRedundant && devVm.PortIndex % 2 == 1)
                return DevicePorts[(int)devVm.PortIndex - 1];

            return devVm;
        }

        /// <summary>
        /// Runs the action on the odd partner only when given the even port of a redundant pair,
        /// and returns whether it ran. An odd port, a non-redundant port or null returns false
        /// without running the action. The highest even index, 10, reaches port 11, which stays
        /// within the twelve ports.
        /// </summary>
        public bool ExecuteForPairedPort(DeviceViewModel devVm, Action<DeviceViewModel> actionToExecute)
        {
            if (devVm != null && devVm.IsRedundant && devVm.PortIndex % 2 == 0)
            {
                actionToExecute(DevicePorts[(int)devVm.PortIndex + 1]);

                return true;
            }

            return false;
        }

        /// <summary>
        /// Each read allocates a new all-false array of Configuration.MaxRoutedSockets items, so
        /// only its length carries information.
        /// </summary>
        public bool[] MaxRoutedSockets
        {
            get
            {
                return new bool[Configuration.MaxRoutedSockets];
            }
        }

        /// <summary>
        /// Zero when no source is chosen or the chosen port has no device.
        /// </summary>
        public int RoutingSourceSockets
        {
            get
            {
                if (_source != null && _source.Device != null)
                    return (int)_source.Device.DeviceDefinition.RoutingSourceSockets;

                return 0;
            }
        }

        /// <summary>
        /// Zero when no destination is chosen or the chosen port has no device.
        /// </summary>
        public int RoutingDestinationSockets
        {
            get
            {
                if (_destination != null && _destination.Device != null)
                    return (int)_destination.Device.DeviceDefinition.RoutingDestinationSockets;

                return 0;
            }
        }

        public void ValidateDeviceStatus()
        {
            for (int i = 0; i < 12; i++)
            {
                var dev = DevicePorts[i];
                // For the even port of a redundant pair, the fault flag is the OR of both halves'
                // conflict flags. That value is also written to the odd partner.
                if (dev.IsRedundant && dev.PortIndex % 2 == 0)
                {
                    dev.IsFaulty = dev.IsConflictDetected || DevicePorts[i + 1].IsConflictDetected;
                    DevicePorts[i + 1].IsFaulty = dev.IsFaulty;
                }
                else
                    dev.IsFaulty = dev.IsConflictDetected;
            }
        }

        /// <summary>
        /// Must be called after any change to the IsSelectedAsSource or IsSelectedAsDestination
        /// flags. Each end is the lowest-indexed port carrying that flag, so for a redundant pair
        /// the even base port wins. The change notices make the lazy getters rebuild their
        /// collections.
        /// </summary>
        public void SelectionAsSourceAsDestinationChanged()
        {
            RoutingSource = DevicePorts.Where((d)=>d.IsSelectedAsSource).FirstOrDefault();
            RoutingDestination = DevicePorts.Where((d) => d.IsSelectedAsDestination).FirstOrDefault();

            IsModal = false;

            UpdateRoutingButtons();

            RaisePropertyChanged("Connections");
            RaisePropertyChanged("IsRoutingEnabled");
            RaisePropertyChanged("RoutingSourceSocketNames");
            RaisePropertyChanged("RoutingSourceSocketNumbers");
            RaisePropertyChanged("RoutingDestinationSocketNames");
            RaisePropertyChanged("RoutingDestinationSocketNumbers");
            RaisePropertyChanged("RoutingSourceSockets");
            RaisePropertyChanged("RoutingDestinationSockets");

            UpdateAllShownAsSourceAsDestinationFlags();

            // Master/slave buttons show only for a stagebox source with a console destination. If
            // either end is missing, their visibility is left as it was.
            if (_source != null && _destination != null)
            {
                RouteEditMasterModeButton.IsVisible = RouteEditSlaveModeButton.IsVisible = RouteEditAutoModeButton.IsVisible =
                        Router.Instance.GetDeviceAtPort(_source.PortIndex).DeviceDefinition.Group == Configuration.Device_Group.Stagebox
                        && Router.Instance.GetDeviceAtPort(_destination.PortIndex).DeviceDefinition.Group == Configuration.Device_Group.Console;
            }
        }

        /// <summary>
        /// Compares the edited label with the stored name and records one undoable action, wrapped
        /// in a chain whose action refreshes both name collections. A null label is ignored. An
        /// unchanged label, or an empty label where no name was stored, records nothing, although
        /// the chain is still opened and closed.
        /// </summary>
        private void ChangeSocketLabelHandler(ConnectionLabelViewModel changedLabelVm, Dictionary<uint, string> socketNames)
        {
            if (changedLabelVm != null && changedLabelVm.Label != null)
            {
                Action persistantAction = new Action(() =>
                {
                    RaisePropertyChanged("RoutingSourceSocketNames");
                    RaisePropertyChanged("RoutingDestinationSocketNames");
                });

                UndoRedoManager.Instance.StartChainOfActions(persistantAction);

                string savedText = null;
                if (socketNames.TryGetValue(changedLabelVm.SocketIndex, out savedText))
                {
                    if (savedText != changedLabelVm.Label)
                    {
                        // The old and new texts are captured here so the redo and undo closures
                        // restore fixed values, not whatever the label holds when they run.
                        var saved = new Tuple<string, string>(socketNames[changedLabelVm.SocketIndex], changedLabelVm.Label);

                        // if new label is empty it will be deleted, so use the remove sce otherwise just update the value
                        if (changedLabelVm.Label.Length > 0)
                            UndoRedoManager.Instance.ExecuteAndRecordNewAction(
                                () => socketNames[changedLabelVm.SocketIndex] = changedLabelVm.Label = saved.Item2, // Redo
                                () => socketNames[changedLabelVm.SocketIndex] = changedLabelVm.Label = saved.Item1 // Undo
                                );
                        else
                            UndoRedoManager.Instance.ExecuteAndRecordNewAction(
                                () => { socketNames.Remove(changedLabelVm.SocketIndex); changedLabelVm.Label = saved.Item2; }, // Redo
                                () => socketNames.Add(changedLabelVm.SocketIndex, changedLabelVm.Label = saved.Item1) //Undo
                                );
                        IsDirty = true;
                    }
                }
                else //there was nothing to change
                {
                    // if there was no label before and something was entered, record the action
                    if (changedLabelVm.Label.Length > 0)
                    {
                        // Captured so that redo re-adds this exact text even after undo has
                        // cleared the label to "".
                        string labelSaved = changedLabelVm.Label;

                        UndoRedoManager.Instance.ExecuteAndRecordNewAction(
                            () => socketNames.Add(changedLabelVm.SocketIndex, changedLabelVm.Label = labelSaved), // Redo
                            () => { changedLabelVm.Label = ""; socketNames.Remove(changedLabelVm.SocketIndex); } //Undo
                            );
                        IsDirty = true;
                    }
                }

                UndoRedoManager.Instance.EndChainOfActions(persistantAction);
            }
        }

        /// <summary>
        /// Both ends need a device, or a fresh empty collection is returned and nothing is cached.
        /// Items are recreated only when the count differs from the device's source socket count.
        /// Labels, tooltips and routed flags are rewritten on every read.
        /// </summary>
        public ObservableCollection<ConnectionLabelViewModel> RoutingSourceSocketNames
        {
            get
            {
                if (_source != null && _source.Device != null
                    && _destination != null && _destination.Device != null)
                {
                    bool rebuild = false;

                    if (_routingSourceSocketNames.Count() != _source.Device.DeviceDefinition.RoutingSourceSockets)
                    {
                        _routingSourceSocketNames = new ObservableCollection<ConnectionLabelViewModel>();
                        rebuild = true;
                    }

                    RouterMap RouterMap = Router.Instance.RouterMap;
                    for (uint i = 0; i < _source.Device.DeviceDefinition.RoutingSourceSockets; i++)
                    {
                        if (rebuild)
                        {
                            ConnectionLabelViewModel ViewModel = new ConnectionLabelViewModel(i);
                            // The handler reads _source when the label is edited, not when it was
                            // created, so it writes to the names of the device selected at that
                            // moment.
                            ViewModel.OnEventRaised += (s, a) =>
                            {
                                ChangeSocketLabelHandler(s as ConnectionLabelViewModel, _source.Device.RoutingSourceSocketNames);
                            };

                            _routingSourceSocketNames.Add(ViewModel);
                        }

                        ConnectionLabelViewModel ConnectionLabelVM = _routingSourceSocketNames[(int)i];
                        string sockName;
                        _source.Device.RoutingSourceSocketNames.TryGetValue(i, out sockName);
                        ConnectionLabelVM.Label = sockName;
                        ConnectionLabelVM.ToolTip = sockName;
                        ConnectionLabelVM.IsRouted = RouterMap.IsSourceSocketRouted(_source.PortIndex, i);
                    }
                    return _routingSourceSocketNames;
                }
                else
                {
                    return new ObservableCollection<ConnectionLabelViewModel>();
                }
            }
        }

        /// <summary>
        /// All MaxRoutedSockets items are refreshed on each read. Those at or past the device's
        /// socket count are hidden; a 16-socket source shows items 0 to 15. The tooltip falls back
        /// to the number text when the socket has no name.
        /// </summary>
        public ObservableCollection<ConnectionLabelViewModel> RoutingSourceSocketNumbers
        {
            get
            {
                if (_source != null && _source.Device != null
                    && _destination != null && _destination.Device != null)
                {
                    RouterMap RouterMap = Router.Instance.RouterMap;
                    for (int i = 0; i < _routingSourceSocketNumbers.Count; i++)
                    {
                        string sockName;
                        _source.Device.RoutingSourceSocketNames.TryGetValue((uint)i, out sockName);

                        //Socket labels
                        ConnectionLabelViewModel ConnectionLabelVM = _routingSourceSocketNumbers[i];
                        ConnectionLabelVM.ToolTip = sockName == null ? ConnectionLabelVM.Label : sockName;
                        ConnectionLabelVM.IsVisible = i < _source.Device.DeviceDefinition.RoutingSourceSockets;
                        ConnectionLabelVM.IsRouted = RouterMap.IsSourceSocketRouted(_source.PortIndex, (uint)i);
                    }
                    return _routingSourceSocketNumbers;
                }
                else
                {
                    return new ObservableCollection<ConnectionLabelViewModel>();
                }
            }
        }

        /// <summary>
        /// Mirrors RoutingSourceSocketNames for the destination: same rebuild rule on count
        /// mismatch, same per-read refresh, and the same empty result unless both ends have
        /// devices.
        /// </summary>
        public ObservableCollection<ConnectionLabelViewModel> RoutingDestinationSocketNames
        {
            get
            {
                if (_source != null && _source.Device != null
                    && _destination != null && _destination.Device != null)
                {
                    bool rebuild = false;

                    if (_routingDestinationSocketNames.Count() != _destination.Device.DeviceDefinition.RoutingDestinationSockets)
                    {
                        _routingDestinationSocketNames = new ObservableCollection<ConnectionLabelViewModel>();
                        rebuild = true;
                    }

                    RouterMap RouterMap = Router.Instance.RouterMap;
                    for (uint i = 0; i < _destination.Device.DeviceDefinition.RoutingDestinationSockets; i++)
                    {
                        if (rebuild)
                        {
                            ConnectionLabelViewModel ViewModel = new ConnectionLabelViewModel(i);
                            // Reads _destination at edit time, so the edit goes to the names of
                            // the destination selected at that moment.
                            ViewModel.OnEventRaised += (s, a) =>
                            {
                                ChangeSocketLabelHandler(s as ConnectionLabelViewModel, _destination.Device.RoutingDestinationSocketNames);
                            };

                            _routingDestinationSocketNames.Add(ViewModel);
                        }

                        ConnectionLabelViewModel ConnectionLabelVM = _routingDestinationSocketNames[(int)i];
                        string sockName;
                        _destination.Device.RoutingDestinationSocketNames.TryGetValue(i, out sockName);
                        ConnectionLabelVM.Label = sockName;
                        ConnectionLabelVM.ToolTip = sockName;
                        ConnectionLabelVM.IsRouted = RouterMap.IsDestinationSocketRouted(_destination.PortIndex, i);
                    }
                    return _routingDestinationSocketNames;
                }
                else
                {
                    return new ObservableCollection<ConnectionLabelViewModel>();
                }
            }
        }

        /// <summary>
        /// Mirrors RoutingSourceSocketNumbers for the destination: every item is refreshed, and
        /// those past the device's destination socket count are hidden.
        /// </summary>
        public ObservableCollection<ConnectionLabelViewModel> RoutingDestinationSocketNumbers
        {
            get
            {
                if (_source != null && _source.Device != null
                    && _destination != null && _destination.Device != null)
                {
                    RouterMap RouterMap = Router.Instance.RouterMap;
                    for (int i = 0; i < _routingDestinationSocketNumbers.Count; i++)
                    {
                        string sockName;
                        _destination.Device.RoutingDestinationSocketNames.TryGetValue((uint)i, out sockName);

                        //Socket labels
                        ConnectionLabelViewModel ConnectionLabelVM = _routingDestinationSocketNumbers[i];
                        ConnectionLabelVM.ToolTip = sockName == null ? ConnectionLabelVM.Label : sockName;
                        ConnectionLabelVM.IsVisible = i < _destination.Device.DeviceDefinition.RoutingDestinationSockets;
                        ConnectionLabelVM.IsRouted = RouterMap.IsDestinationSocketRouted(_destination.PortIndex, (uint)i);
                    }
                    return _routingDestinationSocketNumbers;
                }
                else
                {
                    return new ObservableCollection<ConnectionLabelViewModel>();
                }
            }
        }

        /// <summary>
        /// Refilled from the live router map on every read, which is why routing changes raise
        /// "Connections" rather than replacing the collection.
        /// </summary>
        public ObservableCollection<ConnectionViewModel> Connections
        {
            get
            {
                PopulateConnections(Router.Instance.RouterMap, _connections);
                return _connections;
            }
        }
        #endregion

        #region Map changes based on mouse hover

        private uint _srcSocketMousePosition;
        private uint _dstSocketMousePosition;
        private bool _isEditPreviewShown;
        private ObservableCollection<ConnectionViewModel> _mouseHoveringConnections;
        private ObservableCollection<ConnectionViewModel> _changePreviewConnections;

        /// <summary>
        /// A copy of the live map with the hovered edit applied. It is replaced, not modified, each
        /// time UpdateChangePreviewRouterMap runs.
        /// </summary>
        private RouterMap _changePreviewRouterMap;

        /// <summary>
        /// Refilled from the preview map on every read, so it reflects the copy made by the last
        /// UpdateChangePreviewRouterMap.
        /// </summary>
        public ObservableCollection<ConnectionViewModel> ChangePreviewConnections
        {
            get
            {
                PopulateConnections(_changePreviewRouterMap, _changePreviewConnections);
                return _changePreviewConnections;
            }
        }

        /// <summary>
        /// For each destination socket j, looks up which source feeds it on the given map. The cell
        /// is hidden when there is no link or no complete selection. A link from another port is
        /// labelled by its 1-based port, so srcPort 2 gives "P3". Links from the selected source
        /// get a type marker only for stagebox to console.
        /// </summary>
        private void PopulateConnections(RouterMap routerMap, ObservableCollection<ConnectionViewModel> connections)
        {
            //Routing lines
            for (uint j = 0; j < Configuration.MaxRoutedSockets; j++)
            {
                ConnectionViewModel ConnectionVM = connections[(int)j];
                Connection Connection = null;
                if (_source != null && _destination != null)
                    Connection = routerMap.GetSourceLink(_destination.PortIndex, j);
                if (Connection == null)
                {
                    ConnectionVM.IsVisible = false;
                }
                else
                {
                    ConnectionVM.IsVisible = true;
                    ConnectionVM.SourceSocket = Connection.srcSocket;

                    // Reached only when both ends are set, because Connection stays null
                    // otherwise.
                    if (Connection.srcPort != _source.PortIndex)
                    {
                        ConnectionVM.IsForeignPort = true;
                        ConnectionVM.Label = "P" + (Connection.srcPort + 1);
                        ConnectionVM.ConnectionType = "";
                    }
                    else
                    {
                        ConnectionVM.IsForeignPort = false;
                        ConnectionVM.Label = "";
                        // Because of the redundancy we will need to find out the destinations on the paired destination as well
                        if (_source.Device.DeviceDefinition.Group == Configuration.Device_Group.Stagebox
                            && _destination.Device.DeviceDefinition.Group == Configuration.Device_Group.Console)
                        {
                            // A non-master link shows "S". A master link shows "M" only if at
                            // least one destination fed from the same source socket is not master;
                            // otherwise it shows no marker.
                            if (!Connection.isMaster)
                            {
                                ConnectionVM.ConnectionType = "S";
                            }
                            else
                            {
                                bool shouldMarkAsMaster = false;

                                // Check if destinations are master or slave.
                                ICollection<ConnectionExt> Destinations = routerMap.GetDestinations(Connection.srcPort, Connection.srcSocket);

                                foreach (ConnectionExt dstConnection in Destinations)
                                {
                                    if (!dstConnection.sourceLink.isMaster)
                                    {
                                        // If a destination is a Slave then mark this one as Master
                                        shouldMarkAsMaster = true;
                                        break;
                                    }
                                }

                                ConnectionVM.ConnectionType = shouldMarkAsMaster ? "M" : "";
                            }
                        }
                        else
                        {
                            ConnectionVM.ConnectionType = "";
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The row index of the hovered cell, which is the source socket; DstSocketMousePosition is
        /// its column, the destination socket.
        /// </summary>
        public uint SrcSocketMousePosition
        {
            get
            {
                return _srcSocketMousePosition;
            }

            private set
            {
                Set("SrcSocketMousePosition", ref _srcSocketMousePosition, value);
            }
        }
        public uint DstSocketMousePosition
        {
            get
            {
                return _dstSocketMousePosition;
            }

            private set
            {
                Set("DstSocketMousePosition", ref _dstSocketMousePosition, value);
            }
        }

        /// <summary>
        /// Plain properties with no change notice. The button handlers refresh the preview and
        /// raise MouseHoveringConnections themselves after changing these.
        /// </summary>
        public uint SelectionCount { get; private set; }
        public Routing_Edit_Mode EditMode { get; private set; }
        public Routing_Master_Edit_Mode MasterEditMode { get; private set; }

        public bool IsEditPreviewShown
        {
            get
            {
                return _isEditPreviewShown;
            }

            set
            {
                Set("IsEditPreviewShown", ref _isEditPreviewShown, value);
            }
        }

        /// <summary>
        /// Called with false before the mouse position changes and with true after it, so only the
        /// current row and column stay highlighted.
        /// </summary>
        private void HighlightSocketLabels(bool isHighlighted)
        {
            // The number collections hold MaxRoutedSockets items, so these writes need no range
            // check. The name collections are sized to the device, so they are checked below, and
            // only while both ends are selected: the pointer can leave the grid when they are not.
            _routingSourceSocketNumbers[(int)SrcSocketMousePosition].IsHighlighted = isHighlighted;
            _routingDestinationSocketNumbers[(int)DstSocketMousePosition].IsHighlighted = isHighlighted;
            if (_source != null && _destination != null
                && SrcSocketMousePosition < _source.Device.DeviceDefinition.RoutingSourceSockets
                && DstSocketMousePosition < _destination.Device.DeviceDefinition.RoutingDestinationSockets)
            {
                _routingSourceSocketNames[(int)SrcSocketMousePosition].IsHighlighted = isHighlighted;
                _routingDestinationSocketNames[(int)DstSocketMousePosition].IsHighlighted = isHighlighted;
            }
        }

        private ConnectionLabelViewModel _routingSourceSocketAtMouse;
        private ConnectionLabelViewModel _routingDestinationSocketAtMouse;

        public ConnectionLabelViewModel RoutingSourceSocketAtMouse
        {
            get
            {
                return _routingSourceSocketAtMouse;
            }
            private set
            {
                Set("RoutingSourceSocketAtMouse", ref _routingSourceSocketAtMouse, value);
            }
        }
        public ConnectionLabelViewModel RoutingDestinationSocketAtMouse
        {
            get
            {
                return _routingDestinationSocketAtMouse;
            }
            private set
            {
                Set("RoutingDestinationSocketAtMouse", ref _routingDestinationSocketAtMouse, value);
            }
        }

        /// <summary>
        /// Builds SelectionCount cells running diagonally from the hovered cell. "I" marks a
        /// destination socket fed from another port, "D" a link that will be removed, and "N" a new
        /// or kept link. When the hover lies outside either device, the collection is returned as
        /// last built.
        /// </summary>
        public ObservableCollection<ConnectionViewModel> MouseHoveringConnections
        {
            get
            {
                if (_source != null && _destination != null
                    && SrcSocketMousePosition < _source.Device.DeviceDefinition.RoutingSourceSockets
                    && DstSocketMousePosition < _destination.Device.DeviceDefinition.RoutingDestinationSockets)
                {
                    bool rebuild = false;

                    // Items are recreated only when SelectionCount has changed since the last
                    // build; otherwise they are updated in place.
                    if (_mouseHoveringConnections.Count() != SelectionCount)
                    {
                        _mouseHoveringConnections = new ObservableCollection<ConnectionViewModel>();
                        rebuild = true;
                    }

                    for (int j = 0; j < SelectionCount; j++)
                    {
                        if (rebuild)
                            _mouseHoveringConnections.Add(new ConnectionViewModel());

                        ConnectionViewModel ConnectionVM = _mouseHoveringConnections[j];
                        Connection Connection = Router.Instance.RouterMap.GetSourceLink(_destination.PortIndex, (uint)(DstSocketMousePosition + j));
                        bool isMatchingSocket = Connection != null && Connection.srcPort != _source.PortIndex && Connection.srcSocket == SrcSocketMousePosition + j;

                        ConnectionVM.SourceSocket = (uint)j;
                        // Cells past either device's edge are hidden. With SelectionCount 4 and an
                        // 8-socket source hovered at row 6, only j 0 and 1 show. The outer check
                        // keeps both positions below the socket counts, so the subtractions cannot
                        // go below zero.
                        ConnectionVM.IsVisible =
                            IsEditPreviewShown
                            && !isMatchingSocket //Abort if other device matches socket in source column
                            && j < _source.Device.DeviceDefinition.RoutingSourceSockets - SrcSocketMousePosition
                            && j < _destination.Device.DeviceDefinition.RoutingDestinationSockets - DstSocketMousePosition;

                        if (Connection != null && Connection.srcPort != _source.PortIndex)
                        {
                            ConnectionVM.ConnectionType = "I";
                        }
                        else if (Connection != null && Connection.srcPort == _source.PortIndex && Connection.srcSocket == SrcSocketMousePosition + j)
                        {
                            if (EditMode == Routing_Edit_Mode.Invert || EditMode == Routing_Edit_Mode.Clear)
                            {
                                ConnectionVM.ConnectionType = "D";
                            }
                            else
                            {
                                ConnectionVM.ConnectionType = "N";
                            }
                        }
                        else if (EditMode == Routing_Edit_Mode.Clear)
                        {
                            ConnectionVM.ConnectionType = "D";
                        }
                        else
                        {
                            ConnectionVM.ConnectionType = "N";
                        }
                    }
                }

                return _mouseHoveringConnections;
            }
        }

        /// <summary>
        /// Rows map to source sockets from Y and columns to destination sockets from X. With a grid
        /// size of 20, the point (130, 45) gives source 2 and destination 6. Staying within the
        /// same cell returns early and rebuilds nothing.
        /// </summary>
        public void RoutingMapMouseMoved(object sender, EventArgs parameter)
        {
            MouseEventArgs mouseEvtArgs = parameter as MouseEventArgs;
            IInputElement srcElement = mouseEvtArgs.Source as IInputElement;
            if (srcElement == null)
                return;

            Point pos = mouseEvtArgs.GetPosition((IInputElement)mouseEvtArgs.Source);
            uint xn = (uint)(pos.Y / _gridSize);
            uint yn = (uint)(pos.X / _gridSize);

            if (xn == SrcSocketMousePosition && yn == DstSocketMousePosition)
                return;

            // The old cell's highlight is cleared before the positions change, because
            // HighlightSocketLabels uses the current positions.
            HighlightSocketLabels(false);
            SrcSocketMousePosition = xn;
            DstSocketMousePosition = yn;
            HighlightSocketLabels(true);

            RoutingSourceSocketAtMouse = _routingSourceSocketNumbers[(int)SrcSocketMousePosition];
            RoutingDestinationSocketAtMouse = _routingDestinationSocketNumbers[(int)DstSocketMousePosition];

            // The preview must be rebuilt before the hover notice, since both depend on the new
            // positions.
            UpdateChangePreviewRouterMap();

            RaisePropertyChanged("MouseHoveringConnections");
        }

        /// <summary>
        /// Starts from a fresh copy of the live map each time, so earlier hover previews never
        /// accumulate. Recording is switched off around the edit so preview changes stay out of the
        /// undo history.
        /// </summary>
        private void UpdateChangePreviewRouterMap()
        {
            if (_source != null && _destination != null)
            {
                uint srcPort = _source.PortIndex;
                uint dstPort = _destination.PortIndex;

                _changePreviewRouterMap = Router.Instance.RouterMap.CreateCopy();

                UndoRedoManager.Instance.RecordingEnabled = false;

                RouteMultipleSockets(_changePreviewRouterMap, srcPort, SrcSocketMousePosition, dstPort, DstSocketMousePosition, SelectionCount, EditMode);

                RaisePropertyChanged("ChangePreviewConnections");

                UndoRedoManager.Instance.RecordingEnabled = true;
            }
        }

        /// <summary>
        /// Uses the same pixel-to-socket mapping as RoutingMapMouseMoved and applies the edit
        /// directly, with no check that the cell changed.
        /// </summary>
        public void RoutingMapMouseClicked(object sender, EventArgs parameter)
        {
            MouseEventArgs mouseEvtArgs = parameter as MouseEventArgs;
            Point pos = mouseEvtArgs.GetPosition((IInputElement)mouseEvtArgs.Source);
            uint xn = (uint)(pos.Y / _gridSize);
            uint yn = (uint)(pos.X / _gridSize);

            DoRouting(xn, yn, SelectionCount, EditMode);
        }

        /// <summary>
        /// The same refresh action is given to both StartChainOfActions and EndChainOfActions. It
        /// refreshes the views and sends a PortNotification for both ports and for their redundant
        /// partners. IsDirty is set only when the edit changed something.
        /// </summary>
        private void DoRouting(uint srcSocket, uint dstSocket, uint count, Routing_Edit_Mode editMode)
        {
            if (_source != null && _destination != null)
            {
                uint srcPort = _source.PortIndex;
                uint dstPort = _destination.PortIndex;

                Action persistantAction = new Action(() =>
                {
                    RaisePropertyChanged("Connections");
                    RaisePropertyChanged("RoutingSourceSocketNumbers");
                    RaisePropertyChanged("RoutingDestinationSocketNumbers");
                    RaisePropertyChanged("MouseHoveringConnections");

                    UpdateChangePreviewRouterMap();
                    UpdateShownAsSourceAsDestinationFlags(srcPort, dstPort);
                    UpdateRoutingButtons();

                    //Send message to all child device about router changes 
                    Messenger.Default.Send<PortNotification>(new PortNotification { port = srcPort });
                    Messenger.Default.Send<PortNotification>(new PortNotification { port = dstPort });

                    //Because of the redundancy we will need to redraw the paired device as well
                    ExecuteForPairedPort(_source, (DeviceViewModel d) => Messenger.Default.Send<PortNotification>(new PortNotification { port = d.PortIndex }));
                    ExecuteForPairedPort(_destination, (DeviceViewModel d) => Messenger.Default.Send<PortNotification>(new PortNotification { port = d.PortIndex }));
                });

                UndoRedoManager.Instance.StartChainOfActions(persistantAction);
                if (RouteMultipleSockets(Router.Instance.RouterMap, srcPort, srcSocket, dstPort, dstSocket, count, editMode))
                    IsDirty = true;
                UndoRedoManager.Instance.EndChainOfActions(persistantAction);
            }
        }

        /// <summary>
        /// Routes count socket pairs along a diagonal, skipping any pair past either device's
        /// socket count. With count 8 and srcSocket 10 on a 12-socket source, only j 0 and 1 are
        /// routed. It returns true if any single route reported a change. The clip uses the
        /// selected devices' sizes even when routerMap is the preview copy.
        /// </summary>
        private bool RouteMultipleSockets(RouterMap routerMap, uint srcPort, uint srcSocket, uint dstPort, uint dstSocket, uint count, Routing_Edit_Mode editMode)
        {
            bool routingChanged = false;

            for (uint j = 0; j < count; j++)
            {
                if (srcSocket + j < _source.Device.DeviceDefinition.RoutingSourceSockets
                    && dstSocket + j < _destination.Device.DeviceDefinition.RoutingDestinationSockets)
                {
                    if (routerMap.RouteSingleSocket(srcPort, srcSocket + j, dstPort, dstSocket + j, editMode, MasterEditMode))
                    {
                        routingChanged = true;
                    }
                }
            }

            return routingChanged;
        }

        /// <summary>
        /// Gets the Route all button
        /// </summary>
        public ButtonViewModel RouteAllButton { get; private set; }

        /// <summary>
        /// Method called when RouteAll is clicked
        /// </summary>
        /// <param name="sender">Sender button</param>
        public void RouteAllClicked(object sender, EventArgs e)
        {
            // Starts at socket 0 on both sides with the maximum count in Set mode.
            // RouteMultipleSockets clips this to the smaller of the two devices, and the current
            // MasterEditMode is still applied.
            DoRouting(0, 0, Configuration.MaxRoutedSockets, Routing_Edit_Mode.Set);
        }
        #endregion

        #region Route helpers - Clear socket and Highlight for given port
        //Route helpers - Clear socket
        /// <summary>
        /// Gets the Clear all button
        /// </summary>
        public ButtonViewModel ClearAllButton { get; private set; }

        /// <summary>
        /// Method called when Clear all is clicked
        /// </summary>
        /// <param name="sender">Sender button (can't be null)</param>
        /// <param name="e">Event</param>
        public void ClearRoutingForPorts(object sender, EventArgs e)
        {
            // Wrapped in its own undo chain like DoRouting. IsDirty is set only when
            // RouterMap.ClearRoutingForPorts reports a change.
            if (_source != null && _destination != null)
            {
                uint srcPort = _source.PortIndex;
                uint dstPort = _destination.PortIndex;

                Action persistantAction = new Action(() =>
                {
                    RaisePropertyChanged("Connections");
                    RaisePropertyChanged("RoutingSourceSocketNumbers");
                    RaisePropertyChanged("RoutingDestinationSocketNumbers");
                    RaisePropertyChanged("MouseHoveringConnections");

                    UpdateChangePreviewRouterMap();
                    UpdateShownAsSourceAsDestinationFlags(srcPort, dstPort);
                    UpdateRoutingButtons();
                });

                UndoRedoManager.Instance.StartChainOfActions(persistantAction);
                if (Router.Instance.RouterMap.ClearRoutingForPorts(srcPort, dstPort))
                    IsDirty = true;
                UndoRedoManager.Instance.EndChainOfActions(persistantAction);
            }
        }

        /// <summary>
        /// Updates the flags that shows for all ports whether they are routed from (as source) or to (as destination) 
        /// the currently selected or hovered ports.
        /// If no ports are selected all flags are cleared.
        /// This should be called every time the current ports have changed.
        /// </summary>
        public void UpdateAllShownAsSourceAsDestinationFlags()
        {
            foreach (var dev in DevicePorts)
                dev.IsShownAsDestination = dev.IsShownAsSource = false;

            if (_source != null || _destination != null)
            {
                RouterMap RouterMap = Router.Instance.RouterMap;

                for (uint i = 0; i < 12; i++)
                {
                    // IsShownAsSource on port i means i feeds the current destination;
                    // IsShownAsDestination on i means the current source feeds i.
                    if (_destination != null)
                        DevicePorts[(int)i].IsShownAsSource = RouterMap.IsPortRoutedTo(i, _destination.PortIndex);
                    if (_source != null)
                        DevicePorts[(int)i].IsShownAsDestination = RouterMap.IsPortRoutedTo(_source.PortIndex, i);
                }
            }
        }

        /// <summary>
        /// Updates the flags in the ChildViewModels shows whether they are shown as destination for the source port
        /// </summary>
        /// <param name="srcPort">Source port</param>
        /// <param name="dstPort">Destination Port</param>
        public void UpdateShownAsSourceAsDestinationFlags(uint srcPort, uint dstPort)
        {
            // Updates only the two given ports, both from the same check of whether srcPort routes
            // to dstPort.
            RouterMap RouterMap = Router.Instance.RouterMap;
            DevicePorts[(int)srcPort].IsShownAsSource = RouterMap.IsPortRoutedTo(srcPort, dstPort);
            DevicePorts[(int)dstPort].IsShownAsDestination = RouterMap.IsPortRoutedTo(srcPort, dstPort);
        }

        /// <summary>
        /// A viewmodel callback informing child viewmodels of port selection operation.
        /// </summary>
        /// <param name="sender">The sender device viewmodel</param>
        /// <param name="option">The option string; "to" selects the destination, anything else the source</param>
        private void DeviceClickedForRouting(object sender, string option)
        {
            // A click on the standby half of a redundant pair chooses the pair through its base
            // port, as a tile click on the main page does.
            DeviceViewModel sourceVm = GetBaseDeviceViewModel(sender as DeviceViewModel);
            // "to" makes the clicked port the only destination and removes it as a source. Any
            // other option does the same for the source side. The pair partner follows in both
            // cases.
            if (option == "to")
            {
                // Clearing every port first keeps at most one port, plus its redundant partner,
                // flagged for each end.
                DevicePorts.ToList().ForEach(d => d.IsSelectedAsDestination = false);
                sourceVm.IsSelectedAsDestination = true;
                sourceVm.IsSelectedAsSource = false;

                ExecuteForPairedPort(sourceVm, (DeviceViewModel d) =>
                    {
                        d.IsSelectedAsDestination = true;
                        d.IsSelectedAsSource = false;
                    });
            }
            else
            {
                DevicePorts.ToList().ForEach(d => d.IsSelectedAsSource = false);
                sourceVm.IsSelectedAsSource = true;
                sourceVm.IsSelectedAsDestination = false;

                ExecuteForPairedPort(sourceVm, (DeviceViewModel d) =>
                    {
                        d.IsSelectedAsSource = true;
                        d.IsSelectedAsDestination = false;
                    });
            }

            SelectionAsSourceAsDestinationChanged();
        }

        /// <summary>
        /// The button reads "Hide" while the panel is selected and "Show" otherwise.
        /// </summary>
        private void SetShowSocketLabelButtonLabel()
        {
            ShowSocketLabelPanels.Label = ShowSocketLabelPanels.IsSelected ? "Hide" : "Show";
        }

        /// <summary>
        /// Update enabled buttons' labels
        /// </summary>
        private void UpdateRoutingButtons()
        {
            // Labels use 1-based port numbers, so source index 4 and destination index 0 read
            // "Route All from Port 5 to Port 1". Clear All is enabled only when the source already
            // routes to the destination.
            if (_source != null && _destination != null)
            {
                RouteAllButton.Label = string.Format("Route All from Port {0} to Port {1}", _source.PortIndex + 1, _destination.PortIndex + 1);
                RouteAllButton.IsEnabled = true;
                ClearAllButton.Label = string.Format("Clear all from Port {0} to Port {1}", _source.PortIndex + 1, _destination.PortIndex + 1);
                ClearAllButton.IsEnabled = Router.Instance.RouterMap.IsPortRoutedTo(_source.PortIndex, _destination.PortIndex);
            }
            else
            {
                RouteAllButton.Label = "Route All";
                RouteAllButton.IsEnabled = false;
                ClearAllButton.Label = "Clear All";
                ClearAllButton.IsEnabled = false;
            }
        }
        #endregion
    }
}
