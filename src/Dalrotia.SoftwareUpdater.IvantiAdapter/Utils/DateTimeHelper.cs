using System;
using System.Globalization;

namespace Dalrotia.SoftwareUpdater.IvantiAdapter.Utils
{
    public static class DateTimeHelper
    {
        /// <summary>
        /// Writes year/month/day ("2024/5/1"), the form Patch.Entities' ShavlikDateStringtoDateTime
        /// reads back; null gives null.
        /// </summary>
        public static string ShavlikDateToString(DateTime? shavlikDate)
        {
            return shavlikDate?.ToString("yyyy/M/d", CultureInfo.InvariantCulture);
        }
    }
}
