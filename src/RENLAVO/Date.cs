/*
 * A calendar date with its day of week, laid out sequentially as four ushort fields for native
 * interop.
 */
using System.Runtime.InteropServices;

namespace RENLAVO
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct Date
    {
        /// <summary>
        /// Sun is 0, so weekday values run 0 to 6; DaysInAWeek equals 7 and is a count.
        /// </summary>
        public enum DayName
        {
            Sun = 0,
            Mon,
            Tue,
            Wed,
            Thu,
            Fri,
            Sat,
            DaysInAWeek
        }

        public ushort year;
        public ushort month;
        public ushort dayOfWeek;
        public ushort day;
    }
}
