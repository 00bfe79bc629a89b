/*
 * Runs the library's main path against the simulated bus SIM1, passing every native return code
 * through Check so the first failure becomes a LanlaVanException. Handles flow in order: the bus
 * name gives a bus handle, the open bus gives a node handle, and that node handle carries the
 * parameter write, read and description read. Each object is closed or released before
 * LanlaVanTerminate runs in finally.
 */
using System;
using System.Text;
using LanlaVan;

namespace LanlaVan.Example
{
    /// <summary>
    /// The library's main path: initialize, list the buses, open SIM1, refresh and list its nodes,
    /// open node 1, write parameter 2 (motor speed), read it back, print its name, terminate.
    /// Usage: LanlaVan.Example [speed]; an error prints its message and exits with 1.
    /// </summary>
    static class Program
    {
        const API.RequestPriority Priority = API.RequestPriority.PriorityDefault;
        const uint TimeoutMs = 1000;

        /// <summary>
        /// Result.Failed is also true for warning and information codes, as LibraryTests asserts,
        /// so those throw as well; Pending counts as success and passes.
        /// </summary>
        static void Check(uint rc)
        {
            if (Result.Failed(rc))
                throw new LanlaVanException(rc);
        }

        static int Main(string[] args)
        {
            uint speed = args.Length > 0 ? uint.Parse(args[0]) : 750;
            try
            {
                Check(API.LanlaVanInitialize());

                uint count = 0;
                Check(API.LanlaVanGetBusCount(ref count));
                for (uint i = 0; i < count; i++)
                {
                    // Room for 64 characters; a longer bus name makes the call return
                    // Result.Generic.Overflow, and Check throws.
                    var busId = new StringBuilder(64);
                    Check(API.LanlaVanEnumerateBuses(i, busId));
                    Console.WriteLine("Bus: " + busId);
                }

                IntPtr hBus;
                Check(API.LanlaVanBusGetHandle("SIM1", out hBus));
                Check(API.LanlaVanBusOpen(hBus));
                // The node count and the enumeration below read the list that this refresh fills.
                Check(API.LanlaVanBusRefreshNodeListWait(hBus, Priority, TimeoutMs));
                Check(API.LanlaVanBusGetNodeCount(hBus, out count));
                for (uint i = 0; i < count; i++)
                {
                    var address = new StringBuilder(API.NodeAddress.MaxNodeAddressSize);
                    Check(API.LanlaVanBusEnumerateNodes(hBus, i, address));
                    Console.WriteLine("Node on SIM1: " + address);
                }

                IntPtr hNode;
                Check(API.LanlaVanNodeOpen(hBus, "1", out hNode));

                var written = new Param(2, 0, speed);
                IntPtr hParam = written.HParam;
                // The call takes the first element of a handle array plus a count, so one handle
                // is passed through a local with count 1. On the SIM bus, ParamTests shows
                // parameter 2 rejecting values above 1500 with OutOfBounds, so a larger speed
                // argument ends with exit code 1.
                Check(API.LanlaVanNodeWriteParamWait(hNode, Priority, ref hParam, 1, TimeoutMs));

                var read = new Param(2, 0);
                hParam = read.HParam;
                Check(API.LanlaVanNodeReadParamWait(hNode, Priority, ref hParam, 1, TimeoutMs));
                string value;
                Check(API.LanlaVanParamGetValue(read.HParam, out value));
                Console.WriteLine("Parameter 2 read back: " + value);

                uint obtained;
                IntPtr hParamInfo;
                Check(API.LanlaVanNodeReadParamInfoWait(hNode, Priority, 2, 0, API.ParamInfoAttributeMask.ParamInfoName, out obtained, out hParamInfo, TimeoutMs));
                var name = new StringBuilder(256);
                Check(API.LanlaVanParamInfoGetName(hParamInfo, name));
                Console.WriteLine("Parameter 2 name: " + name);

                Check(API.LanlaVanParamInfoRelease(hParamInfo));
                // Without these calls, the collector could finalize either Param after its last
                // use above and free a handle that the native calls still use.
                GC.KeepAlive(written); // each Param releases its own handle when it is collected
                GC.KeepAlive(read);
                Check(API.LanlaVanNodeClose(hNode));
                Check(API.LanlaVanBusClose(hBus));
                Check(API.LanlaVanBusReleaseHandle(hBus));
                return 0;
            }
            catch (LanlaVanException e)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
            finally
            {
                // Runs on every exit from the try, and its return code is ignored.
                API.LanlaVanTerminate();
            }
        }
    }
}
