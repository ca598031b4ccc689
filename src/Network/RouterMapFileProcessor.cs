/*
 * Reads and writes the router map as XML and exports a per-port connection map. Loading runs on a
 * thread pool worker and parses the document in two passes. The first pass places devices,
 * redundancy flags and socket names on the view model's ports. The second replays MAP route
 * entries into the shared router map and sends port notifications. Saving serializes the same port
 * state back, with GetConnectionList collapsing runs of consecutive socket routes into compact
 * range strings. Both background paths report through an IOCompletedNotification, and loading
 * keeps undo recording off until the worker finishes.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using System.IO;

using CommonServiceLocator;
using GalaSoft.MvvmLight.Messaging;

using MapRouter.Base;
using MapRouter.ViewModel;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using System.Windows;
using MapRouter.ViewModel.ChildViewModels;

namespace MapRouter.Network {

    internal class RouterMapFileProcessor {

        /// <summary>
        /// Reads the leading decimal digits and stops at the first non-digit, so "12,3" gives 12;
        /// an empty string or a leading non-digit gives 0.
        /// </summary>
        static int ParseNumber(string strToParse)
        {
            int num = 0;
            foreach (char ch in strToParse)
            {
                if(ch >= '0' && ch <= '9')
                {
                    // Shifts the value one decimal place before adding the digit, so '1' then '2'
                    // gives 1 and then 12.
                    num *= 10;
                    num += ch-'0';
                    continue;
                }
                break;
            }
            return num;
        }

        /// <summary>
        /// Loads on a worker so the caller returns at once; the outcome arrives as an
        /// IOCompletedNotification that carries afterLoadAction only on success.
        /// </summary>
        public static void LoadRouterMap(string xmlFileName, Action afterLoadAction)
        {
            // The view model is fetched on the calling thread and captured for the worker.
            RouterViewModel  routerVm = ServiceLocator.Current.GetInstance<RouterViewModel>();
            ThreadPool.QueueUserWorkItem(new WaitCallback((o) =>
            {
                try
                {
                    XDocument  mapDoc = XDocument.Load(xmlFileName);
                    // A false result means a FileVersion other than "1.0"; throwing sends it down
                    // the same failure path as a parse error.
                    if (!LoadRouterMap(mapDoc))
                        throw new InvalidDataException("unsupported file version");
                    // Path and name are set only after a successful parse, so a failed load keeps
                    // the previous file identity.
                    routerVm.RouterFilePath = xmlFileName;
                    routerVm.RouterMapName = Path.GetFileNameWithoutExtension(xmlFileName);
                    Messenger.Default.Send(new IOCompletedNotification { success = true, nextAction = afterLoadAction });
                }
                catch (Exception e)
                {
                    Console.WriteLine("Exception thrown while reading router map file: " + e.Message);
                    // Any failure, such as a missing file or bad XML, sends a failure notification
                    // with no follow-up action.
                    Messenger.Default.Send(new IOCompletedNotification { success = false, nextAction = null });
                }
                // Runs after both success and failure, turning back on the undo recording that the
                // synchronous overload switches off.
                UndoRedoManager.Instance.RecordingEnabled = true;
            }));
        }      

        /// <summary>
        /// Applies a parsed map to the view model and router map. It returns false without changes
        /// when FileVersion is present and not "1.0"; a missing FileVersion is accepted. It leaves
        /// undo recording off for its caller to restore.
        /// </summary>
        public static bool LoadRouterMap(XDocument mapDoc)
        {
            RouterViewModel routerVm = ServiceLocator.Current.GetInstance<RouterViewModel>();

            XElement fileVersionElement = mapDoc.Root.Element("FileVersion");
            if (fileVersionElement != null && fileVersionElement.Value != "1.0")
            {
                Console.WriteLine("Unsupported file format {0}", fileVersionElement.Value);
                return false;
            }

            // Turned off so the port and route changes below are not recorded as undoable edits.
            UndoRedoManager.Instance.RecordingEnabled = false;

            // Every device is placed before any route is read, because the second pass checks both
            // route ends for a device and reads the even ports' redundancy flags.
            foreach (XElement portElement in mapDoc.Root.Elements("Port"))
            {
                // Port numbers in the file start at 1 and indexes at 0, so num "3" gives index 2;
                // a missing or non-numeric attribute makes int.Parse throw.
                int portIndex = int.Parse(portElement.Attribute("num")?.Value)-1;
                // Only indexes 0 to 11 are applied.
                if (portIndex < 0 || portIndex >= 12)
                    continue;

                // Either an OPT child or an optical attribute equal to "1" marks the port optical.
                routerVm.DevicePorts[portIndex].IsOpticalConnection = (portElement.Element("OPT")?.Value == "1") ||
                    (portElement.Attribute("optical")?.Value == "1");

                XElement devType = portElement.Element("TYPE");
                if(devType != null)
                {
                    Configuration.DeviceDefinition devDef = Configuration.getDeviceByTypeName(devType.Value);
                    // An unrecognized type name leaves the port without a device.
                    if(devDef != null) // recognized device type
                    {
                        Device device = new Device(Configuration.getDeviceByTypeId(devDef.TypeId));
                        device.AssignedName = portElement.Elements("NAME").FirstOrDefault()?.Value;
                        // Redundancy is stored on both the view model port and the router map, so
                        // later IsPortRedundant checks agree with the ports.
                        routerVm.DevicePorts[portIndex].IsRedundant = portElement.Elements("RED").FirstOrDefault()?.Value == "1";
                        Router.Instance.RouterMap.SetPortRedundancy((uint)portIndex, routerVm.DevicePorts[portIndex].IsRedundant);
                        // NetDevId is read first, and NetworkDeviceId is the fallback name for the
                        // same value.
                        device.AssignedNetworkId = portElement.Elements("NetDevId").FirstOrDefault()?.Value ?? portElement.Elements("NetworkDeviceId").FirstOrDefault()?.Value;
                        // An empty id, as written for a device without a console, reads as none.
                        if (device.AssignedNetworkId == "") device.AssignedNetworkId = null;

                        // Read routing socket name maps
                        foreach (XElement socket in portElement.Elements("RoutingSourceSockets").Elements("Socket"))
                            device.RoutingSourceSocketNames.Add(uint.Parse(socket.Attribute("num").Value)-1, socket.Value);
                        // As with source names, socket numbers starting at 1 are stored from 0,
                        // and a repeated number makes Add throw, failing the whole load.
                        foreach (XElement socket in portElement.Elements("RoutingDestinationSockets").Elements("Socket"))
                            device.RoutingDestinationSocketNames.Add(uint.Parse(socket.Attribute("num").Value)-1, socket.Value);

                        // The odd half of a redundant pair shares its partner's device, as a pair
                        // made in the editor does.
                        if (portIndex % 2 == 1 && routerVm.DevicePorts[portIndex - 1].IsRedundant)
                            device = routerVm.DevicePorts[portIndex - 1].Device;

                        routerVm.DevicePorts[portIndex].Device = device;
                    }
                }
            }

            // Routes are read only now that every port's device and redundancy flag are set.
            foreach(XElement portElement in mapDoc.Root.Elements("Port"))
            {
                int portIndex = int.Parse(portElement.Attribute("num")?.Value) - 1;
                // A port out of range is skipped, as in the first pass.
                if (portIndex < 0 || portIndex >= 12)
                    continue;
                // Entries listed under the odd half of a redundant pair are skipped, since that
                // port holds its even partner's device.
                if (portIndex % 2 == 1 && routerVm.DevicePorts[portIndex-1].IsRedundant)
                    continue; // skip redundant ports

                foreach (XElement mapElement in portElement.Elements("MAP"))
                {
                    // An entry reads like "P1=P3,5,7,4,1": source port, destination port, source
                    // socket, destination socket, range length, master flag.
                    string mapEntry = mapElement.Value;

                    // check format string here
                    if (mapEntry.Length < 5)
                        continue;

                    // Each token is searched for in what remains after the previous one, and the
                    // number right after it fills the matching slot of numbers.
                    string[] tokens = { "P", "=P", ",", ",", ",", "," };
                    // These defaults hold when an entry ends early: "P1=P3,5,7" gives one
                    // non-master route.
                    int[] numbers = { 0, 0, 0, 0, 1, 0 };

                    for(int i = 0; i < tokens.Length; i++)
                    {
                        int pos = mapEntry.IndexOf(tokens[i]);
                        // A missing token stops parsing and leaves this slot and all later slots
                        // at their defaults.
                        if (pos == -1)
                            break;
                        mapEntry = mapEntry.Substring(pos + tokens[i].Length);
                        // For "P1=P3,5,7,4,1" the remainders begin "1=P3", "3,5", "5,7" and so on,
                        // giving {1,3,5,7,4,1}.
                        numbers[i] = ParseNumber(mapEntry);
                    }

                    // Converts to 0-based: the example gives source port 0, destination port 2,
                    // source socket 4 and destination socket 6.
                    int srcPort = (int)(numbers[0]-1);
                    int dstPort = (int)(numbers[1]-1);
                    int srcSocket = (int)(numbers[2]-1);
                    int dstSocket = (int)(numbers[3] - 1);
                    // A number that parsed as 0 becomes -1 here, so that entry is dropped.
                    if (srcPort < 0 || srcPort >= 12 || dstPort < 0 || dstPort >= 12 || srcSocket < 0 || dstSocket < 0)
                        continue;

                    // Routes to or from a port without a device are not set.
                    if (routerVm.DevicePorts[srcPort].Device == null || routerVm.DevicePorts[dstPort].Device == null)
                        continue; // Connections only made with real ports, ignore connection if this criteria is not met

                    // Routes into the odd half of a redundant pair are left out, as its own
                    // entries are above: the router's copy repeats the pair's routes there.
                    if (dstPort % 2 == 1 && routerVm.DevicePorts[dstPort - 1].IsRedundant)
                        continue;

                    int rangeLength = numbers[4];
                    bool isMaster = (numbers[5] == 1);
                    // Both sockets advance each step, so a range of 4 from sockets 4 and 6 sets
                    // 4→6, 5→7, 6→8 and 7→9; a range of 0 sets nothing but still sends the
                    // notifications.
                    for (int i = 0; i < rangeLength; i++)
                    {
                        Router.Instance.RouterMap.SetConnection((uint)srcPort, (uint)srcSocket++, (uint)dstPort, (uint)dstSocket++, isMaster);
                    }
					// Kick ViewModels to update accordingly
                    Messenger.Default.Send(new PortNotification() { port = (uint)srcPort });
                    Messenger.Default.Send(new PortNotification() { port = (uint)dstPort });
                }
            }

            // Also true when the document has no ports or routes.
            return true;
        }

        /// <summary>
        /// Saves on a worker; the dirty flag, file path, name and undo saved position change only
        /// after the write succeeds.
        /// </summary>
        public static void SaveRouterMap(string xmlFileName, Action afterSaveAction)
        {
            RouterViewModel routerVm = ServiceLocator.Current.GetInstance<RouterViewModel>();
            ThreadPool.QueueUserWorkItem(new WaitCallback((o) =>
            {
                try
                {
                    // ForSaving writes socket names and keeps routes as stored, without folding
                    // odd redundant ports onto their partners.
                    XDocument mapDoc = CreateRouterMapFile(Create_Flags.ForSaving);
                    mapDoc.Save(xmlFileName);
                }
                catch (Exception e)
                {
                    Console.WriteLine("Exception thrown while writing router map file: " + e.Message);
                    Messenger.Default.Send(new IOCompletedNotification { success = false, nextAction = null });
                    // Returning here skips the success updates, so the map stays dirty and keeps
                    // its old path.
                    return;
                }
                UndoRedoManager.Instance.SetSavedPostion();
                routerVm.IsDirty = false;
                routerVm.RouterFilePath = xmlFileName;
                routerVm.RouterMapName = Path.GetFileNameWithoutExtension(xmlFileName);
                Messenger.Default.Send(new IOCompletedNotification { success = true, nextAction = afterSaveAction });
            }));

        }

        /// <summary>
        /// ForSaving writes the editable file; ForRouter leaves out socket names and reads routes
        /// of odd redundant ports through their even partners.
        /// </summary>
        public enum Create_Flags { ForSaving, ForRouter };

        /// <summary>
        /// Builds one Port element per view model port. Ports with a device carry routes, name,
        /// type, group flag, redundancy and network id, while empty ports carry only their number
        /// and optical flag. The null children left by the conditional expressions are skipped by
        /// XElement.
        /// </summary>
        public static XDocument CreateRouterMapFile(Create_Flags usage)
        {
            RouterViewModel routerVm = ServiceLocator.Current.GetInstance<RouterViewModel>();
            var devicePorts = routerVm.DevicePorts;

            // "1.0" is the only version LoadRouterMap accepts.
            XDocument mapDoc = new XDocument(new XElement("Router",
                new XElement("FileVersion", "1.0"), // newest file format
                    devicePorts.Select(p => (p.Device != null) ?
                        new XElement("Port",
                            new XAttribute("num", p.PortIndex + 1),
                            p.IsOpticalConnection ? new XElement("OPT", 1) : null,
                            GetConnectionList(p.PortIndex, usage==Create_Flags.ForRouter).Select(c => new XElement("MAP",c)),
                            new XElement("NAME", p.Device.AssignedName),
                            new XElement("TYPE", p.Device.DeviceDefinition.TypeName),
                            new XElement("DEV", (p.Device.DeviceDefinition.Group == Configuration.Device_Group.Console) ? 1 : 0), // compressed legacy ...
                            new XElement("RED", p.IsRedundant ? 1 : 0), // ... compressed legacy
                            new XElement("NetDevId", p.Device.AssignedNetworkId),
                            (usage==Create_Flags.ForSaving) ? new XElement[] { // include the following info only if saving...
                                new XElement("RoutingSourceSockets",
                                    p.Device.RoutingSourceSocketNames.OrderBy(v => v.Key).Select(m => new XElement("Socket", new XAttribute("num", m.Key + 1), new XText(m.Value)))),
                                new XElement("RoutingDestinationSockets",
                                    p.Device.RoutingDestinationSocketNames.OrderBy(v => v.Key).Select(m => new XElement("Socket", new XAttribute("num", m.Key + 1), new XText(m.Value))))
                            } : null)
                        // else...
                        : new XElement("Port", new XAttribute("num", p.PortIndex + 1), p.IsOpticalConnection ? new XElement("OPT", 1) : null))));

            return mapDoc;
        }

        /// <summary>
        /// One run of routes: its first source socket, how many consecutive sockets it spans and
        /// its master flag, keyed by its first destination socket.
        /// </summary>
        class ConnectionEntry
        {
            public uint srcSocket;
            public uint count;
            public bool isMaster;
        } 

        /// <summary>
        /// Collects the routes from srcPort to dstPort keyed by destination socket. It then merges
        /// runs in which destination and source sockets both rise by one with the same master flag.
        /// Routes 0→10, 1→11 and 2→12 become key 10 with srcSocket 0 and count 3.
        /// </summary>
        private static SortedDictionary<uint, ConnectionEntry> GetConnectionList(uint srcPort, uint dstPort, bool includeRedundant)
        {
            SortedDictionary<uint, ConnectionEntry> connectionEntries = new SortedDictionary<uint, ConnectionEntry>();

            if(includeRedundant) // for router, set odd port number to a even port number which is configured as a redundant pair
            {
                // An odd port in a redundant pair is read through its even partner, so its entries
                // repeat the pair's routes, and the loader skips them.
                if (srcPort % 2 == 1 && Router.Instance.RouterMap.IsPortRedundant(srcPort)) srcPort--;
                if (dstPort % 2 == 1 && Router.Instance.RouterMap.IsPortRedundant(dstPort)) dstPort--;
            }

            foreach(ConnectionExt conn in Router.Instance.RouterMap.GetConnections(srcPort,dstPort))
            {
                connectionEntries.Add(conn.dstSocket, new ConnectionEntry() { srcSocket = conn.sourceLink.srcSocket, count = 1, isMaster=conn.sourceLink.isMaster });
            }

            // find and merge adjacent connections
            List<uint> removeKeys = new List<uint>();
            // Sorted order means each run is visited at its lowest destination socket, before the
            // entries it absorbs.
            foreach(var item in connectionEntries)
            {
                // A count of 0 marks an entry already merged into an earlier run.
                if (item.Value.count == 0) // is skipped
                    continue;
                // The run grows while the next destination socket has an entry and stops at the
                // first gap.
                for(uint j=item.Key+1; connectionEntries.ContainsKey(j); j++)
                {
                    // A run with srcSocket 0 and count 2 takes the next entry only if its source
                    // socket is 2.
                    if (connectionEntries[j].srcSocket != item.Value.srcSocket + item.Value.count)
                        break;
                    if (connectionEntries[j].isMaster != item.Value.isMaster)
                        break;
                    item.Value.count++;
                    // Merged keys are only marked and collected here, because removing from the
                    // dictionary while enumerating it would throw.
                    connectionEntries[j].count = 0;
                    removeKeys.Add(j);
                }
            }

            foreach (var key in removeKeys)
                connectionEntries.Remove(key);

            return connectionEntries;
        }

        /// <summary>
        /// Formats each merged run from srcPort to each of the 12 ports as a 1-based MAP string in
        /// the form the loader parses. Key 10, srcSocket 0 and count 3 from port 0 to port 2 as
        /// master give "P1=P3,1,11,3,1".
        /// </summary>
        private static Collection<string> GetConnectionList(uint srcPort, bool includeRedundant)
        {
            Collection<string> connList = new Collection<string>();

            for (uint dstPort = 0; dstPort < 12; dstPort++)
            {
                foreach (var item in GetConnectionList(srcPort, dstPort, includeRedundant))
                    connList.Add(String.Format("P{0}=P{1},{2},{3},{4},{5}", srcPort + 1, dstPort + 1, item.Value.srcSocket + 1, item.Key + 1, item.Value.count, item.Value.isMaster? 1 : 0));
            }

            return connList;
        }

        /// <summary>
        /// All fields stay null until set, and an item left empty writes empty elements.
        /// </summary>
        class SocketInfo
        {
            public string RealName;
            public string CustomName;
            public string Type;
            public SocketInfo()
            {
                RealName = null;
                CustomName = null;
                Type = null;
            }
        }

        /// <summary>
        /// Lists each destination fed from one socket of the port, with a name like "Ext Out 3:7",
        /// the device's custom socket name if it has one, and a type. With no destinations it
        /// returns one empty item, so the export still writes one Output element.
        /// </summary>
        private static Collection<SocketInfo> GetOutputSocketsInfo(uint port, uint socket)
        {
            RouterViewModel routerVm = ServiceLocator.Current.GetInstance<RouterViewModel>();
            RouterMap map = Router.Instance.RouterMap;
            Collection<SocketInfo> names = new Collection<SocketInfo>();
            foreach (var destination in map.GetDestinations(port, socket))
            {
                SocketInfo item = new SocketInfo();
                var device = routerVm.DevicePorts[(int)destination.dstPort].Device;
                item.RealName = "Ext Out " + (destination.dstPort + 1) + ":" + (destination.dstSocket + 1);
                if (!device.RoutingDestinationSocketNames.TryGetValue(destination.dstSocket, out item.CustomName))
                    item.CustomName = item.RealName;
                // Every device group, console or not, gives "Line".
                switch (device.DeviceDefinition.Group)
                {
                    case Configuration.Device_Group.Console:
                        default:
                        item.Type = "Line";
                        break;
                }

                names.Add(item);
            }

            if (names.Count == 0)
            {
                SocketInfo item = new SocketInfo(); // add empty entry
                names.Add(item);
            }

            return names;
        }

        /// <summary>
        /// Describes the source feeding one socket of the port; without a source link all fields
        /// stay null.
        /// </summary>
        private static SocketInfo GetInputSocketInfo(uint port, uint socket)
        {
            RouterViewModel routerVm = ServiceLocator.Current.GetInstance<RouterViewModel>();
            RouterMap map = Router.Instance.RouterMap;
            SocketInfo info = new SocketInfo();
            var srcLink = map.GetSourceLink(port, socket);
            if (srcLink != null)
            {
                var device = routerVm.DevicePorts[(int)srcLink.srcPort].Device;
                info.RealName = "Ext In " + (srcLink.srcPort + 1) + ":" + (srcLink.srcSocket + 1);
                if (!device.RoutingSourceSocketNames.TryGetValue(srcLink.srcSocket, out info.CustomName))
                    info.CustomName = info.RealName;
                switch (device.DeviceDefinition.Group)
                {
                    case Configuration.Device_Group.Console:
                        info.Type = "LINE";
                        break;
                    case Configuration.Device_Group.Stagebox:
                        // Stagebox sources are told apart by the route's master flag.
                        info.Type = srcLink.isMaster ? "Mic" : "Mic Slave";
                        break;
                    case Configuration.Device_Group.AES:
                        info.Type = "AES";
                        break;
                    case Configuration.Device_Group.DANTE:
                        info.Type = "DANTE";
                        break;
                    case Configuration.Device_Group.MADI:
                        info.Type = "MADI";
                        break;
                    default:
                        info.Type = device.DeviceDefinition.TypeName;
                        break;
                }
            }
            return info;
        }

        /// <summary>
        /// Runs synchronously, and failures are only logged, with no notification sent.
        /// </summary>
        public static void SaveConnectionMap(uint port, string xmlFileName)
        {
            try
            {
                XDocument mapDoc = CreateConnectionMap(port);
                mapDoc.Save(xmlFileName);
            }
            catch (Exception e)
            {
                Console.WriteLine("Exception thrown while saving connection map file: " + e.Message);
            }
        }

        /// <summary>
        /// Exports two racks of 64 sockets: rack r covers sockets (r-1)*64 to r*64-1, so Input_1 of
        /// Rack_2 is socket 64. Each output socket gives one element per destination, so Output_
        /// names can repeat.
        /// </summary>
        public static XDocument CreateConnectionMap(uint port)
        {
            RouterMap map = Router.Instance.RouterMap;

            XDocument mapDoc = new XDocument(
                new XElement("IO_Racks",
                from r in Enumerable.Range(1, 2)
                select new XElement("Rack_"+r,
                    new XElement("Inputs",
                        from i in Enumerable.Range(1, 64)
                        let info = GetInputSocketInfo(port, (uint)(i - 1 + (r - 1) * 64))
                        select new XElement("Input_"+i,
                            new XElement("RealName",info.RealName),
                            new XElement("CustomName",info.CustomName),
                            new XElement("SocketType",info.Type))),
                    new XElement("Outputs",
                        from i in Enumerable.Range(1, 64)
                        from s in GetOutputSocketsInfo(port, (uint)(i - 1 + (r - 1) * 64))
                        select new XElement("Output_" + i,
                            new XElement("RealName", s.RealName),
                            new XElement("CustomName", s.CustomName),
                            new XElement("SocketType", s.Type))))));

            return mapDoc;
        }

    }
}
