using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using GalaSoft.MvvmLight.Messaging;
using GalaSoft.MvvmLight.Threading;
using MapRouter.Base;
using MapRouter.Network;
using Xunit;
using static MapRouter.Base.Configuration;

namespace MapRouter.Tests
{
    /// <summary>
    /// The on-line jobs against the stand-ins that tests/run-in-netns.sh starts in a network
    /// namespace of their own: the router at NETCOMMS_ROUTER, with a CDC8 (version 2) on port 1 and
    /// an MC_6448 (version 1) on port 5, and the consoles of stubs/consoles. Outside that namespace
    /// the tests refuse to run: the console scan pings every address of each interface's subnet,
    /// and enabling either listener starts both.
    /// </summary>
    public class NetworkTests
    {
        string _router = Environment.GetEnvironmentVariable("NETCOMMS_ROUTER");

        public NetworkTests()
        {
            string testNamespace = Environment.GetEnvironmentVariable("NETCOMMS_TEST_NETNS");
            if (testNamespace == null || !File.Exists(Path.Combine("/var/run/netns", testNamespace)))
                throw new InvalidOperationException("The network tests run only in the network namespace of tests/run-in-netns.sh");
        }

        /// <summary>
        /// The first item that matches, waiting up to timeoutMs in all.
        /// </summary>
        static T Take<T>(BlockingCollection<T> items, Func<T, bool> match, int timeoutMs)
        {
            var watch = Stopwatch.StartNew();
            T item;

            while (items.TryTake(out item, Math.Max(0, timeoutMs - (int)watch.ElapsedMilliseconds)))
                if (match(item))
                    return item;

            throw new TimeoutException();
        }

        [Fact]
        public void AnUploadedMapComesBackOnDownload()
        {
            var mapDoc = new XDocument(new XElement("Router", new XElement("FileVersion", "1.0"),
                new XElement("Port", new XAttribute("num", 1), new XElement("MAP", "P1=P5,1,1,4,1"), new XElement("NAME", "FoH"), new XElement("TYPE", "CDC8")),
                new XElement("Port", new XAttribute("num", 5), new XElement("MAP", "P5=P1,3,7,2,0"), new XElement("NAME", "Stage"), new XElement("TYPE", "MC_6448")),
                new XElement("Port", new XAttribute("num", 7))));

            Assert.True(RouterTcpClient.UploadMap(mapDoc, _router, CancellationToken.None));
            Assert.True(RouterTcpClient.DownloadMap(out XDocument downloaded, _router, CancellationToken.None));

            // A port with nothing in it is not uploaded.
            Assert.Equal(mapDoc.Root.Elements("Port").Where(p => p.HasElements).Select(p => p.ToString()),
                         downloaded.Root.Elements("Port").Select(p => p.ToString()));
        }

        [Fact]
        public void AnUploadWithNothingListeningFails()
        {
            Assert.False(RouterTcpClient.UploadMap(new XDocument(new XElement("Router")), "127.0.0.1", CancellationToken.None));
        }

        [Fact]
        public void TheRouterStatusIsReportedOnLineAndDisconnectedOnDisable()
        {
            var reports = new BlockingCollection<RouterReportChangedNotification>();
            Messenger.Default.Register<RouterReportChangedNotification>(this, reports.Add);

            try
            {
                RouterStatusListener.Instance.Enable();
                RouterReportChangedNotification report = Take(reports, r => r.isConnected, 20000);

                Assert.Equal(_router, report.receivedFromIPAddress);
                Assert.Equal(Device_Type.CDC8, report.report[0].reportedDev.TypeId);
                Assert.Equal("2", report.report[0].version);
                Assert.Equal(Device_Type.MC_6448, report.report[4].reportedDev.TypeId);
                Assert.Null(report.report[1].reportedDev);

                RouterStatusListener.Instance.Disable();
                Assert.Equal("", Take(reports, r => !r.isConnected, 5000).receivedFromIPAddress);
            }
            finally
            {
                Messenger.Default.Unregister(this);
                RouterStatusListener.Instance.Abort();
            }
        }

        /// <summary>
        /// The listener hands its report to DispatcherHelper, which cannot post from another
        /// thread under Mono (its Dispatcher lacks BeginInvoke(Delegate, object[])). So here the
        /// test reads the device list that the notification hands on, the listener's cache, and
        /// ends the listener before its failure timer would post (and end the test host) too.
        /// </summary>
        [Fact]
        public void TheConsolesOnTheNetworkAreFoundWithTheirConsoleInfo()
        {
            string[] consoles = Directory.GetDirectories(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "consoles"));
            DispatcherHelper.Initialize();
            var devices = (Dictionary<string, NetworkDevice>)typeof(NetworkDeviceListener).GetField("cachedNetworkDevices", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

            Func<bool> allFound = () =>
            {
                try { return devices.Values.Count(d => d != null) == consoles.Length; }
                catch (InvalidOperationException) { return false; }
            };

            try
            {
                NetworkDeviceListener.Instance.Enable();
                var watch = Stopwatch.StartNew();
                while (!allFound() && watch.ElapsedMilliseconds < 10000)
                    Thread.Sleep(100);
            }
            finally
            {
                NetworkDeviceListener.Instance.Abort();
                NetworkDeviceListener.Instance.Dispose();
            }

            Assert.Equal(consoles.Select(Path.GetFileName).OrderBy(h => h), devices.Keys.OrderBy(h => h));
            foreach (string folder in consoles)
            {
                XElement data = XDocument.Load(Path.Combine(folder, "ConsoleInfo.xml")).Root.Element("Data");
                NetworkDevice device = devices[Path.GetFileName(folder)];

                Assert.Equal(data.Element("TypeShort").Value, device.DeviceDefinition.TypeName);
                Assert.Equal(data.Element("ConsoleNickname").Value, device.NetworkDeviceInfo["User Definable Name"]);
                Assert.Equal(data.Elements().Count(), device.NetworkDeviceInfo.Count);
            }
        }

        [Fact]
        public void AHostWithNoTftpServerAnswersFalseWithinItsTimeout()
        {
            var watch = Stopwatch.StartNew();

            Assert.False(ConsoleTftpClient.DownloadConfigInfo(_router, out XDocument doc, 1000));
            Assert.InRange(watch.ElapsedMilliseconds, 0, 3000);
        }
    }
}
