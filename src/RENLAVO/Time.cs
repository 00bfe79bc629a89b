using System.Runtime.InteropServices;

namespace RENLAVO
{
    /// <summary>
    /// Time of day as the native date-time struct holds it after the Date part; sequential layout
    /// of 2-byte fields, so the field order is the memory layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct Time
    {
        public ushort hour;
        public ushort minute;
        public ushort second;
        public ushort milliseconds;

        /// <summary>
        /// Formats as "13:05:09.250".
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0:D2}:{1:D2}:{2:D2}.{3:D3}", hour, minute, second, milliseconds);
        }
    }
}
