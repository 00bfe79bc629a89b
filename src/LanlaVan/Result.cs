using System;

namespace LanlaVan
{
    /// <summary>
    /// Helpers for the packed 32-bit result layout: severity in bits 31-30, custom in bit 29, bit
    /// 28 reserved, facility in bits 27-16, code in bits 15-0.
    /// </summary>
    public class Result
    {
        /// <summary>
        /// Facility is 0x0FFF0000, Code is 0x0000FFFF, Severity is 0xC0000000 and Custom is
        /// 0x20000000.
        /// </summary>
        [Flags]
        public enum Bits : uint
        {
            //! The 29th bit signals a customer defined error code.
            Custom = (1 << 29),

            //! The severity bits (bits 31 and 30 (two bits)).
            Severity = 3u << 30,

            //! The facility bits (bits 27 through 16 (12 bits)).
            Facility = ((1 << 27)|(1 << 26)|(1 << 25)|(1 << 24)|(1 << 23)|(1 << 22)|(1 << 21)|(1 << 20)|(1 << 19)|(1 << 18)|(1 << 17)|(1 << 16)) ,

            //! The error code bits (bits 15 through 0 (16 bits)).
            Code = ((1 << 15)|(1 << 14)|(1 << 13)|(1 << 12)|(1 << 11)|(1 << 10)|(1 << 9)|(1 << 8)|(1 << 7)|(1 << 6)|(1 << 5)|(1 << 4)|(1 << 3)|(1 << 2)|(1 << 1)|(1 << 0))
        }

        //! Severity combined with the custom bit.
        [Flags]
        public enum Mask : uint
        {
            /// <summary>
            /// Each mask includes the custom bit. Error is 0xE0000000, which is the base of every
            /// Generic and LanlaVan constant.
            /// </summary>
            Success = Bits.Custom,
            Information = (1u << 30) | Bits.Custom,
            Warning = (2u << 30) | Bits.Custom,
            Error = (3u << 30) | Bits.Custom
        }

        /// <summary>
        /// The values keep their bit position (Warning is 0x80000000), so they compare directly
        /// against the masked result without shifting.
        /// </summary>
        public enum Severity : uint
        {
            Success = (0u << 30),
            Information = (1u << 30),
            Warning = (2u << 30),
            Error = (3u << 30)
        }

        /// <summary>
        /// Bit positions that match the Bits masks; Reserved has no mask of its own.
        /// </summary>
        private struct Shift
        {
            public const int Severity = 30;
            public const int Custom = 29;
            public const int Reserved = 28;
            public const int Facility = 16;
            public const int Code = 0;
        };

        /// <summary>
        /// Stored in place, not shifted: LanlaVan is 0x00020000 and Lom is 0x00FF0000.
        /// </summary>
        public enum Facility : uint
        {
            //! Err+additional infomationbase facility (for generic errors).
            Generic = (0 << 16),
            //! Err+additional infomationbase facility (for error handling).
            ErrorHandling = (1 << 16),
            //! Err+additional infomationbase facility (for LanlaVan).
            LanlaVan = (2 << 16),
            //! Err+additional infomationbase facility (for LOM).
            Lom = (255 << 16)
        }

        public static Severity GetSeverity(uint resCode)
        {
            // Only the top two bits are kept, so the result is always one of the four Severity
            // values.
            return (Severity)(resCode & (uint)Bits.Severity);
        }

        public static Facility GetFacility(uint resCode)
        {
            return (Facility)(resCode & (uint)Bits.Facility);
        }

        /// <summary>
        /// Facility 0 with the error base. For example, BadParameter is 0xE0000001 and Busy is
        /// 0xE0001003.
        /// </summary>
        public struct Generic
        {
            //! GENERIC - Unknown or unspecified error.
            public const uint Unknown = (uint)Mask.Error;
            //! GENERIC - Invalid argument was passed to a function.
            public const uint BadParameter = (uint)Mask.Error | 0x1;
            //! GENERIC - The required routine or operation is not implemented.
            public const uint NotImplemented = (uint)Mask.Error | 0x2;
            //! GENERIC - There was not sufficent sized free memory area available to carry out the requested operation.
            public const uint NoMemory = (uint)Mask.Error | 0x3;
            //! GENERIC - If data does not fin into the given buffer.
            public const uint Overflow = (uint)Mask.Error | 0x4;
            //! GENERIC - Some OS function returned an error.
            public const uint OSAPIError = (uint)Mask.Error | 0x5;
            //! GENERIC - Defined functionality is not supported.
            public const uint NotSupported = (uint)Mask.Error | 0x6;
            //! GENERIC - Object is already open.
            public const uint AlreadyOpen = (uint)Mask.Error | 0x1001;
            //! GENERIC - Object is already closed.
            public const uint Closed = (uint)Mask.Error | 0x1002;
            //! GENERIC - Busy, the operation cannot be executed.
            public const uint Busy = (uint)Mask.Error | 0x1003;
            //! GENERIC - No more items of the requested type available.
            public const uint NoMoreItems = (uint)Mask.Error | 0x1004;
            //! GENERIC - A timeout occurred in the internal communication.
            public const uint Timeout = (uint)Mask.Error | 0x1005;
            //! GENERIC - The accessed object is in an invalid state.
            public const uint InvalidState = (uint)Mask.Error | 0x1006;
            //! GENERIC - The requested object was not found.
            public const uint NotFound = (uint)Mask.Error | 0x1007;
            //! GENERIC - The operation has been aborting.
            public const uint Abort = (uint)Mask.Error | 0x1008;
            //! GENERIC - The given object already exists.
            public const uint DuplicateItem = (uint)Mask.Error | 0x1009;
            //! GENERIC - The object is currently in use.
            public const uint ItemInUse = (uint)Mask.Error | 0x100A;
            //! GENERIC - The operation has been cancelled by user.        
            public const uint Cancelled = (uint)Mask.Error | 0x100B;
        }

