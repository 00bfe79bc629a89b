using System;

namespace LanlaVan
{
    /// <summary>
    /// Holds one counted reference to a native request handle and releases it on finalization.
    /// </summary>
    public class Request
    {
        nint m_hRequest = IntPtr.Zero;
        public nint HRequest
        {
            get { return m_hRequest; }
            protected set { m_hRequest = value; }
        }
        
        /// <summary>
        /// Adds a reference to the request object and stores this reference in the current object instance.
        /// </summary>
        /// <param name="hRequest">Request that should be wrapped by this object.</param>
        public Request(nint hRequest)
        {
            // The reference is taken before the handle is stored, so this object owns its own
            // count independently of the caller's.
            uint rc = API.LanlaVanRequestAddRef(hRequest);
            if (Result.Failed(rc))
                throw new LanlaVanException(rc, string.Format("LanlaVanRequestAddRef failed - request handle = 0x{0:X}", hRequest));
            
            HRequest = hRequest;
        }

        /// <summary>
        /// Valid values are StatusMin..StatusMax (1..5); Invalid (0) lies outside that range.
        /// </summary>
        public enum Status : uint
        {
            Invalid = 0,

            //! specifier for unspecified status
            NotQueued = 1,

            //! specifier for 'pending' request status (queued by client)
            PendingQueued = 2,
            //! specifier for 'pending' request status (currently handled by serving component)
            PendingServing = 3,

            //! specifier for request status 'completed'
            Completed = 4,
            //! specifier for request status 'cancelled'
            Cancelled = 5,

            //! Minimum valid request status
            StatusMin = NotQueued,
            //! Maximum valid request status
            StatusMax = Cancelled
        };

        //! possible request types
        public enum Type : uint
        {
            Invalid = 0,
            //! LanlaVanParam Read
            ParamRead = 1,
            //! LanlaVanParam Write
            ParamWrite = 2,
            //! Byte Stream or File Transfer Protocol (FTP) Passtrough Reading
            PassthroughRead = 3,
            //! Byte Stream or File Transfer Protocol (FTP) Passthrough Writing
            PassthroughWrite = 4,
            //! FTP Protocol File Read
            FileRead = 5,
            //! FTP Protocol File Write
            FileWrite = 6,
            RefreshNodeList = 7,
            CheckNodeConnection = 8,
            // DDC DeviceManager additions
            //! DDC DeviceManager additions
            RefreshPCD = 9,
            //! DDC DeviceManager additions
            WritePCDWord = 10,
            //! Get parameter description passthrough request
            ReadParamInfo = 11,

            //! Minimum valid request type
            TypeMin = ParamRead,
            //! Maximum valid request type
            TypeMax = ReadParamInfo
        }

        /// <summary>
        /// Each query is a native call. A failed result throws rather than returning a default.
        /// </summary>
        public bool IsPending()
        {
            bool isPending;
            uint rc = API.LanlaVanRequestGetPending(HRequest, out isPending);
            
            if (Result.Failed(rc))
                throw new LanlaVanException(rc, "API.LanlaVanRequestGetPending() Result.Failed");
            return isPending;
        }

        public Status GetStatus()
        {
            Status status;
            uint rc = API.LanlaVanRequestGetStatus(HRequest, out status);

            if (Result.Failed(rc))
                throw new LanlaVanException(rc, "API.LanlaVanRequestGetStatus() Result.Failed");

            return status;
        }

        public Type GetRequestType()
        {
            Type type;
            uint rc = API.LanlaVanRequestGetType(HRequest, out type);

            if (Result.Failed(rc))
                throw new LanlaVanException(rc, "API.LanlaVanRequestGetType() Result.Failed");

            return type;
        }

        public uint GetCompletionCode()
        {
            uint completionCode;
            uint rc = API.LanlaVanRequestGetCompletionCode(HRequest, out completionCode);

            if (Result.Failed(rc))
                throw new LanlaVanException(rc, "API.LanlaVanRequestGetCompletionCode() Result.Failed");

            return completionCode;
        }

        public uint GetProgress()
        {
            uint progress;
            uint rc = API.LanlaVanRequestGetProgressStatus(HRequest, out progress);

            if (Result.Failed(rc))
                throw new LanlaVanException(rc, "API.LanlaVanRequestGetProgressStatus() Result.Failed");

            return progress;
        }

        /// <summary>
        /// Drops the reference taken in the constructor. This runs on the finalizer thread at an
        /// unpredictable time.
        /// </summary>
        ~Request()
        {
            API.LanlaVanRequestRelease(HRequest);
        }
    }
}
