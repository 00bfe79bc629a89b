/*
 * Wraps a LanlaVan result code in an exception and turns any code into readable text. parseErrCode
 * reads the severity and facility fields through the Result helpers. It then normalizes the code,
 * facility and custom bits, looks up a fixed description among the Result constants, and appends
 * the untouched code in hex. The single-argument constructor uses that text as Message. The
 * two-argument constructor takes caller text instead, which is how the Param and Request wrappers
 * report a failed native call.
 */
using System;

namespace LanlaVan
{
    /// <summary>
    /// Raised by the LanlaVan wrappers when a native call returns a failing result code; the code
    /// travels with the exception alongside the message.
    /// </summary>
    public class LanlaVanException : Exception
    {
        /// <summary>
        /// Builds "&lt;severity&gt; in &lt;facility&gt;: &lt;text&gt;. Full error code 0x...". For
        /// example, 0xE0022001 gives "Error in LanlaVan: Illegal parameter number. Full error code
        /// 0xE0022001". Severity is only two bits wide, so the four named cases cover every value
        /// the mask can produce.
        /// </summary>
        public static string parseErrCode(uint errCode)
        {
            string errString = "";
            switch (Result.GetSeverity(errCode))
            {
                case Result.Severity.Success:
                    errString += "Success";
                    break;

                case Result.Severity.Information:
                    errString += "Information";
                    break;

                case Result.Severity.Warning:
                    errString += "Warning";
                    break;

                case Result.Severity.Error:
                    errString += "Error";
                    break;

                default:
                    errString += string.Format("Problem of unknown severity 0x{0:X}", Result.GetSeverity(errCode));
                    break;
            }
            errString += " in ";
            // The facility is compared with its bits still in place (Generic is 0x00000, LanlaVan is
            // 0x20000), not shifted down, which is how the Result.Facility values are defined.
            switch (Result.GetFacility(errCode))
            {
                case Result.Facility.Generic:
                    errString += "generic";
                    break;

                case Result.Facility.ErrorHandling:
                    errString += "error handling";
                    break;

                case Result.Facility.LanlaVan:
                    errString += "LanlaVan";
                    break;

                case Result.Facility.Lom:
                    errString += "LOM";
                    break;

                default:
                    // The facility field is twelve bits wide but only four values are named, so
                    // any other, such as 0x00030000, lands here and is printed in hexadecimal.
                    errString += string.Format("unknown facility 0x{0:X}", Result.GetFacility(errCode));
                    break;
            }
            errString += ": ";

            // Carry severity flags through to re-form original error code.
            uint code = (uint)(Result.Bits.Code | Result.Bits.Facility | Result.Bits.Custom) & errCode;
            // Every Generic and LanlaVan constant is built on Mask.Error, so if any severity bit is
            // set, both severity bits and the custom bit are forced on before the lookup. For
            // example, 0x80022001 becomes 0xE0022001 and matches LanlaVan.InvalidParamNumber. With
            // no severity bit set, the custom bit alone is kept, so 0x20000001 matches
            // Success.Pending and 0 matches Success.OK.
            if ((errCode & (uint)Result.Bits.Severity) != 0)
                code |= (uint)Result.Mask.Error;

            // Carry custom flag through to re-form original error code.
            else if ((errCode & (uint)Result.Bits.Custom) != 0)
                code |= (uint)Result.Bits.Custom;

            // The lookup code keeps bit 29, the facility bits and the code bits but drops reserved
            // bit 28. So 0xF0022001 becomes 0x20022001, is then forced to 0xE0022001, and still
            // reads as InvalidParamNumber, while the trailing full code shows 0xF0022001.
            switch (code)
            {
                // These two cases can match only when no severity bit is set. OK needs a code of 0
                // and Pending exactly 0x20000001. A severity-free code with other bits, such as
                // 0x20020005, matches neither and falls to the default.
                case Result.Success.OK:
                    errString += "The requested operation has terminated successfully";
                    break;
                case Result.Success.Pending:
                    errString += "The requested operation has been queued for later/asynchronous execution";
                    break;

                // Generic constants have facility 0, and the severity prefix is not checked here.
                // So 0x40000001 reads "Information in generic: Invalid argument was passed to a
                // function", because its lookup code becomes 0xE0000001.
                case Result.Generic.Unknown:
                    errString += "Unknown or unspecified error";
                    break;
                case Result.Generic.BadParameter:
                    errString += "Invalid argument was passed to a function";
                    break;
                case Result.Generic.NotImplemented:
                    errString += "The requested functionality is not implemented";
                    break;
                case Result.Generic.NoMemory:
                    errString += "There is not enough memory available to carry out the requested operation";
                    break;
                case Result.Generic.Overflow:
                    errString += "The data does not fit into the available/given buffer";
                    break;
                case Result.Generic.OSAPIError:
                    errString += "An OS function returned an error";
                    break;
                case Result.Generic.NotSupported:
                    errString += "The requested functionality is not supported";
                    break;
                case Result.Generic.AlreadyOpen:
                    errString += "The object is already open";
                    break;
                case Result.Generic.Closed:
                    errString += "The object is already closed";
                    break;
                case Result.Generic.Busy:
                    errString += "Busy - The operation cannot be executed";
                    break;
                case Result.Generic.NoMoreItems:
                    errString += "There are no more items of the requested type available";
                    break;
                case Result.Generic.Timeout:
                    errString += "Timeout occurred";
                    break;
                case Result.Generic.InvalidState:
                    errString += "The accessed object is in an invalid state";
                    break;
                case Result.Generic.NotFound:
                    errString += "The requested object was not found";
                    break;
                case Result.Generic.Abort:
                    errString += "The operation has aborted";
                    break;
                case Result.Generic.DuplicateItem:
                    errString += "The given object already exists";
                    break;
                case Result.Generic.ItemInUse:
                    errString += "The object is currently in use";
                    break;
                case Result.Generic.Cancelled:
                    errString += "The operation has been cancelled by user";
                    break;

                // Every LanlaVan constant carries 0x22000 or 0x22100 in its low bits, that is
                // facility 0x20000 plus code 0x2000 or 0x2100. A LanlaVan-facility code outside
                // those ranges, such as 0xE0020001, is not listed and reaches the default.
                case Result.LanlaVan.Unknown:
                    errString += "Unknown or unspecified communication error";
                    break;
                case Result.LanlaVan.InvalidParamNumber:
                    errString += "Illegal parameter number";
                    break;
                case Result.LanlaVan.ParamCannotBeChanged:
                    errString += "Parameter cannot be changed";
                    break;
                case Result.LanlaVan.OutOfBounds:
                    errString += "Upper or lower limit exceeded";
                    break;
                case Result.LanlaVan.ParamIndexCorrupted:
                    errString += "Parameter index corrupted";
                    break;
                case Result.LanlaVan.ParamNotAnArray:
                    errString += "The parameter is not an array parameter";
                    break;
                case Result.LanlaVan.WrongDataType:
                    errString += "Wrong parameter type was specified";
                    break;
                case Result.LanlaVan.DescriptionElementNotAvailable:
                    errString += "Description element not available";
                    break;
                case Result.LanlaVan.TextNotAvailable:
                    errString += "Text is not available";
                    break;
                case Result.LanlaVan.NotWhileRunning:
                    errString += "Action not allowed when the motor is running";
                    break;
                case Result.LanlaVan.FileDoesNotExist:
                    errString += "The requested file does not exist on the drive";
                    break;
                case Result.LanlaVan.HiddenParameter:
                    errString += "The parameter is hidden";
                    break;
                case Result.LanlaVan.InvalidTelegram:
                    errString += "Illegal telegram received";
                    break;
                case Result.LanlaVan.InvalidResponseData:
                    errString += "Valid telegram containing invalid data was received";
                    break;

                default:
                    // Prints the normalized lookup code, which can differ from the full code
                    // printed after it. For example, input 0x80020001 shows 0xE0020001 here.
                    errString += string.Format("Unrecognized error code 0x{0:X}", code);
                    break;
            }
            errString += ". ";
            // The original input is printed last, so the exact code stays visible even when the
            // lookup changed its bits.
            errString += string.Format("Full error code 0x{0:X}", errCode);

            return errString;
        }

        /// <summary>
        /// Returns the code given to the constructor unchanged, so callers can compare it against
        /// the Result constants even when Message holds custom text.
        /// </summary>
        public uint ErrCode
        {
            get
            {
                return m_errCode;
            }
        }

        /// <summary>
        /// The message is stored as given and is not checked against errCode. Param and Request
        /// pass the name of the failed native call here.
        /// </summary>
        public LanlaVanException(uint errCode, string message) : base(message)
        {
            m_errCode = errCode;
        }

        /// <summary>
        /// Message becomes the full parseErrCode text, which is computed before the base Exception
        /// constructor runs.
        /// </summary>
        public LanlaVanException(uint errCode) :
            this(errCode, parseErrCode(errCode))
        {
        }

        /// <summary>
        /// Assigned only in the constructor, so it keeps the value it was built with.
        /// </summary>
        private uint m_errCode;
    }
}
