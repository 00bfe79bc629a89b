/*
 * Exercises parameter values and descriptions through the native API. It covers typed setters and
 * getters on standalone parameter handles, their text forms, how the Param wrapper owns handles,
 * and reads and writes of parameter lists on a SIM node, including the completion code the drive
 * table gives each parameter. Handles come from NewParam or, for Param objects, through Keep, and
 * Text returns a handle's value as a string. Every call's return code and string is compared
 * exactly.
 */
using System;
using System.Runtime.CompilerServices;
using System.Text;
using LanlaVan;
using RENLAVO;
using Xunit;

namespace LanlaVan.Tests
{
    public class ParamTests : NativeTest
    {
        [Fact]
        public void ParameterValues()
        {
            IntPtr hParam = NewParam(Param.Type.UInt16, 2, 0);
            uint number, index, type, size, dword;
            Assert.Equal(0u, API.LanlaVanParamGetId(hParam, out number, out index));
            Assert.Equal(2u, number);
            Assert.Equal(0u, API.LanlaVanParamSetValueUInt16(hParam, 1200));
            Assert.Equal(0u, API.LanlaVanParamGetType(hParam, out type));
            Assert.Equal((uint)Param.Type.UInt16, type);
            Assert.Equal(0u, API.LanlaVanParamGetSize(hParam, out size));
            // A UInt16 value occupies 2 bytes.
            Assert.Equal(2u, size);
            short wrong;
            // Typed accessors require the exact type, so even the similar Int16 getter and Word
            // setter are refused with WrongDataType.
            Assert.Equal(Result.LanlaVan.WrongDataType, API.LanlaVanParamGetValueInt16(hParam, out wrong));
            Assert.Equal(Result.LanlaVan.WrongDataType, API.LanlaVanParamSetValueWord(hParam, 1));
            // The AsDWord accessors convert instead, so 1200 reads back as a DWord.
            Assert.Equal(0u, API.LanlaVanParamGetValueAsDWord(hParam, out dword));
            Assert.Equal(1200u, dword);
            // SetValueAsDWord also changes the type: 0xFFFFFFFF stored as Int8 reads back as -1.
            Assert.Equal(0u, API.LanlaVanParamSetValueAsDWord(hParam, 0xFFFFFFFF, Param.Type.Int8));
            Assert.Equal("-1", Text(hParam));
            Assert.Equal(0u, API.LanlaVanParamGetCompletionCode(hParam, out dword));
            Assert.Equal(0u, dword);
            Assert.Equal(0u, API.LanlaVanParamRelease(hParam));
            // A released handle is unknown to the library, so later calls return BadParameter.
            Assert.Equal(Result.Generic.BadParameter, API.LanlaVanParamGetType(hParam, out type));

            IntPtr hTime = NewParam(Param.Type.TimeOfDayWithoutDate);
            var time = new Time { hour = 13, minute = 5, second = 9, milliseconds = 250 };
            // The time is passed by ref, but its hour is unchanged afterwards.
            Assert.Equal(0u, API.LanlaVanParamSetValueTime(hTime, ref time));
            Assert.Equal(13, time.hour);
            Time back;
            Assert.Equal(0u, API.LanlaVanParamGetValueTime(hTime, out back));
            Assert.Equal(13, back.hour);
            // Time text uses two digits each for hours, minutes and seconds, and three for
            // milliseconds.
            Assert.Equal("13:05:09.250", Text(hTime));
            DateTimeStruct dateTime;
            // A time without date is not a date-time value, so the DateTime getter refuses it.
            Assert.Equal(Result.LanlaVan.WrongDataType, API.LanlaVanParamGetValueDateTime(hTime, out dateTime));
        }

