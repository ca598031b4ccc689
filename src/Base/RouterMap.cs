using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using GalaSoft.MvvmLight.Messaging;

namespace MapRouter.Base
{
    /// <summary>
    /// Holds the routing for 12 ports, numbered 0 to 11. Each destination port has a dictionary
    /// keyed by destination socket, and each entry names the source port and socket that feed it.
    /// An even port and the odd port after it can be joined as a redundant pair.
    /// </summary>
    public class RouterMap
    {
        // map dimensions are port over socket
        Dictionary<uint, Connection>[] _map = new Dictionary<uint, Connection>[12];
        /// <summary>
        /// Holds per-port settings, indexed the same way as _map.
        /// </summary>
        PortParameters[] _ports = new PortParameters[12];

        public String Name { get; set; }

        public RouterMap()
        {
            for (uint i = 0; i < 12; i++)
            {
                _map[i] = new Dictionary<uint, Connection>();
                _ports[i] = new PortParameters();
            }
        }

        /// <summary>
        /// Creates a copy of the map.
        /// </summary>
        internal RouterMap CreateCopy()
        {
            // The copy gets new Connection objects, so later edits to either map's links stay
            // separate. Only IsPortRedundant is copied from the port settings.
            var copy = new RouterMap();

            for (uint i = 0; i < 12; i++)
            {
                foreach (var entry in _map[i])
                    copy._map[i].Add(entry.Key, new Connection(entry.Value.srcPort, entry.Value.srcSocket) { isMaster = entry.Value.isMaster });

                copy._ports[i].IsPortRedundant = _ports[i].IsPortRedundant;
            }

            return copy;
        }

        /// <summary>
        /// Sets the redundancy value for two consecutive ports.
        /// </summary>
        internal void SetPortRedundancy(uint portIndex, bool isRedundant)
        {
            // Ensure we have the even port number.
            portIndex -= portIndex % 2;

            // Save to memento.
            var saved = new { redundantEven = _ports[portIndex].IsPortRedundant, redundantOdd = _ports[portIndex + 1].IsPortRedundant };

            // The old values of both ports are kept separately, so undo puts back a pair that was
            // not set the same way. Do and undo each notify both ports.
            UndoRedoManager.Instance.ExecuteAndRecordNewAction(
                () => { _ports[portIndex].IsPortRedundant = isRedundant;
                        _ports[portIndex + 1].IsPortRedundant = isRedundant;
                        Messenger.Default.Send(new PortNotification() { port = portIndex });
                        Messenger.Default.Send(new PortNotification() { port = portIndex + 1 }); },
                () => { _ports[portIndex].IsPortRedundant = saved.redundantEven;
                        _ports[portIndex + 1].IsPortRedundant = saved.redundantOdd;
                        Messenger.Default.Send(new PortNotification() { port = portIndex });
                        Messenger.Default.Send(new PortNotification() { port = portIndex + 1 });
                });
        }

        /// <summary>
        /// Figure out if the port is redundant.
        /// </summary>
        internal bool IsPortRedundant(uint portIndex)
        {
            return _ports[portIndex].IsPortRedundant;
        }

        /// <summary>
        /// dstPort defaults to 0, so callers that check only a source port always pass that part of
        /// the test. A value of 12 or more throws.
        /// </summary>
        void CheckPortValues(uint srcPort, uint dstPort = 0)
        {
            if (srcPort >= 12 || dstPort >= 12)
                throw new ArgumentOutOfRangeException("Specified port number is out of range");
        }

        /// <summary>
        /// Set a new connection in straight forward manner. Also clears any existing connection.
        /// </summary>
        public void SetConnection(uint srcPort, uint srcSocket, uint dstPort, uint dstSocket, bool isMaster)
        {
            // The indexer overwrites any existing entry for this destination socket. The old
            // Connection is dropped, and this is not recorded for undo.
            this._map[dstPort][dstSocket] = new Connection(srcPort, srcSocket) { isMaster = isMaster };
        }

