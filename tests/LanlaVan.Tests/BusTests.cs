/*
 * Exercises the field-bus part of the native API against the simulated SIM plugin and asserts the
 * exact return code of each call. The tests follow the handle lifecycle: discover the plugin and
 * its buses, get a bus handle by name, open the bus, refresh and enumerate its nodes, change bus
 * and node configuration, and subscribe to notifications. They then check that closed handles give
 * InvalidState and released ones give BadParameter. Builder, OpenBus, OpenNode, Notify and Notes
 * come from NativeTest.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using LanlaVan;
using Xunit;

namespace LanlaVan.Tests
{
    public class BusTests : NativeTest
    {
        [Fact]
        public void FieldBusDiscovery()
        {
            // SIM is the only plugin, so enumeration index 1 answers NoMoreItems rather than
            // failing in some other way.
            Assert.Equal(0u, API.LanlaVanRefreshPluginList());
            uint count;
            Assert.Equal(0u, API.LanlaVanGetPluginCount(out count));
            Assert.Equal(1u, count);
            var desc = new API.BusPluginDesc();
            Assert.Equal(0u, API.LanlaVanEnumeratePlugins(0, ref desc));
            Assert.Equal("SIM", desc.busTypeName);
            Assert.Equal("Simulated field bus", desc.ToString());
            Assert.All(new[] { desc.provider, desc.copyright, desc.protocol, desc.bus }, text => Assert.NotEmpty(text));
            Assert.Equal(1u, desc.version.vMajor);
            Assert.False(desc.supportsPnP);
            Assert.Equal(API.FieldBusCaps.FBCanDoUIConfiguration | API.FieldBusCaps.FBCanDoUINodeConfiguration | API.FieldBusCaps.FBCanDoPassthroughIO, desc.capabilities);
            Assert.Equal(Result.Generic.NoMoreItems, API.LanlaVanEnumeratePlugins(1, ref desc));

            count = 0;
            Assert.Equal(0u, API.LanlaVanGetBusCount(ref count));
            // The single SIM plugin provides two buses, and index 1 is SIM2.
            Assert.Equal(2u, count);
            var busId = Builder();
            Assert.Equal(0u, API.LanlaVanEnumerateBuses(1, busId));
            Assert.Equal("SIM2", busId.ToString());
            Assert.Equal(Result.Generic.NoMoreItems, API.LanlaVanEnumerateBuses(2, busId));
            // A two-character buffer cannot hold a four-character bus name, so the call returns
            // Overflow instead of truncating.
            Assert.Equal(Result.Generic.Overflow, API.LanlaVanEnumerateBuses(0, new StringBuilder(2)));

            IntPtr hBus;
            Assert.Equal(Result.Generic.NotFound, API.LanlaVanBusGetHandle("SIM9", out hBus));
            Assert.Equal(0u, API.LanlaVanBusGetHandle("SIM2", out hBus));
            Assert.Equal(0u, API.LanlaVanBusGetDescription(hBus, out desc));
            Assert.Equal("SIM", desc.busTypeName);
            // This overload also copies the bus id into the caller's buffer, whose capacity is
            // passed as its size.
            Assert.Equal(0u, API.LanlaVanBusGetDescription(hBus, out desc, busId, (uint)busId.Capacity));
            Assert.Equal("SIM2", busId.ToString());
            Assert.Equal(0u, API.LanlaVanBusReleaseHandle(hBus));
            // After ReleaseHandle the handle no longer names a bus, so even opening it gives
            // BadParameter, the same result as a zero handle.
            Assert.Equal(Result.Generic.BadParameter, API.LanlaVanBusOpen(hBus));
            Assert.Equal(Result.Generic.BadParameter, API.LanlaVanBusReleaseHandle(IntPtr.Zero));
        }

        [Fact]
        public void BusSessionAndNodeList()
        {
            IntPtr hBus = OpenBus();
            // OpenBus leaves the bus open, so a second open is refused with AlreadyOpen.
            Assert.Equal(Result.Generic.AlreadyOpen, API.LanlaVanBusOpen(hBus));
            IntPtr hRequest;
            // The call returns Pending, yet the count below is read without waiting, so on SIM the
            // refresh has finished by the time the call returns.
            Assert.Equal(Result.Success.Pending, API.LanlaVanBusRefreshNodeListAsync(hBus, API.RequestPriority.PriorityDefault, out hRequest, IntPtr.Zero));
            Request.Type type;
            Assert.Equal(0u, API.LanlaVanRequestGetType(hRequest, out type));
            Assert.Equal(Request.Type.RefreshNodeList, type);
            IntPtr args;
            Assert.Equal(0u, API.LanlaVanRequestGetArgs(hRequest, out args));
            // For a node-list refresh, the argument block starts with the bus handle, read here as
            // its first pointer-sized field.
            Assert.Equal(hBus, Marshal.ReadIntPtr(args));

            uint count, size;
            Assert.Equal(0u, API.LanlaVanBusGetNodeCount(hBus, out count));
            Assert.Equal(0u, API.LanlaVanBusGetNodeListSize(hBus, out size));
            Assert.Equal(2u, count);
            Assert.Equal(2u, size);
            var address = Builder();
            Assert.Equal(0u, API.LanlaVanBusEnumerateNodes(hBus, 1, address));
            Assert.Equal("2", address.ToString());
            Assert.Equal(Result.Generic.NoMoreItems, API.LanlaVanBusEnumerateNodes(hBus, 2, address));

            var node = new API.NodeAddress { address = "2" };
            bool connected;
            // Four bytes of unmanaged memory receive the 32-bit connected flag that the
            // asynchronous check writes. They must stay allocated until the flag has been read.
            IntPtr isConnected = Marshal.AllocHGlobal(4);
            Assert.Equal(0u, API.LanlaVanBusCheckNodeConnectionWait(hBus, API.RequestPriority.PriorityDefault, ref node, out connected, 1000));
            Assert.True(connected);
            node.address = "7";
            // Node 7 is not in the list, so the flag written through isConnected is 0 and the
            // request's arguments report the node as unconnected.
            Assert.Equal(Result.Success.Pending, API.LanlaVanBusCheckNodeConnectionAsync(hBus, API.RequestPriority.PriorityDefault, ref node, isConnected, out hRequest, IntPtr.Zero));
            Assert.Equal(0, Marshal.ReadInt32(isConnected));
            Marshal.FreeHGlobal(isConnected);
            API.RequestArgs.NodeConnected answer;
            Assert.Equal(0u, API.LanlaVanRequestGetArgs(hRequest, out answer));
            Assert.Equal("7", answer.nodeAddress.address);
            Assert.False(answer.isConnected);

            Assert.Equal(0u, API.LanlaVanBusClose(hBus));
            // A second close gives Closed, not BadParameter, because a closed bus keeps a valid
            // handle. Every call that needs an open session then answers InvalidState.
            Assert.Equal(Result.Generic.Closed, API.LanlaVanBusClose(hBus));
            Assert.Equal(Result.Generic.InvalidState, API.LanlaVanBusGetNodeCount(hBus, out count));
            Assert.Equal(Result.Generic.InvalidState, API.LanlaVanBusRefreshNodeListWait(hBus, API.RequestPriority.PriorityDefault, 1000));
            IntPtr hNode;
            Assert.Equal(Result.Generic.InvalidState, API.LanlaVanNodeOpen(hBus, "1", out hNode));
        }

        [Fact]
        public void BusConfiguration()
        {
            IntPtr hBus = OpenBus();
            var config = Builder();
            Assert.Equal(0u, API.LanlaVanBusGetConfiguration(hBus, config));
            Assert.Equal("Nodes=1,2", config.ToString());

            Assert.Equal(0u, API.LanlaVanBusSetConfigurationAttribute(hBus, "Nodes", "3, 4,5"));
            Assert.Equal(0u, API.LanlaVanBusSetConfigurationAttribute(hBus, "Baud", "500"));
            Assert.Equal(0u, API.LanlaVanBusGetTransferableConfiguration(hBus, config));
            // Attributes are joined with semicolons in the order they were set, and the Nodes
            // value is kept as given, spaces included. The refresh still finds 3, 4 and 5, so
            // enumeration index 1 gives 4.
            Assert.Equal("Nodes=3, 4,5;Baud=500", config.ToString());
            Assert.Equal(0u, API.LanlaVanBusRefreshNodeListWait(hBus, API.RequestPriority.PriorityDefault, 1000));
            var address = Builder();
            API.LanlaVanBusEnumerateNodes(hBus, 1, address);
            Assert.Equal("4", address.ToString());
            uint count;
            API.LanlaVanBusGetNodeCount(hBus, out count);
            Assert.Equal(3u, count);

            var value = Builder();
            Assert.Equal(0u, API.LanlaVanBusGetConfigurationAttribute(hBus, "Baud", value, (uint)value.Capacity));
            Assert.Equal("500", value.ToString());
            Assert.Equal(Result.Generic.NotFound, API.LanlaVanBusGetConfigurationAttribute(hBus, "Parity", value, (uint)value.Capacity));
            Assert.Equal(Result.Generic.NotFound, API.LanlaVanBusResetConfigurationAttribute(hBus, "Parity"));
            // Resetting both attributes brings back the default Nodes=1,2 and drops Baud from the
            // string; an attribute that was never set is NotFound.
            Assert.Equal(0u, API.LanlaVanBusResetConfigurationAttribute(hBus, "Nodes"));
            Assert.Equal(0u, API.LanlaVanBusResetConfigurationAttribute(hBus, "Baud"));
            API.LanlaVanBusGetConfiguration(hBus, config);
            Assert.Equal("Nodes=1,2", config.ToString());

            Assert.Equal(0u, API.LanlaVanBusSetConfiguration(hBus, "Nodes=9"));
            // Nodes=9 is seven characters, and a capacity of 7 already overflows, so the buffer
            // needs room for one more character than the text.
            Assert.Equal(Result.Generic.Overflow, API.LanlaVanBusGetConfiguration(hBus, new StringBuilder(7)));
            Assert.Equal(0u, API.LanlaVanBusResetConfiguration(hBus));
            API.LanlaVanBusGetConfiguration(hBus, config);
            Assert.Equal("Nodes=1,2", config.ToString());

            API.UIResult uiResult;
            // With ShowModal and an initial string, the SIM dialog returns OK and applies that
            // configuration. After a refresh, node 4 opens and node 1 is NotFound.
            Assert.Equal(0u, API.LanlaVanBusShowConfigurationUI(hBus, IntPtr.Zero, API.UIFlags.ShowModal, out uiResult, "Nodes=4"));
            Assert.Equal(API.UIResult.OK, uiResult);
            API.LanlaVanBusRefreshNodeListWait(hBus, API.RequestPriority.PriorityDefault, 1000);
            IntPtr hNode;
            Assert.Equal(0u, API.LanlaVanNodeOpen(hBus, "4", out hNode));
            Assert.Equal(Result.Generic.NotFound, API.LanlaVanNodeOpen(hBus, "1", out hNode));
        }

        [Fact]
        public void NodeSessionAndConfiguration()
        {
            IntPtr hBus;
            IntPtr hNode = OpenNode(out hBus, "2");
            IntPtr hOther;
            // Only nodes in the current list can be opened, and 3 is not among the default 1 and
            // 2.
            Assert.Equal(Result.Generic.NotFound, API.LanlaVanNodeOpen(hBus, "3", out hOther));

            var config = Builder();
            Assert.Equal(0u, API.LanlaVanNodeGetConfigurationW(hNode, config, (uint)config.Capacity));
            Assert.Equal("", config.ToString());
            Assert.Equal(0u, API.LanlaVanNodeSetConfigurationW(hNode, "Timeout=100"));
            Assert.Equal(0u, API.LanlaVanNodeSetConfigurationAttribute(hNode, "Retries", "3"));
            Assert.Equal(0u, API.LanlaVanNodeGetConfigurationAttributeW(hNode, "Timeout", config, (uint)config.Capacity));
            Assert.Equal("100", config.ToString());
            Assert.Equal(0u, API.LanlaVanNodeResetConfigurationAttribute(hNode, "Timeout"));
            Assert.Equal(Result.Generic.NotFound, API.LanlaVanNodeGetConfigurationAttributeW(hNode, "Timeout", config, (uint)config.Capacity));
            API.LanlaVanNodeGetConfigurationW(hNode, config, (uint)config.Capacity);
            // After Timeout is reset, only the Retries entry set by attribute remains.
            Assert.Equal("Retries=3", config.ToString());
            Assert.Equal(0u, API.LanlaVanNodeResetConfiguration(hNode));
            API.LanlaVanNodeGetConfigurationW(hNode, config, (uint)config.Capacity);
            Assert.Equal("", config.ToString());

            API.LanlaVanBusClose(hBus);
            // Closing the bus leaves the node handle valid but unusable: configuration calls
            // answer InvalidState, and NodeClose still succeeds once. A second NodeClose gives
            // BadParameter because the handle is gone.
            Assert.Equal(Result.Generic.InvalidState, API.LanlaVanNodeResetConfiguration(hNode));
            Assert.Equal(0u, API.LanlaVanNodeClose(hNode));
            Assert.Equal(Result.Generic.BadParameter, API.LanlaVanNodeClose(hNode));
        }

        [Fact]
        public void Notifications()
        {
            IntPtr hBus = OpenBus();
            // One global subscription with context 3 and one subscription on this bus with context
            // 7. Each unsubscribe must repeat the same callback and context.
            Assert.Equal(0u, API.LanlaVanSubscribeNotification(Notify, new IntPtr(3)));
            Assert.Equal(0u, API.LanlaVanBusSubscribeNotification(hBus, Notify, new IntPtr(7)));

            Assert.Equal(0u, API.LanlaVanRefreshPluginList());
            // RefreshPluginList creates both buses again, giving two FieldBusCreated entries whose
            // second item points to the bus name as a UTF-16 string.
            Assert.Equal(2, Notes.Count);
            Assert.All(Notes, note => Assert.Equal(API.NotificationCode.FieldBusCreated, note.Item1));
            Assert.Equal("SIM1", Marshal.PtrToStringUni(Notes[0].Item2));
            Notes.Clear();

            IntPtr hRequest;
            API.LanlaVanBusRefreshNodeListAsync(hBus, API.RequestPriority.PriorityDefault, out hRequest, new IntPtr(5));
            Assert.Equal(2, Notes.Count);
            // Both entries carry the request handle and the context 5 passed with the request, and
            // they are recorded before the asynchronous call returns.
            Assert.All(Notes, note => Assert.Equal(Tuple.Create(API.NotificationCode.RequestComplete, hRequest, new IntPtr(5)), note));
            Notes.Clear();

            Assert.Equal(0u, API.LanlaVanUnsubscribeNotification(Notify, new IntPtr(3)));
            Assert.Equal(0u, API.LanlaVanBusUnsubscribeNotification(hBus, Notify, new IntPtr(7)));
            API.LanlaVanBusRefreshNodeListAsync(hBus, API.RequestPriority.PriorityDefault, out hRequest, IntPtr.Zero);
            Assert.Empty(Notes);
            // A pair that was already removed gives NotFound, for the global subscription and the
            // bus subscription alike.
            Assert.Equal(Result.Generic.NotFound, API.LanlaVanUnsubscribeNotification(Notify, new IntPtr(3)));
            Assert.Equal(Result.Generic.NotFound, API.LanlaVanBusUnsubscribeNotification(hBus, Notify, new IntPtr(7)));
        }
    }
}
