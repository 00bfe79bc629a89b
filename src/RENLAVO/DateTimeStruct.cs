using System.Runtime.InteropServices;

namespace RENLAVO
{
    /// <summary>
    /// The native date-time struct: the date, then the time of day.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct DateTimeStruct
    {
        public Date date;
        public Time time;

        /// <summary>
        /// Formats as "2026-12-14 13:05:09.250".
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0:D4}-{1:D2}-{2:D2} {3}", date.year, date.month, date.day, time);
        }
    }
}
