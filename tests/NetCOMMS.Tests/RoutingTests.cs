/*
 * Tests the routing rules of the router map and its undo history through the program's shared
 * singletons. xUnit builds a new instance for each test, so the constructor first empties the map
 * and the undo history, then puts a device on each of the first six ports. Each test routes
 * sockets through the Route helper or calls the map's port-level operations, then checks the
 * outcome with the map's query methods. UndoRedoManager and Messenger are singletons too, so the
 * undo tests depend on the reset that the constructor does.
 */
using System;
using GalaSoft.MvvmLight.Messaging;
using MapRouter.Base;
using Xunit;
using static MapRouter.Base.Configuration;

// The tests share the program's singletons (Router, UndoRedoManager, Messenger).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MapRouter.Tests
{
    /// <summary>
    /// Routing through Router.Instance: consoles on ports 1 to 4, stageboxes on ports 5 and 6
    /// (indexes 0 to 5), the rest empty.
    /// </summary>
    public class RoutingTests
    {
        /// <summary>
        /// Taken from the singleton, so every test sees the same map; only the constructor's reset
        /// keeps one test's links from showing up in the next.
        /// </summary>
        RouterMap map = Router.Instance.RouterMap;

        public RoutingTests()
        {
            // Entry i goes on port i, so ports 4 and 5 get the two stageboxes that the master
            // tests use as sources.
            Device_Type[] types = { Device_Type.CDC8, Device_Type.CDC6, Device_Type.CDC7, Device_Type.CDC7s, Device_Type.MC_6448, Device_Type.MC_3216C };

            UndoRedoManager.Instance.RecordingEnabled = true;
            map.ClearMap();
            // The history is emptied after the map is cleared, so the undo tests start from a
            // history holding only their own steps.
            UndoRedoManager.Instance.Clear();
            // Ports at or past types.Length, such as port 6, get null and stay empty.
            for (uint port = 0; port < NUM_PORTS; port++)
                Router.Instance.ConnectDeviceToPort(port, port < types.Length ? new Device(getDeviceByTypeId(types[port])) : null);
        }

        /// <summary>
        /// Returns the result of RouteSingleSocket, which the tests treat as whether the map
        /// changed; Set and Auto are the defaults.
        /// </summary>
        bool Route(uint srcPort, uint srcSocket, uint dstPort, uint dstSocket, Routing_Edit_Mode mode = Routing_Edit_Mode.Set, Routing_Master_Edit_Mode masterMode = Routing_Master_Edit_Mode.Auto)
        {
            return map.RouteSingleSocket(srcPort, srcSocket, dstPort, dstSocket, mode, masterMode);
        }

        [Fact]
        public void SetInvertAndClearModes()
        {
            Route(0, 3, 1, 5);
            // Setting a link that already exists leaves it as it is.
            Route(0, 3, 1, 5);
            Assert.Equal(3u, map.GetSourceLink(1, 5).srcSocket);

            // Invert removes a matching link, and a second Invert makes it again.
            Route(0, 3, 1, 5, Routing_Edit_Mode.Invert);
            Assert.False(map.IsDestinationSocketRouted(1, 5));
            Route(0, 3, 1, 5, Routing_Edit_Mode.Invert);
            Assert.True(map.IsDestinationSocketRouted(1, 5));

            // Clear takes links away and never makes one.
            Route(0, 3, 1, 5, Routing_Edit_Mode.Clear);
            // Clearing a link that is already gone leaves the socket unrouted.
            Route(0, 3, 1, 5, Routing_Edit_Mode.Clear);
            Assert.False(map.IsDestinationSocketRouted(1, 5));

            // Another socket of the same source port: Clear leaves the link, Invert moves it.
            Route(0, 3, 1, 5);
            // Socket 4 does not match the link from socket 3, so Clear leaves it, while Invert
            // replaces it with socket 4.
            Route(0, 4, 1, 5, Routing_Edit_Mode.Clear);
            Assert.Equal(3u, map.GetSourceLink(1, 5).srcSocket);
            Route(0, 4, 1, 5, Routing_Edit_Mode.Invert);
            Assert.Equal(4u, map.GetSourceLink(1, 5).srcSocket);
        }

        [Fact]
        public void RoutingTellsWhetherTheMapChanged()
        {
            Assert.True(Route(0, 3, 1, 5));
            // Nothing matches, so nothing changes and the result is false.
            Assert.False(Route(0, 4, 1, 5, Routing_Edit_Mode.Clear));
            Assert.True(Route(0, 3, 1, 5, Routing_Edit_Mode.Invert));
        }

        [Fact]
        public void OneSourceSocketFeedsOneSocketPerDestinationPortAndAFedSocketKeepsItsSourcePort()
        {
            Route(0, 3, 1, 5);
            // Routing 0:3 to another socket of port 1 moves the link, so 1:5 loses its source.
            Route(0, 3, 1, 7);
            Assert.False(map.IsDestinationSocketRouted(1, 5));
            Assert.Equal(3u, map.GetSourceLink(1, 7).srcSocket);

            // A different destination port adds a second destination instead of moving the first
            // one.
            Route(0, 3, 2, 5);
            Assert.Equal(2, map.GetDestinations(0, 3).Count);

            // Socket 1:7 is already fed from port 0, so a source on port 2 is refused and port 0
            // keeps the socket.
            Assert.False(Route(2, 0, 1, 7));
            Assert.Equal(0u, map.GetSourceLink(1, 7).srcPort);
        }

        [Fact]
        public void TheOddPortOfARedundantPairIsRefused()
        {
            // Setting port 3 pairs it with port 2, and the query on port 2 reports the pair.
            map.SetPortRedundancy(3, true);
            Assert.True(map.IsPortRedundant(2));

            // The odd port of the pair is refused both as a destination and as a source.
            Assert.False(Route(0, 0, 3, 0));
            Assert.False(Route(3, 0, 0, 0));
            Assert.False(map.IsPortRouted(3));

            // The standby port shows the routing of the port it stands in for.
            Route(0, 0, 2, 0);
            Assert.True(map.IsPortRouted(3));
        }

        [Theory]
        [InlineData(Routing_Master_Edit_Mode.Auto, true, false)]
        [InlineData(Routing_Master_Edit_Mode.Slave, true, false)]
        [InlineData(Routing_Master_Edit_Mode.Master, false, true)]
        public void ASecondConsoleOfAStageboxSocketInEachMasterMode(Routing_Master_Edit_Mode masterMode, bool firstIsMaster, bool secondIsMaster)
        {
            // The first console fed from a stagebox socket becomes master in every mode.
            Route(4, 0, 0, 0, Routing_Edit_Mode.Set, masterMode);
            Assert.True(map.GetSourceLink(0, 0).isMaster);

            Route(4, 0, 1, 0, Routing_Edit_Mode.Set, masterMode);
            // In Auto and Slave mode the first console stays master; in Master mode the second
            // console takes the role.
            Assert.Equal(firstIsMaster, map.GetSourceLink(0, 0).isMaster);
            Assert.Equal(secondIsMaster, map.GetSourceLink(1, 0).isMaster);
        }

        [Fact]
        public void RemovingTheMasterHandsTheRoleToAnotherConsole()
        {
            Route(4, 0, 0, 0);
            Route(4, 0, 1, 0);

            // Clearing the master's link leaves console 1 as the only console, and the test
            // expects it to become master.
            Route(4, 0, 0, 0, Routing_Edit_Mode.Clear);
            Assert.True(map.GetSourceLink(1, 0).isMaster);
        }

        [Fact]
        public void ClearingAPortPairAndAPort()
        {
            Route(0, 0, 1, 0);
            Route(1, 1, 0, 1);
            Route(2, 2, 1, 2);
            Route(2, 3, 3, 3);

            // Only the link from port 2 to port 1 goes; a second call finds nothing to clear and
            // returns false.
            Assert.True(map.ClearRoutingForPorts(2, 1));
            Assert.False(map.IsPortRoutedTo(2, 1));
            Assert.True(map.IsPortRoutedTo(2, 3));
            Assert.True(map.IsPortRoutedTo(0, 1));
            Assert.False(map.ClearRoutingForPorts(2, 1));

            // Clearing a port removes links in both directions, so port 0, whose only partner was
            // port 1, ends up unrouted.
            map.ClearRoutingForPort(1);
            Assert.False(map.IsPortRouted(1));
            Assert.False(map.IsPortRouted(0));
            Assert.True(map.IsPortRoutedTo(2, 3));
        }

        [Fact]
        public void ClearingTheStandbyPortOfAPairMadeAfterItWasRouted()
        {
            Router.Instance.ConnectDeviceToPort(10, new Device(getDeviceByTypeId(Device_Type.CDC8)));
            Router.Instance.ConnectDeviceToPort(11, new Device(getDeviceByTypeId(Device_Type.CDC8)));
            // Port 11 is routed before the pair exists, and clearing it must still remove that
            // older link.
            Route(4, 0, 11, 0);
            map.SetPortRedundancy(10, true);

            map.ClearRoutingForPort(11);
            Assert.False(map.IsDestinationSocketRouted(11, 0));
        }

        [Fact]
        public void MoveAndSwapOfRouting()
        {
            Route(0, 0, 1, 0);
            Route(2, 1, 0, 1);

            // Moving port 0 to 3 carries both directions: 0→1 becomes 3→1 and 2→0 becomes 2→3. The
            // swap then exchanges ports 2 and 3 on those links.
            map.MoveRouting(0, 3);
            Assert.True(map.IsPortRoutedTo(3, 1));
            Assert.True(map.IsPortRoutedTo(2, 3));
            Assert.False(map.IsPortRouted(0));

            map.SwapRouting(3, 2);
            Assert.True(map.IsPortRoutedTo(2, 1));
            Assert.True(map.IsPortRoutedTo(3, 2));
            Assert.False(map.IsPortRoutedTo(2, 3));
        }

        [Fact]
        public void ARoutingChainIsUndoneAndRedoneAsOneStep()
        {
            // The chain action runs once when the chain ends and once on each undo or redo of the
            // chain, so the count goes 1, 2, 3.
            int chainActionRuns = 0;
            Action chainAction = () => chainActionRuns++;
            UndoRedoChangedNotification history = null;
            Messenger.Default.Register<UndoRedoChangedNotification>(this, m => history = m);

            // Routed outside the chain, so undoing the chain leaves this one link between ports 0
            // and 1.
            Route(0, 9, 1, 9);
            UndoRedoManager.Instance.StartChainOfActions(chainAction);
            Route(0, 0, 1, 0);
            Route(0, 1, 1, 1);
            // Takes socket 0's link away from socket 1:0, so the undo must replay in reverse.
            Route(0, 0, 1, 2);
            UndoRedoManager.Instance.EndChainOfActions(chainAction);
            Assert.Equal(1, chainActionRuns);

            // One undo reverses all three steps of the chain together.
            UndoRedoManager.Instance.ExecuteUndo();
            Assert.Equal(2, chainActionRuns);
            Assert.Single(map.GetConnections(0, 1));
            Assert.True(history.IsUndoAvailable && history.IsRedoAvailable);

            UndoRedoManager.Instance.ExecuteRedo();
            Assert.Equal(3, chainActionRuns);
            // The redo restores 0:9→1:9, 0:1→1:1 and 0:0→1:2, and leaves 1:0 empty because socket
            // 0 moved.
            Assert.Equal(3, map.GetConnections(0, 1).Count);
            Assert.False(map.IsDestinationSocketRouted(1, 0));
            Assert.False(history.IsRedoAvailable);

            // The Messenger is shared, so the handler has to be removed before the test ends.
            Messenger.Default.Unregister(this);
        }

        [Fact]
        public void TheSavedPositionTellsDirtyFromClean()
        {
            Route(0, 0, 1, 0);
            UndoRedoManager.Instance.SetSavedPostion();
            Route(0, 1, 1, 1);

            // ExecuteUndo and ExecuteRedo return whether the map differs from the saved position:
            // the first undo goes back to the save (false), the second goes past it (true), and
            // the redo returns to the save (false).
            Assert.False(UndoRedoManager.Instance.ExecuteUndo());
            Assert.True(UndoRedoManager.Instance.ExecuteUndo());
            Assert.False(UndoRedoManager.Instance.ExecuteRedo());

            // A new change after undoing past the save leaves the saved map out of reach.
            UndoRedoManager.Instance.ExecuteUndo();
            // This new route drops the redo history, so the saved map can no longer be reached and
            // both later calls report a dirty map.
            Route(0, 2, 1, 2);
            Assert.True(UndoRedoManager.Instance.ExecuteUndo());
            Assert.True(UndoRedoManager.Instance.ExecuteRedo());
        }
    }
}
