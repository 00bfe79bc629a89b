/*
 * Tests the LanlaVan request API through the raw API bindings and the Request wrapper. It covers
 * request status, waiting, cancelling and releasing, then process data (PCD) words, bus
 * passthrough, and reading files from a drive. Each test opens its own bus or node through the
 * NativeTest helpers and then drives the native calls in a fixed order, because later assertions
 * depend on state left by earlier ones. Asynchronous calls return Pending, yet the test expects
 * their results to be ready soon after.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using LanlaVan;
using Xunit;

namespace LanlaVan.Tests
{
    public class RequestTests : NativeTest
    {
        /// <summary>
        /// One priority shared by every call, so no test depends on how requests are ordered by
        /// priority.
        /// </summary>
        const API.RequestPriority Prio = API.RequestPriority.PriorityDefault;

        [Fact]
        public void Requests()
        {
            IntPtr hBus;
            IntPtr hNode = OpenNode(out hBus);
            IntPtr hFirst, hSecond;
            // Both async calls return Pending, yet the write is expected to be Completed when the
            // wrapper reads it just after.
            Assert.Equal(Result.Success.Pending, API.LanlaVanNodeRefreshPCDAsync(hNode, Prio, out hFirst, IntPtr.Zero));
            Assert.Equal(Result.Success.Pending, API.LanlaVanNodeWriteControlWordAsync(hNode, 0, Prio, 1, out hSecond, IntPtr.Zero));
            var request = new Request(hSecond);
            Assert.False(request.IsPending());
            Assert.Equal(Request.Status.Completed, request.GetStatus());
            Assert.Equal(Request.Type.WritePCDWord, request.GetRequestType());
            Assert.Equal(0u, request.GetCompletionCode());
            Assert.Equal((uint)API.RequestProgressRange.Complete, request.GetProgress());

            // hFirst is awaited first, so both requests are finished before the multi-wait;
            // signaled is seeded with 9 so a result of 0 proves it was written.
            Assert.Equal(0u, API.LanlaVanRequestWait(hFirst, (uint)API.Timeout.Infinite));
            // Unmanaged array of two handles, laid out as WaitMultiple expects: pointer-sized
            // slots at offsets 0 and IntPtr.Size.
            IntPtr list = Marshal.AllocHGlobal(2 * IntPtr.Size);
            Marshal.WriteIntPtr(list, hFirst);
            Marshal.WriteIntPtr(list, IntPtr.Size, hSecond);
            uint signaled = 9;
            Assert.Equal(0u, API.LanlaVanRequestWaitMultiple(list, 2, 1000, out signaled));
            Assert.Equal(0u, signaled);
            // A completed request can no longer be cancelled, so Cancel reports InvalidState,
            // while cancelling all requests on the bus still succeeds.
            Assert.Equal(Result.Generic.InvalidState, API.LanlaVanRequestCancel(hFirst));
            Assert.Equal(0u, API.LanlaVanBusCancelAllRequests(hBus));

            Assert.Equal(0u, API.LanlaVanRequestRelease(hFirst));
            // The array still holds the released hFirst, so the whole multi-wait is rejected with
            // BadParameter.
            Assert.Equal(Result.Generic.BadParameter, API.LanlaVanRequestWaitMultiple(list, 2, 1000, out signaled));
            Marshal.FreeHGlobal(list);
            // hSecond is released twice: after the first release GetStatus still works, and after
            // the second the handle is invalid.
            Assert.Equal(0u, API.LanlaVanRequestRelease(hSecond));
            Assert.Equal(Request.Status.Completed, request.GetStatus());
            Assert.Equal(0u, API.LanlaVanRequestRelease(hSecond));
            var e = Assert.Throws<LanlaVanException>(() => request.GetProgress());
            Assert.Equal(Result.Generic.BadParameter, e.ErrCode);
            // Wrapping an already released handle throws instead of producing a Request.
            Assert.Throws<LanlaVanException>(() => new Request(hFirst));
        }

        [Fact]
        public void ProcessData()
        {
            IntPtr hBus;
            IntPtr hNode = OpenNode(out hBus);
            uint word, age;
            // Writing control word 1 does not change the PCD word that is read back, which stays 0
            // until a refresh is done.
            Assert.Equal(0u, API.LanlaVanNodeWriteControlWordWait(hNode, 1, Prio, 0x047F, 1000));
            Assert.Equal(0u, API.LanlaVanNodeGetPCDWord(hNode, 1, out word, out age));
            Assert.Equal(0u, word);
            Assert.Equal(0u, API.LanlaVanNodeRefreshPCDWait(hNode, Prio, 1000));
            Assert.Equal(0u, API.LanlaVanNodeGetPCDWord(hNode, 1, out word, out age));
            Assert.Equal(0x047Fu, word);
            // age is only bounded from above, because the refresh just finished within the 1000
            // timeout.
            Assert.True(age < 1000);
            // Index 4 is rejected for both reading and writing, while 1 and 3 are accepted.
            Assert.Equal(Result.Generic.BadParameter, API.LanlaVanNodeGetPCDWord(hNode, 4, out word, out age));
            Assert.Equal(Result.Generic.BadParameter, API.LanlaVanNodeWriteControlWordWait(hNode, 4, Prio, 1, 1000));

            IntPtr hRequest;
            // The return value is not checked here, since only the stored request arguments are
            // examined.
            API.LanlaVanNodeWriteControlWordAsync(hNode, 3, Prio, 0x0BEE, out hRequest, IntPtr.Zero);
            API.RequestArgs.PCDWrite write;
            Assert.Equal(0u, API.LanlaVanRequestGetArgs(hRequest, out write));
            Assert.Equal(Tuple.Create(hNode, 3u, 0x0BEEu), Tuple.Create(write.hNode, write.pcdIndex, write.pcdValue));
            API.LanlaVanNodeRefreshPCDAsync(hNode, Prio, out hRequest, IntPtr.Zero);
            API.RequestArgs.PCDRefresh refresh;
            Assert.Equal(0u, API.LanlaVanRequestGetArgs(hRequest, out refresh));
            Assert.Equal(hNode, refresh.hNode);
            API.LanlaVanNodeGetPCDWord(hNode, 3, out word, out age);
            Assert.Equal(0x0BEEu, word);
        }

        [Fact]
        public void Passthrough()
        {
            IntPtr hBus = OpenBus();
            var buffer = new byte[4];
            uint count;
            // Read, write and leave all report InvalidState until passthrough has been entered,
            // and entering a second time reports AlreadyOpen.
            Assert.Equal(Result.Generic.InvalidState, API.LanlaVanBusPassthroughReadWait(hBus, Prio, buffer, 4, out count, 1000));
            Assert.Equal(Result.Generic.InvalidState, API.LanlaVanBusPassthroughWriteWait(hBus, Prio, buffer, 4, out count, 1000));
            Assert.Equal(Result.Generic.InvalidState, API.LanlaVanBusPassthroughLeave(hBus));
            Assert.Equal(0u, API.LanlaVanBusPassthroughEnter(hBus));
            Assert.Equal(Result.Generic.AlreadyOpen, API.LanlaVanBusPassthroughEnter(hBus));

            Assert.Equal(0u, API.LanlaVanBusPassthroughWriteWait(hBus, Prio, new byte[] { 1, 2, 3 }, 3, out count, 1000));
            Assert.Equal(3u, count);
            // Three bytes were written but only two are read, so the buffer gets 1 and 2 and its
            // tail stays zero; the byte 3 stays queued for the next read.
            Assert.Equal(0u, API.LanlaVanBusPassthroughReadWait(hBus, Prio, buffer, 2, out count, 1000));
            Assert.Equal(new byte[] { 1, 2, 0, 0 }, buffer);
            IntPtr hRequest, native = Marshal.AllocHGlobal(8);
            // native holds a 4-byte data area followed by a 32-bit byte count at offset 4; the
            // read returns the one byte left over, value 3.
            Assert.Equal(Result.Success.Pending, API.LanlaVanBusPassthroughReadAsync(hBus, Prio, native, 4, native + 4, 1000, out hRequest, IntPtr.Zero));
            Assert.Equal(1, Marshal.ReadInt32(native + 4));
            API.RequestArgs.Passthrough args;
            Assert.Equal(0u, API.LanlaVanRequestGetArgs(hRequest, out args));
            Assert.Equal(3, Marshal.ReadByte(args.pRxTxBuffer));
            // size is the requested 4, not the 1 byte actually delivered.
            Assert.Equal(4u, args.size);
            Assert.Equal(1, Marshal.ReadInt32(args.pNumBytes));

            Assert.Equal(Result.Success.Pending, API.LanlaVanBusPassthroughWriteAsync(hBus, Prio, native, 2, native + 4, 1000, out hRequest, IntPtr.Zero));
            Marshal.FreeHGlobal(native);
            // After both directions are flushed, a read returns no bytes.
            Assert.Equal(0u, API.LanlaVanBusPassthroughFlush(hBus, API.PassthroughFlushFlags.FlushIn | API.PassthroughFlushFlags.FlushOut));
            Assert.Equal(0u, API.LanlaVanBusPassthroughReadWait(hBus, Prio, buffer, 4, out count, 1000));
            Assert.Equal(0u, count);
            Assert.Equal(0u, API.LanlaVanBusPassthroughLeave(hBus));
        }

        [Fact]
        public void ReadFileFromDrive()
        {
            // A unique temporary folder is used as the drive directory, and LANLAVAN_DRIVE_DIR is
            // set to it before the node is opened.
            string dir = Path.Combine(Path.GetTempPath(), "lanlavan-drive-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var content = new byte[10000];
            // A fixed seed gives the same 10000 bytes on every run.
            new Random(1).NextBytes(content);
            File.WriteAllBytes(Path.Combine(dir, "trace.bin"), content);
            Environment.SetEnvironmentVariable("LANLAVAN_DRIVE_DIR", dir);
            string local = Path.Combine(dir, "copy.bin");
            IntPtr hBus;
            IntPtr hNode = OpenNode(out hBus);
            API.LanlaVanSubscribeNotification(Notify, IntPtr.Zero);

            // A size of 0 copies the whole file, while 100 truncates the copy to 100 bytes;
            // NoNotify leaves Notes empty and CompletionNotify adds exactly one entry.
            Assert.Equal(0u, API.LanlaVanNodeReadFileWaitW(hNode, Prio, "trace.bin", local, 0, 1000, API.NotificationFlags.NoNotify));
            Assert.Equal(content, File.ReadAllBytes(local));
            Assert.Empty(Notes);
            Assert.Equal(0u, API.LanlaVanNodeReadFileWaitW(hNode, Prio, "trace.bin", local, 100, 1000, API.NotificationFlags.CompletionNotify));
            Assert.Equal(100, File.ReadAllBytes(local).Length);
            Assert.Equal(API.NotificationCode.RequestComplete, Assert.Single(Notes).Item1);
            // A missing drive file gives FileDoesNotExist, and a local path in a folder that does
            // not exist gives OSAPIError.
            Assert.Equal(Result.LanlaVan.FileDoesNotExist, API.LanlaVanNodeReadFileWaitW(hNode, Prio, "missing.bin", local, 0, 1000, API.NotificationFlags.NoNotify));
            Assert.Equal(Result.Generic.OSAPIError, API.LanlaVanNodeReadFileWaitW(hNode, Prio, "trace.bin", Path.Combine(dir, "no", "such"), 0, 1000, API.NotificationFlags.NoNotify));

            Notes.Clear();
            IntPtr hRequest;
            Assert.Equal(Result.Success.Pending, API.LanlaVanNodeReadFileAsyncW(hNode, Prio, "trace.bin", local, 0, out hRequest, IntPtr.Zero, API.NotificationFlags.PartialNotify | API.NotificationFlags.CompletionNotify));
            // With partial and completion notification the 10000-byte read yields four notes:
            // progress first and completion last, which carries the request handle and the
            // IntPtr.Zero context passed to the call.
            Assert.Equal(4, Notes.Count);
            Assert.Equal(API.NotificationCode.RequestProgress, Notes[0].Item1);
            Assert.Equal(Tuple.Create(API.NotificationCode.RequestComplete, hRequest, IntPtr.Zero), Notes[3]);
            API.RequestArgs.FileIO args;
            Assert.Equal(0u, API.LanlaVanRequestGetArgs(hRequest, out args));
            Assert.Equal(Tuple.Create(hNode, "trace.bin", local), Tuple.Create(args.hNode, args.driveFilePath, args.localFilePath));
            Assert.Equal(content, File.ReadAllBytes(local));
            Directory.Delete(dir, true);
        }
    }
}
