/*
 * Carries one router status report to messenger subscribers: per router port, the reported device
 * definition and version, plus the connection flag and source address.
 */
namespace MapRouter.Network
{
    using MapRouter.Base;

    public class RouterReportChangedNotification
    {
        public class RouterReportEntry
        {
            public Configuration.DeviceDefinition reportedDev;
            public string version;
        }

        public RouterReportEntry[] report;
        public bool isConnected;
        public string receivedFromIPAddress;

        /// <summary>
        /// A fresh instance means disconnected, with no device and an empty version on every port;
        /// RouterStatusListener sends it unchanged when status data stops.
        /// </summary>
        public RouterReportChangedNotification()
        {
            isConnected = false;
            receivedFromIPAddress = "";

            report = new RouterReportEntry[Configuration.NUM_PORTS];

            for (int i = 0; i < Configuration.NUM_PORTS; ++i)
                report[i] = new RouterReportEntry
                {
                    reportedDev = null,
                    version = ""
                };
        }
    }
}