        [Fact]
        public void ParameterValueText()
        {
            IntPtr h;
            h = NewParam(Param.Type.Boolean);
            API.LanlaVanParamSetValueBool(h, true);
            Assert.Equal("True", Text(h));
            h = NewParam(Param.Type.Int32);
            API.LanlaVanParamSetValueInt32(h, -70000);
            Assert.Equal("-70000", Text(h));
            h = NewParam(Param.Type.Int16);
            API.LanlaVanParamSetValueInt16(h, -300);
            Assert.Equal("-300", Text(h));
            h = NewParam(Param.Type.Byte);
            API.LanlaVanParamSetValueByte(h, 200);
            Assert.Equal("200", Text(h));
            h = NewParam(Param.Type.Float);
            API.LanlaVanParamSetValueFloat(h, 2.5f);
            // Float text is compared with the current culture's form of 2.5, not with a fixed
            // string.
            Assert.Equal(2.5f.ToString(), Text(h));
            h = NewParam(Param.Type.NormValueN4);
            API.LanlaVanParamSetValueN4(h, 0x40000000);
            // Norm values and bit sequences print in plain decimal: 0x40000000 is 1073741824, and
            // 0x8001 below is 32769.
            Assert.Equal("1073741824", Text(h));
            h = NewParam(Param.Type.BitSequenceV2);
            API.LanlaVanParamSetValueV2(h, 0x8001);
            Assert.Equal("32769", Text(h));
            h = NewParam(Param.Type.Text);
            API.LanlaVanParamSetValueText(h, "Grüße");
            Assert.Equal("Grüße", Text(h));
            // Five characters do not fit a capacity of 3, so the call returns Overflow.
            Assert.Equal(Result.Generic.Overflow, API.LanlaVanParamGetValueText(h, new StringBuilder(3)));
            h = NewParam(Param.Type.Bytes);
            API.LanlaVanParamSetValueBytes(h, new byte[] { 1, 10, 255 });
            // Each byte prints as 0x and lower-case hex without padding, followed by a space,
            // including after the last byte.
            Assert.Equal("0x1 0xa 0xff ", Text(h));
            h = NewParam(Param.Type.TimeDiffWithDate);
            API.LanlaVanParamSetValueTimeDiff(h, 86400, 3);
            // The text equals 3 × 86,400,000 + 86,400 = 259,286,400, which matches the 3 counting
            // days and the 86400 being added as milliseconds.
            Assert.Equal("259286400", Text(h));

            h = NewParam(Param.Type.TimeOfDayWithDate);
            var dateTime = new DateTimeStruct();
            dateTime.date = new Date { year = 2026, month = 12, day = 14 };
            // The hour goes in as 13 << 4, which is 208, and the text shows 13, so this date-time
            // value keeps the hour four bits up.
            dateTime.time = new Time { hour = 13 << 4, minute = 5, second = 9, milliseconds = 250 };
            Assert.Equal(0u, API.LanlaVanParamSetValueDateTime(h, ref dateTime));
            Assert.Equal("2026-12-14 13:05:09.250", Text(h));
            Time time;
            Date date;
            // This overload returns both the time and the date part.
            Assert.Equal(0u, API.LanlaVanParamGetValueTime(h, out time, out date));
            Assert.Equal(2026, date.year);

            h = NewParam(Param.Type.Invalid);
            string value;
            Assert.Equal(Result.Generic.NotSupported, API.LanlaVanParamGetValue(h, out value));
            // On NotSupported, the out string is empty rather than null.
            Assert.Equal("", value);
            Assert.Equal(Result.Generic.BadParameter, API.LanlaVanParamGetValue(IntPtr.Zero, out value));
        }

        /// <summary>
        /// Makes a Param that wraps the given handle and one that allocates its own, and drops both.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static IntPtr Dropped(IntPtr wrapped)
        {
            // NoInlining keeps both objects local to this frame, so they are unreachable once it
            // returns and GC.Collect in ParamClass can finalize them. Only the raw handle of the
            // Param that allocated its own handle leaves the method.
            new Param(wrapped);
            return new Param(2, 0).HParam;
        }