        /// <summary>
        /// Route or unroute a socket.
        /// Coded here as opposed to external logic to take advantage of internal map.
        /// Returns true if conenection changed.
        /// </summary>
        public bool RouteSingleSocket(uint srcPort, uint srcSocket, uint dstPort, uint dstSocket, Routing_Edit_Mode editMode, Routing_Master_Edit_Mode masterMode)
        {
            // Returns true when the map changed.
            bool connectionChanged = false;

            // If the connection requires master / slave logic.
            bool isMasterSlaveHandlingRequired =
               Router.Instance.GetDeviceAtPort(srcPort).DeviceDefinition.Group == Configuration.Device_Group.Stagebox &&
               Router.Instance.GetDeviceAtPort(dstPort).DeviceDefinition.Group == Configuration.Device_Group.Console;

            // Checking redundancies
            if (((srcPort % 2 == 1) && _ports[srcPort].IsPortRedundant) || ((dstPort % 2 == 1) && _ports[dstPort].IsPortRedundant))
                return false; // can't use special *_b ports

            // Check if there any old routings that are limited to only 1 connection and remove them.
            List<KeyValuePair<uint, Connection>> routerLimitationEntries =
                    _map[dstPort].Where(c => c.Value.srcPort == srcPort && c.Value.srcSocket == srcSocket && c.Key != dstSocket).ToList();

            // A source socket may feed only one socket on a given destination port. Links from the
            // same source socket to other sockets on dstPort are gathered before any edit, then
            // removed when the new link is made. Each removal passes on the master role first and
            // is recorded for undo.
            Action removeOldRoutings = () =>
            {
                foreach (var entry in routerLimitationEntries)
                {
                    Connection savedExistingSrcLink = entry.Value;
                    ReassignMasterOnRemoveConnection(isMasterSlaveHandlingRequired, savedExistingSrcLink);

                    UndoRedoManager.Instance.ExecuteAndRecordNewAction(
                        () => { _map[dstPort].Remove(entry.Key); },
                        () => { _map[dstPort].Add(entry.Key, savedExistingSrcLink); });
                    connectionChanged = true;
                }
            };

           // CONNECTION GETS EDITED HERE
            Connection existingSrcLink = null;
            // A destination socket already fed from a different source port is left alone, and the
            // call returns false.
            if (this._map[dstPort].TryGetValue(dstSocket, out existingSrcLink))
            {
                if (existingSrcLink.srcPort == srcPort)
                {
                    if (existingSrcLink.srcSocket == srcSocket)
                    {
                        // unroute given socket if instructed to on an existing socket
                        if (editMode == Routing_Edit_Mode.Invert || editMode == Routing_Edit_Mode.Clear)
                        {
                            // The master role is handed to another console destination before
                            // removal, so the source keeps a master while the link being removed
                            // still counts as master.
                            ReassignMasterOnRemoveConnection(isMasterSlaveHandlingRequired, existingSrcLink);

                            UndoRedoManager.Instance.ExecuteAndRecordNewAction(
                                () => { this._map[dstPort].Remove(dstSocket); },
                                () => { this._map[dstPort].Add(dstSocket, existingSrcLink); });
                            connectionChanged = true;
                        }
                        else
                        {
                            removeOldRoutings();
                            // Routing the same link again changes no mapping. It only applies
                            // old-link cleanup and the requested master mode.
                            return AssignMasterOnSetConnection(isMasterSlaveHandlingRequired, existingSrcLink, masterMode) || connectionChanged;
                        }
                    }
                    else
                    {
                        //update existing if its another source socket and if its allowed
                        if (editMode == Routing_Edit_Mode.Invert || editMode == Routing_Edit_Mode.Set)
                        {
                            removeOldRoutings();
                            // The existing Connection is changed in place rather than replaced.
                            // Its master role is passed on first, because the link now reads from
                            // a different source socket.
                            ReassignMasterOnRemoveConnection(isMasterSlaveHandlingRequired, existingSrcLink);

                            var save = new { srcSocket = existingSrcLink.srcSocket, master = existingSrcLink.isMaster };

                            UndoRedoManager.Instance.ExecuteAndRecordNewAction(
                                () => { existingSrcLink.srcSocket = srcSocket;
                                    existingSrcLink.isMaster = true; },
                                () => { existingSrcLink.srcSocket = save.srcSocket;
                                    existingSrcLink.isMaster = save.master; });
                            
                            // The link has just been made master. In Auto mode this hands the
                            // master role to another console destination of the new source socket,
                            // if one exists.
                            AssignMasterOnSetConnection(isMasterSlaveHandlingRequired, existingSrcLink, masterMode);
                            connectionChanged = true;
                        }

                        return connectionChanged;
                    }
                }
                else
                {
                    //console wants to remove source port mapping
                    return false;
                }
            }
            else
            {
                if (editMode == Routing_Edit_Mode.Invert || editMode == Routing_Edit_Mode.Set)
                {
                    removeOldRoutings();
                    var newSrcLink = new Connection(srcPort, srcSocket);
                    // Master state is settled before the link goes into the map, so
                    // GetDestinations does not yet see the new link.
                    AssignMasterOnSetConnection(isMasterSlaveHandlingRequired, newSrcLink, masterMode);

                    UndoRedoManager.Instance.ExecuteAndRecordNewAction(
                        () => { this._map[dstPort][dstSocket] = newSrcLink; },
                        () => { this._map[dstPort].Remove(dstSocket); });

                    return true;
                }
            }

            return connectionChanged;
        }

