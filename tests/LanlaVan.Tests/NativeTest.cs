using System;
using System.Collections.Generic;
using System.Text;
using LanlaVan;
using Xunit;

namespace LanlaVan.Tests
{
    /// <summary>
    /// Initializes the library before each test and terminates it after; the library's state is
    /// global, so the tests run one at a time (xunit.runner.json).
    /// </summary>
    public abstract class NativeTest : IDisposable
    {
        /// <summary>
        /// Notifications received by Notify, as (code, param1, param2).
        /// </summary>
        protected readonly List<Tuple<API.NotificationCode, IntPtr, IntPtr>> Notes = new List<Tuple<API.NotificationCode, IntPtr, IntPtr>>();
        protected readonly API.LanlaVanNotificationFn Notify;
        readonly List<Param> kept = new List<Param>();

        protected NativeTest()
        {
            Notify = (code, p1, p2, context) => Notes.Add(Tuple.Create(code, p1, p2));
            if (API.LanlaVanIsInitialized())
                API.LanlaVanTerminate();
            Assert.Equal(0u, API.LanlaVanInitialize());
        }

        public void Dispose()
        {
            API.LanlaVanTerminate();
        }

        protected static IntPtr OpenBus(string busId = "SIM1")
        {
            IntPtr hBus;
            Assert.Equal(0u, API.LanlaVanBusGetHandle(busId, out hBus));
            Assert.Equal(0u, API.LanlaVanBusOpen(hBus));
            return hBus;
        }

        /// <summary>
        /// Opens SIM1, refreshes its node list and opens the node at address.
        /// </summary>
        protected static IntPtr OpenNode(out IntPtr hBus, string address = "1")
        {
            IntPtr hNode;
            hBus = OpenBus();
            Assert.Equal(0u, API.LanlaVanBusRefreshNodeListWait(hBus, API.RequestPriority.PriorityDefault, 1000));
            Assert.Equal(0u, API.LanlaVanNodeOpen(hBus, address, out hNode));
            return hNode;
        }

        /// <summary>
        /// The handle of a Param that the test keeps, so that its finalizer leaves the handle be.
        /// </summary>
        protected IntPtr Keep(Param param)
        {
            kept.Add(param);
            return param.HParam;
        }

        protected static IntPtr NewParam(Param.Type type, uint number = 0, uint index = 0)
        {
            IntPtr hParam;
            Assert.Equal(0u, API.LanlaVanParamAllocate(type, out hParam));
            Assert.Equal(0u, API.LanlaVanParamSetId(hParam, number, index));
            return hParam;
        }

        protected static string Text(IntPtr hParam)
        {
            string value;
            Assert.Equal(0u, API.LanlaVanParamGetValue(hParam, out value));
            return value;
        }

        protected static StringBuilder Builder()
        {
            return new StringBuilder(256);
        }
    }
}