        [Fact]
        public void ParamClass()
        {
            // The three-argument constructor makes a DWord parameter, so the DWord getter reads
            // 700 and the uint SetValue works.
            var param = new Param(2, 0, 700);
            uint value, number, index;
            Assert.Equal(0u, API.LanlaVanParamGetValueDWord(param.HParam, out value));
            Assert.Equal(700u, value);
            param.SetValue(701u);
            Assert.Equal("701", Text(param.HParam));
            param.SetId(3, 1);
            API.LanlaVanParamGetId(param.HParam, out number, out index);
            Assert.Equal(3u, number);
            Assert.Equal(1u, index);

            // The other SetValue overloads hit a type mismatch, and Param turns the WrongDataType
            // code into a LanlaVanException.
            var e = Assert.Throws<LanlaVanException>(() => param.SetValue((ushort)1));
            Assert.Equal(Result.LanlaVan.WrongDataType, e.ErrCode);
            Assert.Throws<LanlaVanException>(() => param.SetValue(1.5f));
            Assert.Throws<LanlaVanException>(() => param.SetValue("text"));
            Assert.Throws<LanlaVanException>(() => param.SetValue(new byte[] { 1 }));

            // Wrapping an existing Bytes handle lets the byte-array overload succeed.
            var bytes = new Param(NewParam(Param.Type.Bytes));
            bytes.SetValue(new byte[] { 3, 4 });
            Assert.Equal("0x3 0x4 ", Text(bytes.HParam));
            var empty = new Param();
            API.LanlaVanParamGetId(empty.HParam, out number, out index);
            Assert.Equal(0u, number);

            IntPtr wrapped = NewParam(Param.Type.Word);
            IntPtr owned = Dropped(wrapped);
            GC.Collect();
            GC.WaitForPendingFinalizers();
            uint type;
            // After collection, the handle the Param allocated is freed, while the handle it only
            // wrapped stays valid.
            Assert.Equal(Result.Generic.BadParameter, API.LanlaVanParamGetType(owned, out type));
            Assert.Equal(0u, API.LanlaVanParamGetType(wrapped, out type));

            API.LanlaVanTerminate();
            // The constructor allocates through the native API, so after Terminate it throws with
            // InvalidState.
            e = Assert.Throws<LanlaVanException>(() => new Param(2, 0));
            Assert.Equal(Result.Generic.InvalidState, e.ErrCode);
        }