        /// <summary>
        /// Promotes the first non-master console destination of the same source socket. Returns
        /// false when no handling is needed, the link was not master, or no candidate exists.
        /// </summary>
        bool ReassignMasterOnRemoveConnection(bool isMasterSlaveHandlingRequired, Connection existingSrcLink)
        {
            if (isMasterSlaveHandlingRequired && existingSrcLink.isMaster)
                foreach (var otherCon in GetDestinations(existingSrcLink.srcPort, existingSrcLink.srcSocket))
                    if (!otherCon.sourceLink.isMaster && Router.Instance.GetDeviceAtPort(otherCon.dstPort).DeviceDefinition.Group == Configuration.Device_Group.Console)
                    {
                        UndoRedoManager.Instance.ExecuteAndRecordNewAction(
                            () => { otherCon.sourceLink.isMaster = true; },
                            () => { otherCon.sourceLink.isMaster = false; });
   
                        return true;
                    }

            return false;
        }

        /// <summary>
        /// Keeps one master per source socket among console destinations. Returns true only when
        /// another destination's master flag was changed.
        /// </summary>
        bool AssignMasterOnSetConnection(bool isMasterSlaveHandlingRequired, Connection newSrcLink, Routing_Master_Edit_Mode masterMode)
        {
            if (!isMasterSlaveHandlingRequired)
                return false;

            // Read only walkthrough.
            if (!newSrcLink.isMaster && (masterMode == Routing_Master_Edit_Mode.Slave || masterMode == Routing_Master_Edit_Mode.Auto))
                return false;

            bool hasMasterDestinationBeenEncountered = false;
            foreach (var otherCon in GetDestinations(newSrcLink.srcPort, newSrcLink.srcSocket))
            {
                // Must not be our connection to fit inside this If. This prevents against a console destination encountered first.
                if (otherCon.sourceLink != newSrcLink && Router.Instance.GetDeviceAtPort(otherCon.dstPort).DeviceDefinition.Group == Configuration.Device_Group.Console)
                {
                    hasMasterDestinationBeenEncountered = true;


                    if (masterMode == Routing_Master_Edit_Mode.Auto)
                    {
                        // In auto mode, we can set the second destination to be master iff we are set master.
                        if (otherCon.sourceLink.isMaster && !newSrcLink.isMaster)
                            return false;

                        var save = new { newIsMaster = newSrcLink.isMaster, otherIsMaster = otherCon.sourceLink.isMaster };

                        UndoRedoManager.Instance.ExecuteAndRecordNewAction(
                            () => { otherCon.sourceLink.isMaster = true;
                                newSrcLink.isMaster = false; },
                            () => { otherCon.sourceLink.isMaster = save.otherIsMaster;
                                newSrcLink.isMaster = save.newIsMaster; });
                            
                        return true;
                    }
                    // Forced master or forced slave.
                    else
                    {
                        if (masterMode == Routing_Master_Edit_Mode.Master)
                        {
                            // Forced master takes the role only from a destination that currently
                            // holds it. Non-master destinations are skipped, and the loop goes on.
                            if (otherCon.sourceLink.isMaster)
                            {
                                var save = new { newIsMaster = newSrcLink.isMaster, otherIsMaster = otherCon.sourceLink.isMaster };

                                UndoRedoManager.Instance.ExecuteAndRecordNewAction(
                                    () => { otherCon.sourceLink.isMaster = false;
                                        newSrcLink.isMaster = true; },
                                    () => { otherCon.sourceLink.isMaster = save.otherIsMaster;
                                        newSrcLink.isMaster = save.newIsMaster; });
                                
                                return true;
                            }
                        }
                        // Second destination is set to be the master.
                        else
                        {
                            // Forced slave hands the role to the first other console destination
                            // found.
                            var save = new { newIsMaster = newSrcLink.isMaster, otherIsMaster = otherCon.sourceLink.isMaster };

                            UndoRedoManager.Instance.ExecuteAndRecordNewAction(
                                () => { otherCon.sourceLink.isMaster = true;
                                    newSrcLink.isMaster = false; },
                                () => { otherCon.sourceLink.isMaster = save.otherIsMaster;
                                    newSrcLink.isMaster = save.newIsMaster; });

                            return true;
                        }
                    }
                }
            }

            // Default for Master slave logic. Forced master also takes the role here when no
            // other console destination held it. Only a link already in the map comes here
            // unset, so the change is recorded for undo.
            if ((!hasMasterDestinationBeenEncountered || masterMode == Routing_Master_Edit_Mode.Master) && !newSrcLink.isMaster)
            {
                UndoRedoManager.Instance.ExecuteAndRecordNewAction(
                    () => { newSrcLink.isMaster = true; },
                    () => { newSrcLink.isMaster = false; });
            }

            return false;
        }

