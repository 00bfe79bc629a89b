using System;
using System.Windows.Forms;

namespace LanlaVan
{
    /// <summary>
    /// Contract for raising LanlaVan result events; each On... method corresponds to one of the two
    /// events.
    /// </summary>
    public interface IDDCommResultEmitter
    {
        event EventHandler<LanlaVanResultEventArgs> LanlaVanError;
        event EventHandler<LanlaVanResultEventArgs> LanlaVanSuccess;

        /// <summary>
        /// The overload without a message takes only the code, from which a message can be derived.
        /// </summary>
        void OnLanlaVanError(uint err);
        void OnLanlaVanError(uint err, string message);
        void OnLanlaVanSuccess(string message);
        void OnLanlaVanSuccess();
    }

    /// <summary>
    /// Carries the result code and the message that the IDDCommResultEmitter On... methods take.
    /// </summary>
    public class LanlaVanResultEventArgs : EventArgs
    {
        public LanlaVanResultEventArgs(uint resultCode, string message)
        {
            ResultCode = resultCode;
            Message = message;
        }

        public uint ResultCode { get; }

        public string Message { get; }
    }
}