        [Fact]
        public void WriteAndReadOnNode()
        {
            IntPtr hBus;
            IntPtr hNode = OpenNode(out hBus);
            var speed = new Param(2, 0, 1200);
            IntPtr h = Keep(speed);
            Assert.Equal(0u, API.LanlaVanNodeWriteParamWait(hNode, API.RequestPriority.PriorityDefault, ref h, 1, 1000));
            Assert.Equal(0u, API.LanlaVanNodeClose(hNode));
            // The written value survives closing and reopening the node.
            Assert.Equal(0u, API.LanlaVanNodeOpen(hBus, "1", out hNode));

            var read = new IntPtr[] { Keep(new Param(2, 0)), NewParam(Param.Type.Float, 4), NewParam(Param.Type.DWord, 1) };
            // The overall result is WrongDataType from the third handle, yet the first two are
            // filled: parameter 2 reads into a DWord and parameter 4 into a Float.
            Assert.Equal(Result.LanlaVan.WrongDataType, API.LanlaVanNodeReadParamWait(hNode, API.RequestPriority.PriorityDefault, ref read[0], 3, 1000));
            Assert.Equal("1200", Text(read[0]));
            Assert.Equal(50.0f.ToString(), Text(read[1]));
            uint code;
            API.LanlaVanParamGetCompletionCode(read[2], out code);
            Assert.Equal(Result.LanlaVan.WrongDataType, code);

            IntPtr hRequest;
            // Asynchronous reads take the same first element and count, and the request's
            // arguments list the node and exactly those two handles.
            Assert.Equal(Result.Success.Pending, API.LanlaVanNodeReadParamAsync(hNode, API.RequestPriority.PriorityDefault, ref read[0], 2, out hRequest, IntPtr.Zero));
            API.RequestArgs.ParamIO args;
            Assert.Equal(0u, API.LanlaVanRequestGetArgs(hRequest, out args));
            Assert.Equal(hNode, args.hNode);
            Assert.Equal(new[] { read[0], read[1] }, args.hParamList);
            var request = new Request(hRequest);
            Assert.Equal(Request.Type.ParamRead, request.GetRequestType());
            Assert.Equal(0u, request.GetCompletionCode());

            speed.SetValue(1501u);
            Assert.Equal(Result.Success.Pending, API.LanlaVanNodeWriteParamAsync(hNode, API.RequestPriority.PriorityDefault, ref h, 1, out hRequest, IntPtr.Zero));
            // 1501 is above parameter 2's upper limit of 1500, so the request completes with
            // OutOfBounds. A zero node handle fails at once with BadParameter instead of returning
            // Pending.
            Assert.Equal(Result.LanlaVan.OutOfBounds, new Request(hRequest).GetCompletionCode());
            Assert.Equal(Result.Generic.BadParameter, API.LanlaVanNodeWriteParamAsync(IntPtr.Zero, API.RequestPriority.PriorityDefault, ref h, 1, out hRequest, IntPtr.Zero));
            API.LanlaVanBusClose(hBus);
            Assert.Equal(Result.Generic.InvalidState, API.LanlaVanNodeReadParamWait(hNode, API.RequestPriority.PriorityDefault, ref h, 1, 1000));
        }

        [Fact]
        public void DriveTableRules()
        {
            IntPtr hBus;
            IntPtr hNode = OpenNode(out hBus);
            var preset = NewParam(Param.Type.Byte, 5, 3);
            API.LanlaVanParamSetValueByte(preset, 100);
            // One handle per drive-table rule, matched by position with the expected codes below.
            var handles = new IntPtr[]
            {
                Keep(new Param(99, 0, 1)),
                Keep(new Param(2, 1, 1)),
                Keep(new Param(5, 4, 1)),
                Keep(new Param(1, 0, 1)),
                Keep(new Param(2, 0, 1501)),
                Keep(new Param(3, 0, unchecked((uint)-1001))),
                NewParam(Param.Type.Float, 2),
                preset,
                Keep(new Param(3, 0, unchecked((uint)-1000))),
            };
            // In order: unknown number 99; index 1 on the non-array parameter 2; index 4 past
            // parameter 5; read-only parameter 1; 1501 above 1500; -1001 below the lower limit of
            // parameter 3; a Float for parameter 2. The last two are accepted: byte 100 at index 3
            // of parameter 5, and -1000.
            var expected = new[]
            {
                Result.LanlaVan.InvalidParamNumber, Result.LanlaVan.ParamNotAnArray, Result.LanlaVan.ParamIndexCorrupted,
                Result.LanlaVan.ParamCannotBeChanged, Result.LanlaVan.OutOfBounds, Result.LanlaVan.OutOfBounds,
                Result.LanlaVan.WrongDataType, 0u, 0u,
            };
            // The call returns the first failing code, InvalidParamNumber, but still processes
            // every element, so the later valid writes take effect, as the reads below show.
            Assert.Equal(Result.LanlaVan.InvalidParamNumber, API.LanlaVanNodeWriteParamWait(hNode, API.RequestPriority.PriorityDefault, ref handles[0], (uint)handles.Length, 1000));
            for (int i = 0; i < handles.Length; i++)
            {
                uint code;
                API.LanlaVanParamGetCompletionCode(handles[i], out code);
                Assert.Equal(expected[i], code);
            }

            var read = new[] { NewParam(Param.Type.DWord, 5, 3), NewParam(Param.Type.DWord, 3), NewParam(Param.Type.Text, 1), NewParam(Param.Type.TimeOfDayWithoutDate, 6), NewParam(Param.Type.Bytes, 7) };
            // Reading back confirms the accepted writes, and shows that parameter 1 holds text,
            // parameter 6 a time of day and parameter 7 bytes.
            Assert.Equal(0u, API.LanlaVanNodeReadParamWait(hNode, API.RequestPriority.PriorityDefault, ref read[0], 5, 1000));
            Assert.Equal("100", Text(read[0]));
            Assert.Equal("-1000", Text(read[1]));
            Assert.Equal("SIM drive", Text(read[2]));
            Assert.Equal("06:30:00.000", Text(read[3]));
            Assert.Equal("0x1 0x2 ", Text(read[4]));

            API.LanlaVanParamSetValueBytes(read[4], new byte[] { 9 });
            Assert.Equal(0u, API.LanlaVanNodeWriteParamWait(hNode, API.RequestPriority.PriorityDefault, ref read[4], 1, 1000));
            IntPtr hOther;
            Assert.Equal(0u, API.LanlaVanNodeOpen(hBus, "2", out hOther));
            // Node 2 still holds bytes 1 and 2, so writing parameter 7 on node 1 did not reach it.
            Assert.Equal(0u, API.LanlaVanNodeReadParamWait(hOther, API.RequestPriority.PriorityDefault, ref read[4], 1, 1000));
            Assert.Equal("0x1 0x2 ", Text(read[4]));
        }