        #region Clear

        public delegate bool RemovePortCondition(KeyValuePair<uint, Connection> con);

        /// <summary>
        /// Clears every link and every redundancy flag, then refreshes all 12 ports. Nothing here
        /// is recorded for undo.
        /// </summary>
        public void ClearMap()
        {
            // Clear the map and the ability to have redundant ports.
            foreach (var port in _map) port.Clear();
            foreach (var port in _ports) port.IsPortRedundant = false;

            for (uint i = 0; i < 12; i++)
                Messenger.Default.Send(new PortNotification() { port = i });
        }

        /// <summary>
        /// Removes the entries of dstPort that match the condition and marks the ports the view
        /// must refresh. Returns true if anything was removed.
        /// </summary>
        bool ClearPortMap(uint dstPort, bool[] portsToNotify, RemovePortCondition condition)
        {
            // Keys are collected first and removed afterwards. Removing from a Dictionary while
            // enumerating it throws InvalidOperationException.
            Collection<uint> removedEntries = new Collection<uint>();

            // Removing all entries for a destination.
            foreach (var con in _map[dstPort])
            {
                if (condition(con))
                {
                    removedEntries.Add(con.Key);

                    // Notify.
                    portsToNotify[dstPort] = true;
                    portsToNotify[con.Value.srcPort] = true;
                    // For a redundant port, the other port of the pair is refreshed too. For
                    // example, a change on port 4 also marks port 5, and one on port 5 marks 4.
                    if (_ports[dstPort].IsPortRedundant) portsToNotify[dstPort ^ 1] = true;
                    if (_ports[con.Value.srcPort].IsPortRedundant) portsToNotify[con.Value.srcPort ^ 1] = true;
                }
            }

            // Now, remove and tell the map to refresh them
            foreach (var socket in removedEntries)
            {
                bool isMasterSlaveHandlingRequired =
                   Router.Instance.GetDeviceAtPort(_map[dstPort][socket].srcPort).DeviceDefinition.Group == Configuration.Device_Group.Stagebox &&
                   Router.Instance.GetDeviceAtPort(dstPort).DeviceDefinition.Group == Configuration.Device_Group.Console;
                // The master role is passed on while the link is still in the map. The link being
                // removed is master, so it cannot be chosen as the new master.
                ReassignMasterOnRemoveConnection(isMasterSlaveHandlingRequired, _map[dstPort][socket]);

                Connection connectionSaved = _map[dstPort][socket];
                UndoRedoManager.Instance.ExecuteAndRecordNewAction(
                    () => { _map[dstPort].Remove(socket); },
                    () => { _map[dstPort].Add(socket, connectionSaved); });
            }

            return removedEntries.Count > 0;
        }

