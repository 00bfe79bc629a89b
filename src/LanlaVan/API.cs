/*
 * Exposes a native bus library to managed code as one static class: stdcall P/Invoke entry points
 * with UTF-16 strings, plus small managed overloads that fill in buffer sizes, build fixed-size
 * address structs, shift the hour field of time values and turn parameter values or request
 * arguments into managed objects. Handles for buses, nodes, parameters, parameter info and
 * requests come back as IntPtr out values, which the caller passes into later calls. The class
 * keeps no state of its own. Every status comes back as a uint, and the managed code here treats 0
 * as success. The nested structs, classes and enums must match the native memory layout field for
 * field, because they are copied to and from native memory as raw blocks.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using RENLAVO;


namespace LanlaVan
{
    /// <summary>
    /// Holds only static members, so it is never instantiated for state. Every extern names the
    /// same DLL with CharSet.Unicode and StdCall, so string arguments go out as UTF-16 pointers and
    /// StringBuilder buffers are counted in characters, not bytes.
    /// </summary>
    public class API
    {
        /** 
        LanlaVan API Function Declarations
        */
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanInitialize();
        /// <summary>
        /// The policy flags are passed by value as a 32-bit unsigned value, since GlobalPolicy is
        /// declared over uint.
        /// </summary>
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanInitializeEx(GlobalPolicy policy);
        /// <summary>
        /// Returns the raw uint rather than GlobalPolicy, so callers cast it to compare against
        /// MemAccessBuffered or MemAccessDirect.
        /// </summary>
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanGetMemoryPolicy();
        /// <summary>
        /// With no MarshalAs, the bool return is read as a 4-byte Win32 BOOL, where any nonzero
        /// value is true.
        /// </summary>
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern bool LanlaVanIsInitialized();
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanTerminate();
        /// <summary>
        /// Takes a raw window handle. The IWin32Window overload below is the managed form and
        /// forwards its Handle here.
        /// </summary>
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanShowConfigurationUI(IntPtr hwndParent, UIFlags uiFlags, out UIResult uiResult);
        /// <summary>
        /// Returns a LogLevel instead of a status code, so the uint status checks used elsewhere do
        /// not apply to these three log calls.
        /// </summary>
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern LogLevel LanlaVanLogSetLevel(LogLevel logLevel);
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern LogLevel LanlaVanLogStop();
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern LogLevel LanlaVanLogGetLevel();
        /// <summary>
        /// ref passes a pointer to the caller's LocaleInfo, whose only field is a 16-bit language
        /// id.
        /// </summary>
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanSetLocale(ref LocaleInfo localeInfo);
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanGetLocale(out LocaleInfo localeInfo);
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanGetVersionInfo(out VersionInfo versionInfo);
        /// <summary>
        /// The size argument is the builder's room in characters. The overload taking only a
        /// StringBuilder supplies its Capacity.
        /// </summary>
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanGetCopyrightInfo(StringBuilder copyright, uint size);
        /// <summary>
        /// Context is passed on as it is, so unsubscribing with the same pointer finds the
        /// subscription.
        /// </summary>
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanSubscribeNotification(LanlaVanNotificationFn notifyFunction, IntPtr context);
        /// <summary>
        /// The delegate is turned into a native function pointer for each call. The marshaler keeps
        /// the delegate alive only for the duration of the call, so the caller must hold a
        /// reference to it as long as it stays subscribed, or the native side may call into a
        /// collected thunk.
        /// </summary>
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanUnsubscribeNotification(LanlaVanNotificationFn notifyFunction, IntPtr context);
        /// <summary>
        /// Walks buses by index, writing one bus id string per call into busId. The overload
        /// without size passes busId.Capacity.
        /// </summary>
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanEnumerateBuses(uint index, StringBuilder busId, uint size);
        /// <summary>
        /// Unlike most counters here this uses ref, so the caller must assign busCount before the
        /// call.
        /// </summary>
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanGetBusCount(ref uint busCount);
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanRefreshPluginList();
        /// <summary>
        /// ref marshals the BusPluginDesc in both directions, copying its six fixed 260-character
        /// strings each way.
        /// </summary>
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanEnumeratePlugins(uint index, ref BusPluginDesc busPluginDesc);
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanGetPluginCount(out uint pluginCount);
        /// <summary>
        /// Turns a bus id string into a bus handle. That handle is the first argument of every
        /// LanlaVanBus* call below.
        /// </summary>
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanBusGetHandle(string busId, out IntPtr hBus);
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanBusReleaseHandle(IntPtr hBus);
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanBusOpen(IntPtr hBus);
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanBusClose(IntPtr hBus);
        /// <summary>
        /// Blocking form: waits up to timeoutMs, where the Timeout enum gives 0 and 0xFFFFFFFF
        /// (Infinite) as the named extremes. An enum value must be cast to uint to be passed here.
        /// </summary>
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanBusRefreshNodeListWait(IntPtr hBus, RequestPriority priority, uint timeoutMs);
        /// <summary>
        /// Non-blocking form: returns at once with a request handle that the LanlaVanRequest*
        /// functions take. requestContext is an opaque pointer that is passed through unchanged.
        /// </summary>
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanBusRefreshNodeListAsync(IntPtr hBus, RequestPriority priority, out IntPtr hRequest, IntPtr requestContext);
        /// <summary>
        /// Fills nodeAddress with the address string of the node at index. The three-argument
        /// overload below takes the size from the builder's Capacity.
        /// </summary>
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanBusEnumerateNodes(IntPtr hBus, uint index, StringBuilder nodeAddress, uint size);
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanBusGetNodeCount(IntPtr hBus, out uint nodeCount);
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanBusGetNodeListSize(IntPtr hBus, out uint numNodes);
        /// <summary>
        /// The node is named by a NodeAddress struct, passed by pointer. With no MarshalAs, the out
        /// bool is marshaled as a 4-byte BOOL.
        /// </summary>
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanBusCheckNodeConnectionWait(IntPtr hBus, RequestPriority priority, ref NodeAddress nodeAddress, out bool isConnected, uint timeoutMs);
        /// <summary>
        /// The request writes isConnected when it completes, after the call may have returned, so
        /// it must point at memory that lives until then.
        /// </summary>
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanBusCheckNodeConnectionAsync(IntPtr hBus, RequestPriority priority, ref NodeAddress nodeAddress, IntPtr isConnected, out IntPtr hRequest, IntPtr requestContext);
        /// <summary>
        /// busId and sizeInChars may be null and 0. The two-argument overload below does exactly
        /// that to ask only for the plugin description.
        /// </summary>
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanBusGetDescription(IntPtr hBus, out BusPluginDesc busPluginDesc, StringBuilder busId, uint sizeInChars);
        /// <summary>
        /// Whole configuration as one string. The Attribute calls below read, set and reset single
        /// named entries instead.
        /// </summary>
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanBusSetConfiguration(IntPtr hBus, string configString);
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanBusGetConfiguration(IntPtr hBus, StringBuilder configString, uint size);
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanBusResetConfiguration(IntPtr hBus);
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanBusSetConfigurationAttribute(IntPtr hBus, string configParamName, string configParamValue);
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanBusGetConfigurationAttribute(IntPtr hBus, string configParamName, StringBuilder configParamValue, uint size);
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanBusGetTransferableConfiguration(IntPtr hBus, StringBuilder configString, uint size);
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanBusResetConfigurationAttribute(IntPtr hBus, string configParamName);
        /// <summary>
        /// Like the global configuration dialog, but bound to one bus and given a default
        /// configuration string for the dialog.
        /// </summary>
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanBusShowConfigurationUI(IntPtr hBus, IntPtr hwndParent, UIFlags uiFlags, out UIResult uiResult, string defaultConfigurationString);
        /// <summary>
        /// FlushIn and FlushOut can be combined, giving 3 to flush both directions.
        /// </summary>
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanBusPassthroughFlush(IntPtr hBus, PassthroughFlushFlags flags);
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanBusPassthroughEnter(IntPtr hBus);
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanBusPassthroughLeave(IntPtr hBus);
        /// <summary>
        /// The byte[] is pinned only for the call, and the native side may fill up to size bytes.
        /// Keep size no larger than buffer.Length, or the write runs past the array.
        /// </summary>
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanBusPassthroughReadWait(IntPtr hBus, RequestPriority priority, byte[] buffer, uint size, out uint bytesRead, uint timeoutMs);
        /// <summary>
        /// The buffer and the byte count of the async forms are used until the request completes,
        /// after the call may have returned, so they must point at memory that lives until then.
        /// </summary>
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanBusPassthroughReadAsync(IntPtr hBus, RequestPriority priority, IntPtr buffer, uint size, IntPtr bytesRead, uint timeoutMs, out IntPtr hRequest, IntPtr requestContext);
        /// <summary>
        /// Sends size bytes from the pinned array and reports in bytesWritten how many bytes were
        /// actually taken.
        /// </summary>
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanBusPassthroughWriteWait(IntPtr hBus, RequestPriority priority, byte[] buffer, uint size, out uint bytesWritten, uint timeoutMs);
        /// <summary>
        /// Same as the read form: buffer and bytesWritten are raw pointers, so the caller must keep
        /// that memory fixed until the request finishes.
        /// </summary>
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanBusPassthroughWriteAsync(IntPtr hBus, RequestPriority priority, IntPtr buffer, uint size, IntPtr bytesWritten, uint timeoutMs, out IntPtr hRequest, IntPtr requestContext);
        /// <summary>
        /// The bus-level subscription: the same delegate lifetime rule as the global subscribe
        /// applies, and the unsubscribe needs the same delegate and context.
        /// </summary>
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanBusSubscribeNotification(IntPtr hBus, LanlaVanNotificationFn pfnNotify, IntPtr context);
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanBusUnsubscribeNotification(IntPtr hBus, LanlaVanNotificationFn pfnNotify, IntPtr context);
        /// <summary>
        /// Acts on every outstanding request of the bus at once. LanlaVanRequestCancel acts on a
        /// single handle.
        /// </summary>
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanBusCancelAllRequests(IntPtr hBus);
        /// <summary>
        /// The node is addressed by a 32-character NodeAddress struct. The string overload below
        /// builds that struct from a plain string.
        /// </summary>
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanNodeOpen(IntPtr hBus, ref NodeAddress nodeAddress, out IntPtr hNode);
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanNodeClose(IntPtr hNode);
        /// <summary>
        /// Reads one process-data word by index, together with an age value the native side reports
        /// for it.
        /// </summary>
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanNodeGetPCDWord(IntPtr hNode, uint pcdIndex, out uint PCDWord, out uint age);
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanNodeRefreshPCDWait(IntPtr hNode, RequestPriority priority, uint timeoutMs);
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanNodeRefreshPCDAsync(IntPtr hNode, RequestPriority priority, out IntPtr hRequest, IntPtr requestContext);
        /// <summary>
        /// The Wait form takes a timeout. The Async form returns a request handle instead.
        /// </summary>
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanNodeWriteControlWordWait(IntPtr hNode, uint pcdIndex, RequestPriority priority, uint controlWord, uint timeoutMs);
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanNodeWriteControlWordAsync(IntPtr hNode, uint pcdIndex, RequestPriority priority, uint controlWord, out IntPtr hRequest, IntPtr requestContext);
        /// <summary>
        /// ref IntPtr passes the address of the caller's handle variable as the start of a list of
        /// paramCount handles, so a single variable gives a list of one.
        /// </summary>
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanNodeReadParamWait(IntPtr hNode, RequestPriority priority, ref IntPtr hParam, uint paramCount, uint timeoutMs);
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanNodeReadParamAsync(IntPtr hNode, RequestPriority priority, ref IntPtr hParam, uint paramCount, out IntPtr hRequest, IntPtr requestContext);
        /// <summary>
        /// Only the request handle comes back. The Async2 variant below also returns the parameter
        /// info handle directly.
        /// </summary>
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanNodeReadParamInfoAsync(IntPtr hNode, RequestPriority priority, uint paramNumber, uint paramIndex, ParamInfoAttributeMask paramInfoRequestMask, out IntPtr hRequest, IntPtr requestContext);
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanNodeReadParamInfoAsync2(IntPtr hNode, RequestPriority priority, uint paramNumber, uint paramIndex, ParamInfoAttributeMask paramInfoRequestMask, out IntPtr phParamInfo, out IntPtr hRequest, IntPtr requestContext);
        /// <summary>
        /// The response mask arrives as a plain uint. Casting it to ParamInfoAttributeMask shows
        /// which requested parts were actually obtained.
        /// </summary>
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanNodeReadParamInfoWait(IntPtr hNode, RequestPriority priority, uint paramNumber, uint paramIndex, ParamInfoAttributeMask paramInfoRequestMask, out uint paramInfoResponseMask, out IntPtr hParamInfo, uint timeoutMs);
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanNodeWriteParamWait(IntPtr hNode, RequestPriority priority, ref IntPtr hParam, uint paramCount, uint timeoutMs);
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanNodeWriteParamAsync(IntPtr hNode, RequestPriority priority, ref IntPtr hParam, uint paramCount, out IntPtr hRequest, IntPtr requestContext);
        /// <summary>
        /// Copies a file from the drive path to a local path. notificationFlags chooses between no
        /// notifications, partial notifications and completion notifications.
        /// </summary>
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanNodeReadFileWaitW(IntPtr hNode, RequestPriority priority, string driveFilePath, string localFilePath, uint fileSize, uint timeoutMs, NotificationFlags notificationFlags);
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanNodeReadFileAsyncW(IntPtr hNode, RequestPriority priority, string driveFilePath, string localFilePath, uint fileSize, out IntPtr hRequest, IntPtr requestContext, NotificationFlags notificationFlags);
        /// <summary>
        /// Node-level counterparts of the bus configuration calls, taking the node handle from
        /// LanlaVanNodeOpen.
        /// </summary>
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanNodeSetConfigurationW(IntPtr hNode, string configString);
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanNodeGetConfigurationW(IntPtr hNode, StringBuilder configString, uint size);
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanNodeResetConfiguration(IntPtr hNode);
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanNodeResetConfigurationAttribute(IntPtr hNode, string configParamName);
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanNodeSetConfigurationAttribute(IntPtr hNode, string configParamName, string configParamValue);
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanNodeGetConfigurationAttributeW(IntPtr hNode, string configParamName, StringBuilder configParamValue, uint size);
        /// <summary>
        /// The mask uses the ParamInfoAttributeMask bits, so a caller can test a bit before reading
        /// the matching part with one of the getters below.
        /// </summary>
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanParamInfoGetInfoMask(IntPtr hParamInfo, out ParamInfoAttributeMask infoMask);
        /// <summary>
        /// Returns the parameter type as Param.Type plus a 16-bit flags word.
        /// </summary>
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanParamInfoGetBasicInfo(IntPtr hParamInfo, out Param.Type paramType, out ushort flags);
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanParamInfoGetNoOfElements(IntPtr hParamInfo, out ushort noOfElements);
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanParamInfoGetSizeAndUnits(IntPtr hParamInfo, out sbyte conversionIndex, out Param.PhysicalSize variableIndex);
        /// <summary>
        /// EntryPoint binds this to the W-suffixed export while the managed name drops the suffix.
        /// The overload without size passes name.Capacity.
        /// </summary>
        [DllImport("LANLAVAN.DLL", EntryPoint = "LanlaVanParamInfoGetNameW", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanParamInfoGetName(IntPtr hParamInfo, StringBuilder name, uint size);
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanParamInfoGetLowerLimit(IntPtr hParamInfo, out uint lowLimit);
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanParamInfoGetUpperLimit(IntPtr hParamInfo, out uint upperLimit);
        /// <summary>
        /// Writes at most size bytes into the pinned array and reports the true length in len.
        /// </summary>
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanParamInfoGetDefaultValue(IntPtr hParamInfo, byte[] defValue, uint size, out uint len);
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanParamInfoGetExtraInfo(IntPtr hParamInfo, out uint extra);
        /// <summary>
        /// Bound to the W-suffixed export like GetName. The two-argument overload below passes
        /// description.Capacity.
        /// </summary>
        [DllImport("LANLAVAN.DLL", EntryPoint = "LanlaVanParamInfoGetDescriptionW", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanParamInfoGetDescription(IntPtr hParamInfo, StringBuilder description, uint size);
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanParamInfoRelease(IntPtr hParamInfo);
        /// <summary>
        /// Allocates a parameter handle of the given type. SetId then chooses which parameter
        /// number and index it refers to before it is passed to the node read or write calls.
        /// </summary>
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanParamAllocate(Param.Type paramType, out IntPtr hParam);
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanParamRelease(IntPtr hParam);
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanParamSetId(IntPtr hParam, uint number, uint index);
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanParamGetId(IntPtr hParam, out uint number, out uint index);
        /// <summary>
        /// The type comes back as a raw uint. LanlaVanParamGetValue casts it to Param.Type to pick
        /// the matching getter.
        /// </summary>
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanParamGetType(IntPtr hParam, out uint type);
        /// <summary>
        /// Each parameter in a list carries its own completion code, separate from the status of
        /// the call or request that moved it.
        /// </summary>
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanParamGetCompletionCode(IntPtr hParam, out uint completionCode);
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanParamSetValueWord(IntPtr hParam, ushort value);
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanParamSetValueDWord(IntPtr hParam, uint value);
        /// <summary>
        /// The string is passed as a UTF-16 pointer because of CharSet.Unicode.
        /// </summary>
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanParamSetValueText(IntPtr hParam, string value);
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanParamSetValueBytes(IntPtr hParam, byte[] value, uint byteCount);
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanParamSetValueFloat(IntPtr hParam, float value);
        /// <summary>
        /// With no MarshalAs, a bool argument is passed as a 4-byte BOOL, either 0 or 1.
        /// </summary>
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanParamSetValueBool(IntPtr hParam, bool value);
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanParamSetValueByte(IntPtr hParam, byte value);
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanParamSetValueUInt8(IntPtr hParam, byte value);
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanParamSetValueInt8(IntPtr hParam, sbyte value);
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanParamSetValueUInt16(IntPtr hParam, ushort value);
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanParamSetValueInt16(IntPtr hParam, short value);
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanParamSetValueN2(IntPtr hParam, ushort value);
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanParamSetValueV2(IntPtr hParam, ushort value);
        /// <summary>
        /// Takes the target type explicitly, so one 32-bit value can be stored in whatever type the
        /// caller names.
        /// </summary>
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanParamSetValueAsDWord(IntPtr hParam, uint value, Param.Type type);
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanParamSetValueUInt32(IntPtr hParam, uint value);
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanParamSetValueInt32(IntPtr hParam, int value);
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanParamSetValueN4(IntPtr hParam, uint value);
        /// <summary>
        /// The public form always passes a Date by pointer. The private overload right after it
        /// takes the date as IntPtr so that the wrapper below can pass a null pointer for time-only
        /// values.
        /// </summary>
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanParamSetValueTime(IntPtr hParam, ref Time valueTime, ref Date valueDate);
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] private static extern uint LanlaVanParamSetValueTime(IntPtr hParam, ref Time valueTime, IntPtr valueDate);
        /// <summary>
        /// Date and time in one struct. This extern does not touch the hour bits; only the Time
        /// wrappers shift them.
        /// </summary>
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanParamSetValueDateTime(IntPtr hParam, ref DateTimeStruct value);
        /// <summary>
        /// A time difference is split into a 32-bit part and a 16-bit day count.
        /// </summary>
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanParamSetValueTimeDiff(IntPtr hParam, uint val, ushort valDays);
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanParamGetValueBool(IntPtr hParam, out bool value);
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanParamGetValueByte(IntPtr hParam, out byte value);
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanParamGetValueUInt8(IntPtr hParam, out byte value);
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanParamGetValueInt8(IntPtr hParam, out sbyte value);
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanParamGetValueWord(IntPtr hParam, out ushort value);
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanParamGetValueInt16(IntPtr hParam, out short value);
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanParamGetValueUInt16(IntPtr hParam, out ushort value);
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanParamGetValueV2(IntPtr hParam, out ushort value);
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanParamGetValueN2(IntPtr hParam, out ushort value);
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanParamGetValueDWord(IntPtr hParam, out uint value);
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanParamGetValueAsDWord(IntPtr hParam, out uint value);
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanParamGetValueUInt32(IntPtr hParam, out uint value);
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanParamGetValueInt32(IntPtr hParam, out int value);
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanParamGetValueN4(IntPtr hParam, out uint value);
        /// <summary>
        /// As with setting, the private IntPtr overload lets the wrapper pass a zero pointer and
        /// ask for the time alone.
        /// </summary>
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanParamGetValueTime(IntPtr hParam, out Time valueTime, out Date valueDate);
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] private static extern uint LanlaVanParamGetValueTime(IntPtr hParam, out Time valueTime, IntPtr dateMustBeZero);
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanParamGetValueDateTime(IntPtr hParam, out DateTimeStruct value);
        /// <summary>
        /// The private IntPtr overload lets a null pointer stand in for the day count.
        /// </summary>
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanParamGetValueTimeDiff(IntPtr hParam, out uint value, out ushort valDays);
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] private static extern uint LanlaVanParamGetValueTimeDiff(IntPtr hParam, out uint value, IntPtr valDaysMustBeZero);
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanParamGetSize(IntPtr hParam, out uint ssize);
        /// <summary>
        /// The size is in characters. The two-argument overload below passes value.Capacity.
        /// </summary>
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanParamGetValueText(IntPtr hParam, StringBuilder value, uint size);
        /// <summary>
        /// byteCount reports how many bytes the value holds. LanlaVanParamGetValue copies only that
        /// many bytes from its buffer.
        /// </summary>
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanParamGetValueBytes(IntPtr hParam, byte[] value, uint size, out uint byteCount);
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanParamGetValueFloat(IntPtr hParam, out float value);
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanRequestGetPending(IntPtr hRequest, out bool reqIsPending);
        /// <summary>
        /// Status is returned as the Request.Status enum. GetPending only answers whether the
        /// request is still pending.
        /// </summary>
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanRequestGetStatus(IntPtr hRequest, out Request.Status requestStatus);
        /// <summary>
        /// Internal because the raw uint is wrapped by the public overload below, which casts it to
        /// Request.Type.
        /// </summary>
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] internal static extern uint LanlaVanRequestGetType(IntPtr hRequest, out uint requestType);
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanRequestGetCompletionCode(IntPtr hRequest, out uint completionCode);
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanRequestGetProgressStatus(IntPtr hRequest, out uint progressStatus);
        /// <summary>
        /// Returns a pointer to the argument block of the request. The generic wrapper copies that
        /// block into a managed class with PtrToStructure.
        /// </summary>
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanRequestGetArgs(IntPtr hRequest, out IntPtr requestArgs);
        /// <summary>
        /// Private typed forms of the same export. The public overloads below call them and copy
        /// the results into the managed ParamIO and NodeConnected shapes.
        /// </summary>
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] private static extern uint LanlaVanRequestGetArgs(IntPtr hRequest, out RequestArgs._ParamIO paramIO);
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] private static extern uint LanlaVanRequestGetArgs(IntPtr hRequest, out RequestArgs._NodeConnected nodeConnected);
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanRequestCancel(IntPtr hRequest);
        /// <summary>
        /// Counterpart of LanlaVanRequestAddRef, which stays internal to this assembly.
        /// </summary>
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanRequestRelease(IntPtr hRequest);
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] internal static extern uint LanlaVanRequestAddRef(IntPtr hRequest);
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)] public static extern uint LanlaVanRequestWait(IntPtr hRequest, uint timeoutMs);
        /// <summary>
        /// hRequestList is a raw pointer to a block of request handles counted by requestCount.
        /// indexOfSignaledRequest reports which entry in that block ended the wait.
        /// </summary>
        [DllImport("LANLAVAN.DLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]public static extern uint LanlaVanRequestWaitMultiple(
            [MarshalAs(UnmanagedType.SysInt)]
            IntPtr hRequestList, uint requestCount, uint timeoutMs, out uint indexOfSignaledRequest);

        /** API DELEGATE FUNCTION DECLARATIONS AS LITTLE DLL WRAPPERS */
        /**
        Global API Function Declarations
        */

        public static uint LanlaVanShowConfigurationUI(System.Windows.Forms.IWin32Window parent, UIFlags uiFlags, out UIResult uiResult)
        {
            // Unwraps the managed window to its handle. A null parent throws before the native
            // call is made.
            return API.LanlaVanShowConfigurationUI(parent.Handle, uiFlags, out uiResult);
        }

        public static uint LanlaVanGetCopyrightInfo(System.Text.StringBuilder copyright)
        {
            // The size comes from Capacity, not Length, so the builder's preallocated room sets
            // the limit. A new StringBuilder() has capacity 16, so at most 16 characters can come
            // back; create it with a larger capacity first.
            return API.LanlaVanGetCopyrightInfo(copyright, (uint)copyright.Capacity);
        }

        public static uint LanlaVanEnumerateBuses(uint index, System.Text.StringBuilder busId)
        {
            // Same Capacity rule: new StringBuilder(64) gives the native side room for 64
            // characters of bus id.
            return API.LanlaVanEnumerateBuses(index, busId, (uint)busId.Capacity);
        }

        public static uint LanlaVanBusEnumerateNodes(IntPtr hBus, uint index, System.Text.StringBuilder nodeAddress)
        {
            // The node address buffer is sized from Capacity. The NodeAddress struct holds 32
            // characters, so a builder of that capacity matches it.
            return API.LanlaVanBusEnumerateNodes(hBus, index, nodeAddress, (uint)nodeAddress.Capacity);
        }

        public static uint LanlaVanBusGetDescription(IntPtr hBus, out BusPluginDesc busPluginDesc)
        {
            // Passing null with size 0 asks only for the plugin description struct and skips the
            // bus id string.
            return API.LanlaVanBusGetDescription(hBus, out busPluginDesc, null, 0);
        }

        public static uint LanlaVanBusGetConfiguration(IntPtr hBus, System.Text.StringBuilder configString)
        {
            // The configuration string is limited to the builder's Capacity in characters.
            return API.LanlaVanBusGetConfiguration(hBus, configString, (uint) configString.Capacity);
        }

        public static uint LanlaVanBusGetTransferableConfiguration(IntPtr hBus, System.Text.StringBuilder configString)
        {
            // Same Capacity-based sizing as the plain configuration read.
            return API.LanlaVanBusGetTransferableConfiguration(hBus, configString, (uint)configString.Capacity);
        }

        public static uint LanlaVanNodeOpen(IntPtr hBus, string nodeAddress, out IntPtr hNode)
        {
            // Builds the native struct in place, because LanlaVanNodeOpen wants a fixed
            // 32-character field rather than a string pointer.
            API.NodeAddress nativeAddress;
            // The string is copied into the ByValTStr field when marshaled. An address longer than
            // the field is cut to fit.
            nativeAddress.address = nodeAddress;
            return API.LanlaVanNodeOpen(hBus, ref nativeAddress, out hNode);
        }

        public static uint LanlaVanParamInfoGetName(IntPtr hParamInfo, System.Text.StringBuilder name)
        {
            // Name length is bounded by name.Capacity.
            return API.LanlaVanParamInfoGetName(hParamInfo, name, (uint)name.Capacity);
        }

        public static uint LanlaVanParamInfoGetDescription(IntPtr hParamInfo, System.Text.StringBuilder description)
        {
            // Description length is bounded by description.Capacity.
            return API.LanlaVanParamInfoGetDescription(hParamInfo, description, (uint)description.Capacity);
        }

        public static uint LanlaVanParamSetValueBytes(IntPtr hParam, byte[] value)
        {
            // The byte count is the whole array length, so every byte of value is sent. A null
            // array throws here.
            return API.LanlaVanParamSetValueBytes(hParam, value, (uint)value.Length);
        }

        public static uint LanlaVanParamSetValueTime(IntPtr hParam, ref Time valueTime)
        {
            /* Adjust the bits of hour */
            Time shiftedTime = valueTime;
            // The native side keeps the hour in the upper bits of the field, so it is moved up 4
            // bits before sending: hour 13 becomes 13 << 4 = 208. The getter below shifts it back.
            shiftedTime.hour = (ushort)(shiftedTime.hour << 4);
            // IntPtr.Zero goes to the private overload, so no date is sent with the time.
            return API.LanlaVanParamSetValueTime(hParam, ref shiftedTime, IntPtr.Zero);
        }

        public static uint LanlaVanParamGetValueTime(IntPtr hParam, out Time valueTime)
        {
            // Reads the time with a zero date pointer, so only the time part is requested.
            uint ReturnCode = API.LanlaVanParamGetValueTime(hParam, out valueTime, IntPtr.Zero);
            // The shift happens only after success, so a failed read leaves the out value exactly
            // as the native call wrote it.
            if (Result.Succeeded(ReturnCode))
            {
                // Undoes the setter's shift: a raw hour field of 208 becomes 208 >> 4 = 13.
                valueTime.hour = (ushort)(valueTime.hour >> 4);
            }
            return ReturnCode;
        }

        public static uint LanlaVanParamGetValueTimeDiff(IntPtr hParam, out uint value)
        {
            // The zero pointer leaves out the day count, so only the 32-bit part is returned.
            return API.LanlaVanParamGetValueTimeDiff(hParam, out value, IntPtr.Zero);
        }

        public static uint LanlaVanParamGetValueText(IntPtr hParam, System.Text.StringBuilder value)
        {
            // Text length is bounded by value.Capacity in characters.
            return API.LanlaVanParamGetValueText(hParam, value, (uint)value.Capacity);
        }

        /// <summary>
        /// Reads any supported parameter as a display string. It first asks for the type, then
        /// calls the getter for that type, then formats the result. The returned status is the last
        /// native status, or NotSupported for types without a case. value stays "" whenever a step
        /// fails.
        /// </summary>
        public static uint LanlaVanParamGetValue(IntPtr hParam, out string value)
        {
            // Get the type of the parameter to retrieve.
            uint type;
            // This local named Result hides the Result class for the rest of the method, which is
            // why the default case spells out LanlaVan.Result.Generic.
            uint Result = API.LanlaVanParamGetType(hParam, out type);
            Param.Type ptype = (Param.Type)type;
            // Set before any early return so the out parameter is always assigned, including when
            // the type query fails.
            value = "";

            if (Result != 0)
            {
                return Result;
            }

            // depending on the type of the parameter
            // value has to be retrieved in the right format.
            switch (ptype)
            {
                // bool.ToString gives "True" or "False".
                case Param.Type.Boolean:
                    {
                        bool value1 = new bool();
                        Result = API.LanlaVanParamGetValueBool(hParam, out value1);
                        if (Result == 0)
                            value = value1.ToString();
                        break;
                    }

                case Param.Type.Byte:
                    {
                        byte value1 = new byte();
                        Result = API.LanlaVanParamGetValueByte(hParam, out value1);
                        if (Result == 0)
                            value = value1.ToString();
                        break;
                    }

                // DWord, Word and the fixed-width integer cases below all follow the same pattern:
                // read with the typed getter and format in decimal with the current culture.
                case Param.Type.DWord:
                    {
                        uint value1 = new uint();
                        Result = API.LanlaVanParamGetValueDWord(hParam, out value1);
                        if (Result == 0)
                            value = value1.ToString();
                        break;
                    }

                case Param.Type.Word:
                    {
                        ushort value1 = new ushort();
                        Result = API.LanlaVanParamGetValueWord(hParam, out value1);
                        if (Result == 0)
                            value = value1.ToString();
                        break;
                    }

                case Param.Type.Int8:
                    {
                        sbyte value1 = new sbyte();
                        Result = API.LanlaVanParamGetValueInt8(hParam, out value1);
                        if (Result == 0)
                            value = value1.ToString();
                        break;
                    }

                case Param.Type.Int16:
                    {
                        short value1 = new short();
                        Result = API.LanlaVanParamGetValueInt16(hParam, out value1);
                        if (Result == 0)
                            value = value1.ToString();
                        break;
                    }

                case Param.Type.Int32:
                    {
                        int value1 = new int();
                        Result = API.LanlaVanParamGetValueInt32(hParam, out value1);
                        if (Result == 0)
                            value = value1.ToString();
                        break;
                    }

                case Param.Type.UInt8:
                    {
                        byte value1 = new byte();
                        Result = API.LanlaVanParamGetValueUInt8(hParam, out value1);
                        if (Result == 0)
                            value = value1.ToString();
                        break;
                    }

                case Param.Type.UInt16:
                    {
                        ushort value1 = new ushort();
                        Result = API.LanlaVanParamGetValueUInt16(hParam, out value1);
                        if (Result == 0)
                            value = value1.ToString();
                        break;
                    }

                case Param.Type.UInt32:
                    {
                        uint value1 = new uint();
                        Result = API.LanlaVanParamGetValueUInt32(hParam, out value1);
                        if (Result == 0)
                            value = value1.ToString();
                        break;
                    }

                // float.ToString uses the current culture, so 1.5 may appear as "1,5" on some
                // systems.
                case Param.Type.Float:
                    {
                        float value1 = new float();
                        Result = API.LanlaVanParamGetValueFloat(hParam, out value1);
                        if (Result == 0)
                            value = value1.ToString();
                        break;
                    }

                // Normalized values come back as raw unsigned integers and are printed unscaled.
                case Param.Type.NormValueN2:
                    {
                        ushort value1 = new ushort();
                        Result = API.LanlaVanParamGetValueN2(hParam, out value1);
                        if (Result == 0)
                            value = value1.ToString();
                        break;
                    }

                case Param.Type.NormValueN4:
                    {
                        uint value1 = new uint();
                        Result = API.LanlaVanParamGetValueN4(hParam, out value1);
                        if (Result == 0)
                            value = value1.ToString();
                        break;
                    }

                // Goes through the time wrapper, so the hour has already been shifted back before
                // formatting.
                case Param.Type.TimeOfDayWithoutDate:
                    {
                        Time value1 = new Time();
                        Result = API.LanlaVanParamGetValueTime(hParam, out value1);
                        if (Result == 0)
                            value = value1.ToString();
                        break;
                    }

                // The date-time extern does no hour adjustment, so both date types shift the
                // embedded time's hour by hand below.
                case Param.Type.TimeOfDayWithDate:
                case Param.Type.Date:
                    {
                        DateTimeStruct value1 = new DateTimeStruct();
                        Result = API.LanlaVanParamGetValueDateTime(hParam, out value1);
                        if (Result == 0)
                        {
                            // Same 4-bit shift as the time wrapper: a raw 368 becomes 23.
                            value1.time.hour = (ushort)(value1.time.hour >> 4);
                            value = value1.ToString();
                        }
                        break;
                    }

                case Param.Type.TimeDifference:
                case Param.Type.TimeDiffWithoutDate:
                // All three time-difference types are printed as one total in milliseconds.
                case Param.Type.TimeDiffWithDate:
                    {
                        // The with-date type adds a day count to the milliseconds of the day; the
                        // value is given as milliseconds in all.
                        uint value1 = new uint();
                        ushort days = 0;
                        // Only the with-date type reads the day count. The other two use the
                        // zero-pointer overload, and days stays 0.
                        if (ptype == Param.Type.TimeDiffWithDate)
                            Result = API.LanlaVanParamGetValueTimeDiff(hParam, out value1, out days);
                        else
                            Result = API.LanlaVanParamGetValueTimeDiff(hParam, out value1);
                        if (Result == 0)
                            value = (days * 86400000UL + value1).ToString();
                        break;
                    }

                case Param.Type.Text:
                    {
                        // A capacity of 1024 is passed on as the character limit for the text.
                        StringBuilder value1 = new StringBuilder(1024);
                        Result = API.LanlaVanParamGetValueText(hParam, value1);
                        if (Result == 0)
                            value = value1.ToString();
                        break;
                    }

                case Param.Type.Bytes:
                    {
                        // Fixed 1024-byte buffer. actual_size says how many bytes of it hold the
                        // value.
                        byte[] value1 = new byte[1024];
                        uint actual_size = 0;

                        // On failure the loop is skipped and value stays "".
                        Result = API.LanlaVanParamGetValueBytes(hParam, value1, (uint)value1.Length, out actual_size);
                        if (Result != 0)
                            break;

                        // Create a new array containing only the valid bytes
                        byte[] value2 = new byte[actual_size];
                        System.Array.Copy(value1, value2, (int)actual_size);

                        StringBuilder sb = new StringBuilder();

                        foreach (byte c in value2)
                        {
                            // Each byte becomes lowercase hex without zero padding and with a
                            // trailing space, so bytes {1, 171} print as "0x1 0xab ".
                            sb.Append(string.Format("0x{0} ", Convert.ToString(c, 16)));
                        }
                        value = sb.ToString();
                        break;
                    }

                // A V2 bit sequence is printed as its decimal ushort value, not as bits.
                case Param.Type.BitSequenceV2:
                    {
                        ushort value1 = new ushort();
                        Result = API.LanlaVanParamGetValueV2(hParam, out value1);
                        if (Result == 0)
                            value = value1.ToString();
                        break;
                    }

                default:
                    // Any type without a case, such as a future Param.Type value, ends here with
                    // value left as "".
                    Result = LanlaVan.Result.Generic.NotSupported;
                    break;
            }
            return Result;
        }

        // Work around: uint return type instead of enum

        public static uint LanlaVanRequestGetType(IntPtr hRequest, out Request.Type requestType)
        {
            uint reqType;
            uint Result = API.LanlaVanRequestGetType(hRequest, out reqType);
            requestType = (Request.Type)reqType;
            return Result;
        }

        /// <summary>
        /// T must be a class with a layout matching the native argument block of this request, such
        /// as one of the RequestArgs classes. The request type tells which one fits.
        /// </summary>
        public static uint LanlaVanRequestGetArgs<T>(IntPtr hRequest, out T paramInfo) where T : class
        {
            IntPtr requestArgs;
            uint Result = API.LanlaVanRequestGetArgs(hRequest, out requestArgs);
            // On failure the out value is null rather than a default object.
            if (Result != 0)
            {
                paramInfo = null;
                return Result;
            }
            // PtrToStructure builds a new T by copying the fields from the native block, so T
            // needs sequential layout and a parameterless constructor.
            paramInfo = (T)Marshal.PtrToStructure(requestArgs, typeof(T));
            return Result;
        }

        /// <summary>
        /// Reads a parameter-list request's arguments through the private typed extern, then turns
        /// the native pointer-plus-count pair into a managed IntPtr array.
        /// </summary>
        public static uint LanlaVanRequestGetArgs(IntPtr hRequest, out RequestArgs.ParamIO paramIO)
        {
            RequestArgs._ParamIO nativeParamIO;
            uint Result = API.LanlaVanRequestGetArgs(hRequest, out nativeParamIO);
            if (Result != 0)
            {
                paramIO = null;
                return Result;
            }
            paramIO = new RequestArgs.ParamIO();
            paramIO.hNode = nativeParamIO.hNode;
            // The managed array has exactly paramCount entries, so a count of 0 gives an empty
            // array.
            paramIO.hParamList = new IntPtr[nativeParamIO.paramCount];

            uint i;
            for (i = 0; (i < nativeParamIO.paramCount); ++i)
            {
                // Reads handle i at byte offset i * IntPtr.Size in the native list: on a 64-bit
                // process, handle 2 is at offset 16.
                paramIO.hParamList[i] = Marshal.ReadIntPtr(nativeParamIO.phParamList, (int)i * IntPtr.Size);
            }

            return Result;
        }

        /// <summary>
        /// Converts a connection-check request's arguments: it copies the address string and reads
        /// the connection flag through its pointer.
        /// </summary>
        public static uint LanlaVanRequestGetArgs(IntPtr hRequest, out RequestArgs.NodeConnected nodeConnected)
        {
            RequestArgs._NodeConnected nativeNodeConnected;
            uint Result = API.LanlaVanRequestGetArgs(hRequest, out nativeNodeConnected);
            if (Result != 0)
            {
                nodeConnected = null;
                return Result;
            }
            nodeConnected = new RequestArgs.NodeConnected();
            // The address string is copied across. The managed result does not keep a reference to
            // the native struct.
            nodeConnected.nodeAddress.address = nativeNodeConnected.nodeAddress.address;

            // The flag is read as a 32-bit integer through the stored pointer, and any nonzero
            // value means connected. This is the same memory the async check was given to write
            // into.
            if (Marshal.ReadInt32(nativeNodeConnected.pisConnected) == 0)
                nodeConnected.isConnected = false;
            else
                nodeConnected.isConnected = true;

            return Result;
        }


        /**
        LanlaVan API Structures
        */

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct BusPluginDesc
        {
            /// <summary>
            /// Every text field is a fixed block of 260 UTF-16 characters (520 bytes) inside the
            /// struct, so the field order and this size must match the native declaration.
            /// </summary>
            public const int SZProviderDescItem = 260;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = SZProviderDescItem)]
            public string busTypeName;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = SZProviderDescItem)]
            public string busTypeDesc;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = SZProviderDescItem)]
            public string provider;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = SZProviderDescItem)]
            public string copyright;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = SZProviderDescItem)]
            public string protocol;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = SZProviderDescItem)]
            public string bus;

            /// <summary>
            /// Embedded inline as four 32-bit fields, not as a pointer.
            /// </summary>
            public VersionInfo version;

            /// <summary>
            /// In a struct with no MarshalAs, bool is stored as a 4-byte BOOL.
            /// </summary>
            public bool supportsPnP;

            public FieldBusCaps capabilities;

            /// <summary>
            /// Makes the struct show its bus type description, for example when it is listed in a
            /// UI control.
            /// </summary>
            public override string ToString()
            {
                return busTypeDesc;
            }
        };

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct NodeAddress
        {
            /// <summary>
            /// The address is held inline as 32 UTF-16 characters, 64 bytes, including its
            /// terminator.
            /// </summary>
            public const int MaxNodeAddressSize = 32;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MaxNodeAddressSize)]
            public string address;
        };

        /// <summary>
        /// Managed views of the native request argument blocks. The types without a leading
        /// underscore mirror native layouts for PtrToStructure. The underscore types are read by
        /// the private externs and then converted to the managed ParamIO and NodeConnected shapes.
        /// </summary>
        public class RequestArgs
        {
            [StructLayout(LayoutKind.Sequential)]
            public class _ParamIO
            {
                /// <summary>
                /// Native layout: node handle, pointer to an array of parameter handles, and the
                /// count. The trailing field pads the block to match the native size.
                /// </summary>
                public IntPtr hNode;
                public IntPtr phParamList;
                public uint paramCount;
                public uint unused;
            };

            /// <summary>
            /// Has no layout attribute and is never marshaled; it only holds the converted handle
            /// list.
            /// </summary>
            public class ParamIO
            {
                public IntPtr hNode;
                public IntPtr[] hParamList;
            };

            /// <summary>
            /// Pointer fields refer to the caller's buffer and byte count, which the async
            /// passthrough calls require to stay valid until completion.
            /// </summary>
            [StructLayout(LayoutKind.Sequential)]
            public class Passthrough
            {
                public IntPtr hNode;
                public IntPtr pRxTxBuffer;
                public uint size;
                public IntPtr pNumBytes;
            };

            [StructLayout(LayoutKind.Sequential)]
            public class PCDRefresh
            {
                public IntPtr hNode;
            };

            [StructLayout(LayoutKind.Sequential)]
            public class PCDWrite
            {
                /// <summary>
                /// Carries the index and value of a control word write.
                /// </summary>
                public IntPtr hNode;
                public uint pcdIndex;
                public uint pcdValue;
            };

            /// <summary>
            /// With CharSet.Unicode, the string fields are pointers to UTF-16 strings, and they are
            /// read into managed strings when the block is copied.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            public class FileIO
            {
                public IntPtr hNode;
                public string driveFilePath;
                public string localFilePath;
            };

            [StructLayout(LayoutKind.Sequential)]
            public class _NodeConnected
            {
                /// <summary>
                /// The address is embedded inline (64 bytes), followed by a pointer to the
                /// connection flag.
                /// </summary>
                public NodeAddress nodeAddress;
                public IntPtr pisConnected;
            };

            /// <summary>
            /// Managed result shape with the flag already read. It is never marshaled directly.
            /// </summary>
            public class NodeConnected
            {
                public NodeAddress nodeAddress;
                public bool isConnected;
            };

            [StructLayout(LayoutKind.Sequential)]
            public class ParamInfo
            {
                /// <summary>
                /// Mirrors the parameter-info request: which parameter was asked for, the mask
                /// asked for and obtained, and the resulting info handle.
                /// </summary>
                public IntPtr hNode;
                public uint paramNumber;
                public uint paramIndex;
                /// <summary>
                /// MarshalAs U4 stores the int-based enum as a 32-bit unsigned field.
                /// </summary>
                [MarshalAs(UnmanagedType.U4)]
                public ParamInfoAttributeMask paramAttributeMaskRequested;
                [MarshalAs(UnmanagedType.U4)]
                public ParamInfoAttributeMask paramAttributeMaskObtained;
                public IntPtr hParamInfo;
            };
        };

        /// <summary>
        /// With no UnmanagedFunctionPointer attribute, the delegate is called with the platform
        /// default convention, which is stdcall on Windows, matching the externs. param1 and param2
        /// are raw pointers whose meaning depends on the code.
        /// </summary>
        public delegate void LanlaVanNotificationFn(NotificationCode notificationCode, IntPtr param1, IntPtr param2, IntPtr context);


        /**
        LanlaVan API Enumerations
        */

        [Flags]
        public enum FieldBusCaps : uint
        {
            /// <summary>
            /// Bit flags that may be combined: a bus that supports PnP and passthrough I/O reports
            /// 1 | 8 = 9.
            /// </summary>
            FBNone = 0,
            FBSupportsPnP = 1,
            FBCanDoUIConfiguration = 2,
            FBCanDoUINodeConfiguration = 4,
            FBCanDoPassthroughIO = 8,
            FBCanDoPassthroughToSingleNode = 16,
        };

        // The policy value can be set as a logical combination of the enumerated values.

        [Flags]
        public enum GlobalPolicy : uint
        {
            /* Global memory access policy. This policy specifies whether the 
            access to memory owned by LanlaVan is buffered or not. Buffered 
            access means that all public API functions will copy data placed 
            in memory owned by LanlaVan to user buffers. Direct access means that 
            handles pointing to memory owned by LanlaVan will be returned instead.
            */
            MemAccessBuffered = 0x0000,
            /// <summary>
            /// Being a Flags enum, 0 stands for buffered access, so testing with
            /// HasFlag(MemAccessBuffered) is always true. Compare for equality instead.
            /// </summary>
            MemAccessDirect   = 0x0001,
        }

        public struct LocaleInfo
        {
            /// <summary>
            /// I2 and ushort are both 2 bytes, so the struct is 2 bytes wide.
            /// </summary>
            [MarshalAs(UnmanagedType.I2)]
            public ushort langID;
        }

        public enum LogLevel : uint
        {
            /// <summary>
            /// Higher values mean more detail, rising in steps of 10.
            /// </summary>
            Fatal = 10,
            Error = 20,
            Warning = 30,
            Information = 40,
            Debug = 50,
            /// <summary>
            /// Equal to Debug, so converting 50 back to a name may yield either name.
            /// </summary>
            MostDetailed = 50,
        };

        public enum NotificationCode : int
        {
            /// <summary>
            /// Values 0 to 2 are request events. The 4096 and 8192 ranges are bus plug-and-play and
            /// bus lifetime events.
            /// </summary>
            RequestProgress = 0,
            RequestComplete = 1,
            RequestStatusChanged = 2,

            PnPFieldBusDisconnected = 4096,
            PnPFieldBusConnected = 4097,
            FieldBusCreated = 8192,
            FieldBusDeleted = 8193,
        };

        [Flags]
        public enum NotificationFlags : uint
        {
            NoNotify = 0,
            /// <summary>
            /// Can be combined: 3 asks for both partial and completion notifications.
            /// </summary>
            PartialNotify = 1,
            CompletionNotify = 2
        };

        [Flags]
        public enum ParamInfoAttributeMask : int
        {
            // ParamInfo basic information  (IND, Type, etc)
            ParamInfoBasic = 0x00000001,
            // Number of elements
            ParamInfoNoOfElements = 0x00000002,
            // Size and conversion (reference to units)
            ParamInfoSizeAndUnit = 0x00000004,

            ParamInfoName = 0x00000008,
            ParamInfoLowerLimit = 0x00000010,
            ParamInfoUpperLimit = 0x00000020,
            ParamInfoDefaultValue = 0x00000040,
            ParamInfoExtra = 0x00000080,
            ParamInfoDescription = 0x00000100,

            // Constants to be used in the Access Request function call.

            ParamInfoNone = 0x00000000,
            /// <summary>
            /// The union of all nine info bits, 0x1FF (511).
            /// </summary>
            ParamInfoAll = (ParamInfoBasic
                             | ParamInfoNoOfElements
                             | ParamInfoSizeAndUnit
                             | ParamInfoName
                             | ParamInfoLowerLimit
                             | ParamInfoUpperLimit
                             | ParamInfoDefaultValue
                             | ParamInfoExtra
                             | ParamInfoDescription)
        };

        [Flags]
        public enum PassthroughFlushFlags : int
        {
            /// <summary>
            /// Either direction alone, or both as 3.
            /// </summary>
            FlushIn = 0x00000001,
            FlushOut = 0x00000002,
        };

        // There're four priority levels, in order from lowest to highest:
        // 0: Low
        // 1: Default
        // 2: High
        // 3: Service
        public enum RequestPriority : int
        {
            PriorityLow = 0,
            PriorityDefault = 1,
            PriorityHigh = 2,
            PriorityService = 3,
            /// <summary>
            /// A count, not a level: only 0 to 3 are valid priorities. Max and Min are aliases of
            /// Service and Low.
            /// </summary>
            PriorityCount = 4,
            PriorityMax = 3,
            PriorityMin = 0,
        };

        public enum RequestProgressRange : int
        {
            None = 0,
            /// <summary>
            /// Upper end of the progress scale, with None as the lower end.
            /// </summary>
            Complete = 2000000,
        };

        public enum Timeout : uint
        {
            /// <summary>
            /// Declared over uint, so a value is cast to uint when passed as timeoutMs. Infinite is
            /// the all-ones 32-bit value.
            /// </summary>
            None = 0,
            Infinite = 0xFFFFFFFF,
        };

        public enum UIFlags : uint
        {
            /* Shows modal dialog. That is, the dialog remains onscreen and disables interaction 
            with the display shell until closed. */
            ShowModal = 0,

            /* Shows non-modal dialog. That is, the dialog remains onscreen though does not disable 
            interaction with the display shell.
            */
            ShowNonModal = 1,
        };

        public enum UIResult : int
        {
            /// <summary>
            /// Which button or action closed the dialog, reported through the out UIResult
            /// parameters.
            /// </summary>
            OK = 0,
            Cancel = 1,
            Close = 2,
            Yes = 3,
            No = 4,
        };

        /// <summary>
        /// Four 32-bit fields, 16 bytes in all. It is embedded in BusPluginDesc, so its field order
        /// must match the native struct.
        /// </summary>
        public struct VersionInfo
        {
            public uint vMajor;
            public uint vMinor;
            public uint vRevision;
            public uint vBuild;
        };
    }
}