        [Fact]
        public void ParameterDescriptions()
        {
            IntPtr hBus;
            IntPtr hNode = OpenNode(out hBus);
            uint obtained, value;
            IntPtr hInfo;
            // ParamInfoAll asks for every attribute, and obtained reports the mask that was
            // actually filled.
            Assert.Equal(0u, API.LanlaVanNodeReadParamInfoWait(hNode, API.RequestPriority.PriorityDefault, 2, 0, API.ParamInfoAttributeMask.ParamInfoAll, out obtained, out hInfo, 1000));
            Assert.Equal((uint)API.ParamInfoAttributeMask.ParamInfoAll, obtained);
            API.ParamInfoAttributeMask mask;
            Assert.Equal(0u, API.LanlaVanParamInfoGetInfoMask(hInfo, out mask));
            Assert.Equal(API.ParamInfoAttributeMask.ParamInfoAll, mask);
            Param.Type type;
            ushort flags, elements;
            Assert.Equal(0u, API.LanlaVanParamInfoGetBasicInfo(hInfo, out type, out flags));
            Assert.Equal(Param.Type.UInt16, type);
            Assert.Equal(0, flags);
            Assert.Equal(0u, API.LanlaVanParamInfoGetNoOfElements(hInfo, out elements));
            Assert.Equal(1, elements);
            sbyte conversion;
            Param.PhysicalSize unit;
            Assert.Equal(0u, API.LanlaVanParamInfoGetSizeAndUnits(hInfo, out conversion, out unit));
            Assert.Equal(Param.PhysicalSize.Speed, unit);
            var text = Builder();
            Assert.Equal(0u, API.LanlaVanParamInfoGetName(hInfo, text));
            Assert.Equal("Motor speed", text.ToString());
            Assert.Equal(0u, API.LanlaVanParamInfoGetDescription(hInfo, text));
            Assert.NotEmpty(text.ToString());
            Assert.Equal(Result.Generic.Overflow, API.LanlaVanParamInfoGetName(hInfo, new StringBuilder(4)));
            Assert.Equal(0u, API.LanlaVanParamInfoGetLowerLimit(hInfo, out value));
            Assert.Equal(0u, value);
            Assert.Equal(0u, API.LanlaVanParamInfoGetUpperLimit(hInfo, out value));
            Assert.Equal(1500u, value);
            Assert.Equal(0u, API.LanlaVanParamInfoGetExtraInfo(hInfo, out value));
            Assert.Equal(0u, value);
            var bytes = new byte[8];
            // The default value is copied into the buffer, and value receives its length: 2 bytes
            // for a UInt16.
            Assert.Equal(0u, API.LanlaVanParamInfoGetDefaultValue(hInfo, bytes, (uint)bytes.Length, out value));
            Assert.Equal(2u, value);
            Assert.Equal(0u, API.LanlaVanParamInfoRelease(hInfo));
            // Release frees the description, and releasing it again gives BadParameter.
            Assert.Equal(Result.Generic.BadParameter, API.LanlaVanParamInfoRelease(hInfo));

            Assert.Equal(0u, API.LanlaVanNodeReadParamInfoWait(hNode, API.RequestPriority.PriorityDefault, 5, 0, API.ParamInfoAttributeMask.ParamInfoName | API.ParamInfoAttributeMask.ParamInfoBasic | API.ParamInfoAttributeMask.ParamInfoLowerLimit, out obtained, out hInfo, 1000));
            API.LanlaVanParamInfoGetBasicInfo(hInfo, out type, out flags);
            Assert.Equal(2, flags);
            // Attributes left out of the requested mask are not filled, so their getters return
            // DescriptionElementNotAvailable.
            Assert.Equal(Result.LanlaVan.DescriptionElementNotAvailable, API.LanlaVanParamInfoGetUpperLimit(hInfo, out value));
            Assert.Equal(Result.LanlaVan.DescriptionElementNotAvailable, API.LanlaVanParamInfoGetDescription(hInfo, text));
            Assert.Equal(Result.LanlaVan.InvalidParamNumber, API.LanlaVanNodeReadParamInfoWait(hNode, API.RequestPriority.PriorityDefault, 8, 0, API.ParamInfoAttributeMask.ParamInfoAll, out obtained, out hInfo, 1000));
            // An unknown parameter fails the read and leaves the info handle zero.
            Assert.Equal(IntPtr.Zero, hInfo);

            IntPtr hRequest;
            Assert.Equal(Result.Success.Pending, API.LanlaVanNodeReadParamInfoAsync(hNode, API.RequestPriority.PriorityDefault, 1, 0, API.ParamInfoAttributeMask.ParamInfoBasic, out hRequest, IntPtr.Zero));
            API.RequestArgs.ParamInfo args;
            // For an asynchronous read, the description handle, parameter number and obtained mask
            // all come from the request's arguments.
            Assert.Equal(0u, API.LanlaVanRequestGetArgs<API.RequestArgs.ParamInfo>(hRequest, out args));
            Assert.Equal(1u, args.paramNumber);
            Assert.Equal(API.ParamInfoAttributeMask.ParamInfoBasic, args.paramAttributeMaskObtained);
            API.LanlaVanParamInfoGetBasicInfo(args.hParamInfo, out type, out flags);
            Assert.Equal(Param.Type.Text, type);
            Assert.Equal(1, flags);

            Assert.Equal(Result.Success.Pending, API.LanlaVanNodeReadParamInfoAsync2(hNode, API.RequestPriority.PriorityDefault, 9, 0, API.ParamInfoAttributeMask.ParamInfoAll, out hInfo, out hRequest, IntPtr.Zero));
            // Async2 returns the info handle at once; for the unknown parameter 9 it stays zero,
            // and the request's completion code carries InvalidParamNumber.
            Assert.Equal(IntPtr.Zero, hInfo);
            Assert.Equal(Result.LanlaVan.InvalidParamNumber, new Request(hRequest).GetCompletionCode());
            Assert.Equal(Result.Success.Pending, API.LanlaVanNodeReadParamInfoAsync2(hNode, API.RequestPriority.PriorityDefault, 4, 0, API.ParamInfoAttributeMask.ParamInfoUpperLimit, out hInfo, out hRequest, IntPtr.Zero));
            Assert.Equal(0u, API.LanlaVanParamInfoGetUpperLimit(hInfo, out value));
            Assert.Equal(0u, value);
        }
    }
}
