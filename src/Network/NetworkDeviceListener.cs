/*
 * Finds mixer consoles on the local network on each poll and keeps a cache of them keyed by host
 * name. It fetches each new console's config info through ConsoleTftpClient.DownloadConfigInfo and
 * posts the device set to the UI through the messenger. Each scan lists hosts via NetworkBrowser
 * and keeps names starting with "ecomixer". It then reconciles them with the cache: vanished hosts
 * are dropped, new ones enter with a null value until they answer, and only hosts without cached
 * info are queried, in parallel. A report goes out when a console answered or the cache changed,
 * and the watchdog sends an empty device set if scans stop succeeding.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using MapRouter.Base;
using MapRouter.ViewModel;
using GalaSoft.MvvmLight.Messaging;
using GalaSoft.MvvmLight.Threading;

namespace MapRouter.Network
{
    internal class NetworkDeviceListener : Listener
    {
        private static readonly int ConsoleBrowseIntervalMs = 5000;
        private static readonly int ConsoleInfoReceiveTimeoutMs = 2000;
        /// <summary>
        /// 5000 * 5 / 2 = 12500 ms, so the watchdog fires after about two and a half poll intervals
        /// without a successful ReceiveData.
        /// </summary>
        private static readonly int FailureDetectionIntevalMs = ConsoleBrowseIntervalMs * 5 / 2;
        /// <summary>
        /// A null value marks a host that was seen on the network but has not yet returned usable
        /// config info, so it is queried again on the next scan.
        /// </summary>
        private static Dictionary<string, NetworkDevice> cachedNetworkDevices = new Dictionary<string, NetworkDevice>();
        /// <summary>
        /// Starts true so that the first scan finding a console reports, even if no console
        /// answers.
        /// </summary>
        private static bool isUpdateRequired = true;

        public static String STR_EcoMixerHostName = "ecomixer";

        /// <summary>
        /// Built during static initialisation; the base constructor starts the listener thread
        /// then, though the thread waits for Enable.
        /// </summary>
        private static readonly NetworkDeviceListener instance = new NetworkDeviceListener();

        public static NetworkDeviceListener Instance
        {
            get { return instance; }
        }

        protected override void TimerCallback(Object state)
        {
            if (IsEnabled)
                Console.WriteLine("No status data from consoles in due time");
            else
                Console.WriteLine("Listener is disabled, sending empty notification");

            // The timer callback runs on a thread-pool thread, so the send is marshalled to the UI
            // dispatcher; the empty dictionary tells subscribers that no console is known.
            DispatcherHelper.CheckBeginInvokeOnUI(
                () => Messenger.Default.Send<NetworkDevicesChangedNotification>(new NetworkDevicesChangedNotification
                {
                    networkDevices = new Dictionary<String, NetworkDevice>()
                }));

            // force update on next data reception
            isUpdateRequired = true;
        }

        private NetworkDeviceListener()
            : base(ConsoleBrowseIntervalMs, FailureDetectionIntevalMs)
        {
        }

        protected override void PrepareReceiveData()
        {
            Console.WriteLine("Started listening local network for connected devices");
        }

        /// <summary>
        /// Returns true whenever the scan completes, including when it finds no console, so the
        /// watchdog is reset then too; only an exception caught here gives false.
        /// </summary>
        protected override bool ReceiveData()
        {
            try
            {
                ConcurrentBag<NetworkDevice> devicesResponedWithConfigInfo = new ConcurrentBag<NetworkDevice>();
                List<string> networkDeviceNamesFoundOnScan = new List<string>();


                ScanforNetworkDevices(ref networkDeviceNamesFoundOnScan);

                Console.WriteLine("ScanforNetworkDevices Found {0}",networkDeviceNamesFoundOnScan.Count);

                // An empty scan leaves the cache unchanged; ScanforNetworkDevices also returns an
                // empty list after a network error, so a failed browse does not wipe the cache.
                if (networkDeviceNamesFoundOnScan.Count != 0)
                {
                    // remove clients not visible on IP network
                    foreach (var kvp in cachedNetworkDevices.ToList())
                    {
                        bool found = false;
                        foreach (var nd in networkDeviceNamesFoundOnScan)
                            if (nd == kvp.Key)
                                found = true;

                        // Example: with cache {A: info, B: null} and scan [A, B, C], A leaves the
                        // list because it is known, B stays to be asked again, and C is added
                        // below, so B and C are queried.
                        if (!found)
                        {
                            isUpdateRequired = true;
                            // remove cached device as it is not anymore on the network
                            cachedNetworkDevices.Remove(kvp.Key);
                            Console.WriteLine("Removing from cache '{0}' console that is not visible on the local network", kvp.Key);
                        }
                        else if (kvp.Value != null)
                        {
                            // already know about this host, do not need to refresh config info
                            networkDeviceNamesFoundOnScan.Remove(kvp.Value.HostName);
                        }
                    }

                    // add new clients found on IP network
                    foreach (var hostName in networkDeviceNamesFoundOnScan)
                    {
                        // Hosts already cached with a null value are skipped here, since
                        // Dictionary.Add throws on a duplicate key.
                        if (!cachedNetworkDevices.ContainsKey(hostName))
                        {
                            cachedNetworkDevices.Add(hostName, null /* to denote that we do not know its status yet */);
                            isUpdateRequired = true;
                        }
                    }

                    // Task.Run plus Wait makes this thread block until every query has finished or
                    // timed out after ConsoleInfoReceiveTimeoutMs. Results go into a ConcurrentBag
                    // because the lambdas add to it from several threads at once.
                    Task.Run(() => Parallel.ForEach(networkDeviceNamesFoundOnScan, (devName) =>
                    {
                    Console.WriteLine("Requesting ConsoleInfo from {0}...", devName);
                    try
                    {
                        XDocument responseDoc;
                        // A failed download or an unrecognised console type adds nothing to the
                        // bag, so that host keeps its null entry and is queried again next scan.
                        if (ConsoleTftpClient.DownloadConfigInfo(devName, out responseDoc, ConsoleInfoReceiveTimeoutMs))
                        {
                            Console.WriteLine("+++ Received ConsoleInfo from {0}", devName);
                            NetworkDevice networkDevice = ParseXmlDoc(responseDoc);
                            if (networkDevice != null)
                            {
                                networkDevice.HostName = devName;
                                devicesResponedWithConfigInfo.Add(networkDevice);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Exception parsing ConsoleInfo received from {0}: {1}", devName, ex);
                    }
                    })).Wait();

                    // update device info in cache
                    foreach (var nd in devicesResponedWithConfigInfo)
                        cachedNetworkDevices[nd.HostName] = nd;
                    
                    // Replies overwrite their null placeholders just above. While the listener is
                    // disabled nothing is sent, and isUpdateRequired stays set for the next
                    // enabled scan.
                    if ((devicesResponedWithConfigInfo.Count > 0 || isUpdateRequired) && IsEnabled)
                    {
                        // Cleared before the report, so a Disable meanwhile, whose timer callback
                        // sets it again, still forces a report once the listener is enabled again.
                        isUpdateRequired = false;

                        Console.WriteLine("NetworkDeviceListener reports " + cachedNetworkDevices.Count + " devices");
                        // A copy of the cache is sent, so the UI never reads the dictionary that
                        // the next scan changes on this thread.
                        var reportedDevices = new Dictionary<String, NetworkDevice>(cachedNetworkDevices);
                        DispatcherHelper.CheckBeginInvokeOnUI(
                            () => Messenger.Default.Send<NetworkDevicesChangedNotification>(new NetworkDevicesChangedNotification
                            {
                                networkDevices = reportedDevices
                            }));
                    }

                }
                else
                {
                    Console.WriteLine("NetworkDeviceListener Not Device Found");
                }
            }


            catch (Exception ex)
            {
                Console.WriteLine("Exception thrown in ReceiveData(). Error: " + ex.Message);
                return false;
            }

            return true;
        }

        protected override void FinaliseReceiveData()
        {
        }

        /// <summary>
        /// Expects a root whose Data child holds the console fields. Returns null when Data is
        /// absent or when TypeShort is missing or not one of the listed CDC types, so only
        /// recognised consoles get config info.
        /// </summary>
        private static NetworkDevice ParseXmlDoc(XDocument consoleInfoDoc)
        {
            XElement initMsg = consoleInfoDoc.Root?.Element("Data");

            if (initMsg == null)
                return null;

            Configuration.DeviceDefinition deviceDefinition = null;

            switch (initMsg.Element("TypeShort")?.Value)
            {
                case "CDC5":
                    deviceDefinition = Configuration.getDeviceByTypeId(Configuration.Device_Type.CDC5);
                    break;
                case "CDC6":
                    deviceDefinition = Configuration.getDeviceByTypeId(Configuration.Device_Type.CDC6);
                    break;
                case "CDC7":
                    deviceDefinition = Configuration.getDeviceByTypeId(Configuration.Device_Type.CDC7);
                    break;
                case "CDC7s":
                    deviceDefinition = Configuration.getDeviceByTypeId(Configuration.Device_Type.CDC7s);
                    break;
                case "CDC8":
                    deviceDefinition = Configuration.getDeviceByTypeId(Configuration.Device_Type.CDC8);
                    break;
                default:
                    break;
            }

            if (deviceDefinition == null)
                return null;

            NetworkDevice networkDevice = new NetworkDevice(deviceDefinition);

            // Every child of Data, TypeShort included, is copied as a name/value pair; the listed
            // names become display labels and the rest keep their element names.
            foreach (var el in initMsg.Elements())
            {
                string displayString = el.Name.ToString();
                switch (displayString)
                {
                    case "ConsoleName": displayString = "Console Name"; break;
                    case "ConsoleNickname": displayString = "User Definable Name"; break;
                    case "TypeLong": displayString = "Type Long"; break;
                    case "TypeShort": displayString = "Type Short"; break;
                    case "Buses": displayString = "Busses"; break;
                }
                networkDevice.NetworkDeviceInfo.Add(
                    displayString,
                    el.Value.ToString());
            }

            return networkDevice;
        }

        /// <summary>
        /// Fills the caller's list with host names of mixer consoles on the local network. The
        /// one-slot semaphore lets only one scan run at a time across all callers.
        /// </summary>
        public static void ScanforNetworkDevices(ref List<String> EcoList)
        {
            String IPAddr = "";
            String DevName = "";



            _pool.WaitOne();

            EcoList.Clear();
            var LocalNetWorkList = new List<IPHostEntry>();

            try
            {
                NetworkBrowser.GetIpList(ref LocalNetWorkList);
                Console.WriteLine("Found {0} Devices", LocalNetWorkList.Count);

                foreach (var HostEntry in LocalNetWorkList)
                {
                    DevName = "";
                    // DevName is set only when the host has an IPv4 address; with several IPv4
                    // addresses, the last one examined is the one that counts.
                    foreach (IPAddress IpAdd in HostEntry.AddressList)
                    {
                        if (IpAdd.AddressFamily == AddressFamily.InterNetwork)
                        {
                            IPAddr = IpAdd.ToString();
                            DevName = HostEntry.HostName;
                        }
                    }

                    // DevName is reset for each host, so a host with no IPv4 address matches
                    // neither name below.
                    if (DevName.ToLower() == Dns.GetHostName().ToLower())
                    {
                        Console.WriteLine("Found Me       [{0}] On local Network", DevName);
                    }
                    else if (String.Compare(DevName,0, STR_EcoMixerHostName,0,8, StringComparison.CurrentCultureIgnoreCase) == 0)
                    {
                        Console.WriteLine("Found EcoMixer [{0}] On local Network", DevName);
                        EcoList.Add(DevName);
                    }


                }
                Console.WriteLine("\n");

            }
            catch (Exception ex)
            {
                Console.WriteLine("An error occurred trying to access the network computers {0} ", ex);
                // On any error the list is emptied, which ReceiveData treats as no devices found.
                EcoList.Clear();
            }



            // Every error is caught above, so the semaphore is always released.
            _pool.Release(1);
            LocalNetWorkList = null;
        }


        static Semaphore _pool = new Semaphore(1, 1);

    }
}