        /// <summary>
        /// The low part 0x22xxx puts facility 2 (0x20000) into the value alongside the code, so for
        /// example InvalidTelegram is 0xE0022100.
        /// </summary>
        public struct LanlaVan
        {
            //! LANLAVAN - Unknown or unspecified communication error.
            public const uint Unknown = (uint)Mask.Error | 0x22000;

            //! LANLAVAN - Illegal parameter number.
            public const uint InvalidParamNumber = (uint)Mask.Error | 0x22001;

            //! LANLAVAN - Parameter cannot be changed.
            public const uint ParamCannotBeChanged = (uint)Mask.Error | 0x22002;

            //! LANLAVAN - upper/lower limit exceeded or repeated Fault-Acknowledge.
            public const uint OutOfBounds = (uint)Mask.Error | 0x22003;

            //! LANLAVAN - Parameter index corrupted.
            public const uint ParamIndexCorrupted = (uint)Mask.Error | 0x22004;

            //! LANLAVAN - The parameter is not an array parameter.
            public const uint ParamNotAnArray = (uint)Mask.Error | 0x22005;

            //! LANLAVAN - Wrong parameter type was specified.
            public const uint WrongDataType = (uint)Mask.Error | 0x22006;

            //! LANLAVAN - Description element not available.
            public const uint DescriptionElementNotAvailable = (uint)Mask.Error | 0x22007;

            //! LANLAVAN - Text is not available.
            public const uint TextNotAvailable = (uint)Mask.Error | 0x22008;

            //! LANLAVAN - Action not allowed when motor is running.
            public const uint NotWhileRunning = (uint)Mask.Error | 0x22009;

            //! LANLAVAN - The requested file does not exist.
            public const uint FileDoesNotExist = (uint)Mask.Error | 0x2200A;

            //! LANLAVAN - The parameter is hidden.
            public const uint HiddenParameter = (uint)Mask.Error | 0x2200B;
                
            //! LANLAVAN - Illegal telegram received.
            public const uint InvalidTelegram = (uint)Mask.Error | 0x22100;
            
            //! LANLAVAN - Valid telegram containing invalid data was received.
            public const uint InvalidResponseData = (uint)Mask.Error | 0x22101;
        }

        /// <summary>
        /// OK is zero. Pending is 0x20000001; its severity bits are zero, so Succeeded returns true
        /// for it as well.
        /// </summary>
        public struct Success
        {
            //! Success - Requested operation has terminated successfully.
            public const uint OK = 0;

            //! Success - Requested operation has been queued for
            //! processing/execution at some later time.
            public const uint Pending = (uint)Bits.Custom | 0x1;    

        }

        /// <summary>
        /// Gets the result type of the LanlaVan method.
        /// In this case the status is set to pending.
        /// </summary>
        /// <param name="rescode">
        /// The method's return value.
        /// </param>
        /// <returns>
        /// The status is set to pending.
        /// </returns>
        public static bool IsPending(uint rescode)
        {
            // Exact match only; Pending combined with any other bits is not treated as pending.
            return rescode == Success.Pending;
        }

        /// <summary>
        /// Gets the success code of the LanlaVan method.
        /// The method is successful and the processing of the request can be performed.
        /// </summary>
        /// <returns>
        /// Status is set to successful.
        /// </returns>
        public static bool Succeeded(uint rc)
        {
            // Only the severity bits are checked, so custom, facility and code bits do not affect
            // the result.
            return GetSeverity(rc) == Severity.Success;
        }

        /// <summary>
        /// Gets the failure code of the LanlaVan method.
        /// The method is unsuccessful and leads to a canceling of processing the request.
        /// </summary>
        /// <returns>
        /// The method's return value.
        /// </returns>
        public static bool Failed(uint rc)
        {
            // Information and Warning results also count as failures, since only severity 0 is
            // success.
            return !(GetSeverity(rc) == Severity.Success);
        }
    }
}