        public bool ClearRoutingForPorts(uint srcPort, uint dstPort)
        {
            // Clean up the map for this request
            bool[] portsToNotify = new bool[12];
            // Removes only the links on dstPort fed from srcPort. The return value tells the
            // caller whether a re-route is needed.
            bool cleanupDone = ClearPortMap(dstPort, portsToNotify, con => con.Value.srcPort == srcPort);

            // Inform the view to update
            for (uint i = 0; i < 12; i++)
                if (portsToNotify[i]) Messenger.Default.Send(new PortNotification() { port = i });

            // .. and let whoever is listening know that we need a re-routing of the configuration
            return cleanupDone;
        }

        public void ClearDestinationPortMap(uint dstPort)
        {
            // Only dstPort is checked here. The 0 stands for a source that always passes.
            CheckPortValues(0, dstPort);

            // Clean up the map for this destination
            bool[] portsToNotify = new bool[12];
            // Removes every link into dstPort, whatever its source.
            ClearPortMap(dstPort, portsToNotify, con => true);

            // Inform the view to update
            for (uint i = 0; i < 12; i++)
            {
                if (portsToNotify[i]) Messenger.Default.Send(new PortNotification() { port = i });
            }
        }

        public void ClearSourcePortMap(uint srcPort)
        {
            CheckPortValues(srcPort, 0);

            bool[] portsToNotify = new bool[12];

            // Remove routing for all patches connected to this
            for (uint i = 0; i < 12; i++)
                ClearPortMap(i, portsToNotify, con => con.Value.srcPort == srcPort);

            // Inform the view to update
            for (uint i = 0; i < 12; i++)
                if (portsToNotify[i]) Messenger.Default.Send(new PortNotification() { port = i });
        }

        public void ClearRoutingForPort(uint port)
        {
            // Passing the same port for both arguments checks it once as source and once as
            // destination.
            CheckPortValues(port, port);

            bool[] portsToNotify = new bool[12];

            // Inform the view to update, implied for undo and do-again.
            Action informView = () =>
            {
                for (uint i = 0; i < 12; i++)
                    if (portsToNotify[i])
                        Messenger.Default.Send(new PortNotification() { port = i });
            };

            // This no-op step comes before the clear steps and its undo refreshes the view.
            // Together with the final step, the view is refreshed both when the clear is redone
            // and after it is undone. This holds if undo replays recorded steps in reverse order.
            UndoRedoManager.Instance.ExecuteAndRecordNewAction(
                () => { /*nothing, we are going back to doing*/ },
                informView);

            // First remove the specific port's routing
            ClearPortMap(port, portsToNotify, con => true);

            // Remove routing for all patches connected to this
            for (uint i = 0; i < 12; i++)
                ClearPortMap(i, portsToNotify, con => con.Value.srcPort == port);


            // This step comes after the clear steps. On redo, it refreshes the view once all
            // entries are removed again.
            UndoRedoManager.Instance.ExecuteAndRecordNewAction(
                informView,
                () => { /*nothing, we are going back to doing*/ });
        }

        #endregion

        public bool IsSourceSocketRouted(uint sourcePort, uint sourceSocket)
        {
            foreach (Dictionary<uint, Connection> port in _map)
                foreach (KeyValuePair<uint, Connection> con in port)
                    if (con.Value.srcPort == sourcePort && con.Value.srcSocket == sourceSocket)
                        return true;

            return false;
        }

        public Collection<ConnectionExt> GetConnections(uint srcPort, uint dstPort)
        {
            Collection<ConnectionExt> cons = new Collection<ConnectionExt>();

            // Search the destination for all connections from a specific port
            foreach (KeyValuePair<uint, Connection> con in _map[dstPort])
                if (con.Value.srcPort == srcPort)
                    cons.Add(new ConnectionExt(dstPort, con.Key, con.Value));

            return cons;
        }

        // find all destinations for a given source port / socket
        public Collection<ConnectionExt> GetDestinations(uint sourcePort, uint sourceSocket)
        {
            Collection<ConnectionExt> destinations = new Collection<ConnectionExt>();

            for (uint dstPort = 0; dstPort < _map.Length; dstPort++)
                foreach (var con in _map[dstPort])
                    if (con.Value.srcPort == sourcePort && con.Value.srcSocket == sourceSocket)
                        destinations.Add(new ConnectionExt(dstPort, con.Key, con.Value));

            return destinations;
        }

