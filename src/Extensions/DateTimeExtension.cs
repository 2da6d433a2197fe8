using System;
using System.Globalization;

namespace SyrveSevenRooms.Extensions
{
    public static class DateTimeExtension
    {
        /// <summary>
        /// Fixed-width UTC text, so that text order is time order.
        /// </summary>
        private const string SortableFormat = "yyyy-MM-dd'T'HH:mm:ss.fff'Z'";

        public static string NowUtc()
        {
            return DateTime.UtcNow.ToSortable();
        }

        public static string ToSortable(this DateTime value)
        {
            return value.ToUniversalTime().ToString(SortableFormat, CultureInfo.InvariantCulture);
        }
    }
}