        /// <summary>
        /// True if anything feeds this destination socket.
        /// </summary>
        public bool IsDestinationSocketRouted(uint dstPort, uint dstSocket)
        {
            return _map[dstPort].ContainsKey(dstSocket);
        }

        public Connection GetSourceLink(uint dstPort, uint dstSocket)
        {
            Connection link = null;
            // Returns null when the destination socket is not routed.
            return _map[dstPort].TryGetValue(dstSocket, out link) ? link : null;
        }

        /// <summary>
        /// For a redundant port the even port of the pair is checked. For example, port 7 of the
        /// pair 6/7 is looked up as 6. The port counts as routed if it is either a destination or a
        /// source of any link.
        /// </summary>
        public bool IsPortRouted(uint port)
        {
            CheckPortValues(port);

            // Move from standby to the front line if in use
            if (_ports[port].IsPortRedundant)
                port -= port % 2;

            // Done?
            if (_map[port].Count > 0)
                return true;
            else
            {
                // Still not? Try the other destinations for this port.
                foreach (Dictionary<uint, Connection> destPort in _map)
                    foreach (KeyValuePair<uint, Connection> con in destPort)
                        if (con.Value.srcPort == port)
                            return true;

                return false;
            }
        }

        public bool IsPortRoutedTo(uint srcPort, uint dstPort)
        {
            return _map[dstPort].Values.Any(con => con.srcPort == srcPort);
        }

        /// <summary>
        /// The swap is its own inverse, so the same action serves for do and undo. Destination maps
        /// are swapped, and links reading from fromPort are then moved to toPort. Links reading
        /// from toPort keep their source.
        /// </summary>
        public void MoveRouting(uint fromPort, uint toPort)
        {
            // swap routing for source and destination for fromPort and toPort
            Action action = () =>
            {
                Dictionary<uint, Connection> tempPort = _map[toPort];
                _map[toPort] = _map[fromPort];
                _map[fromPort] = tempPort;
            };

            UndoRedoManager.Instance.ExecuteAndRecordNewAction(action, action);

            // This runs after the swap, so the moved dictionaries are scanned at their new
            // indices. Links are changed in place, which leaves the dictionary structure alone
            // during enumeration.
            foreach (Dictionary<uint, Connection> destinationPort in _map)
            {
                foreach (var con in destinationPort)
                {
                    if (con.Value.srcPort != fromPort)
                        continue;

                    // port to port routing found -> move
                    uint savedPort = con.Value.srcPort;

                    UndoRedoManager.Instance.ExecuteAndRecordNewAction(
                        () => { con.Value.srcPort = toPort; },
                        () => { con.Value.srcPort = savedPort; });
                }
            }
        }

        /// <summary>
        /// Destination maps of both ports are swapped, and every source reference to one port is
        /// changed to the other.
        /// </summary>
        public void SwapRouting(uint port1, uint port2)
        {
            // swap routing for source and destination for fromPort and toPort
            Action action = () =>
            {
                Dictionary<uint, Connection> tempPort = _map[port2];
                _map[port2] = _map[port1];
                _map[port1] = tempPort;
            };

            UndoRedoManager.Instance.ExecuteAndRecordNewAction(action, action);

            foreach (Dictionary<uint, Connection> destinationPort in _map)
            {
                foreach (var con in destinationPort)
                {
                    // savedPort is read before any change, so undo restores the original source.
                    // The else-if ensures each link is rewritten only once per call.
                    uint savedPort = con.Value.srcPort;

                    if (con.Value.srcPort == port1)
                        UndoRedoManager.Instance.ExecuteAndRecordNewAction(
                            () => { con.Value.srcPort = port2; },
                            () => { con.Value.srcPort = savedPort; });
                    else if (con.Value.srcPort == port2)
                        UndoRedoManager.Instance.ExecuteAndRecordNewAction(
                            () => { con.Value.srcPort = port1; },
                            () => { con.Value.srcPort = savedPort; });
                }
            }
        }
    }
}
