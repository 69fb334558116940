/*
 * Checks that the process's local time zone has a UTC offset of +7:00 in winter and +8:00 in
 * summer, and throws IxmenexException with the offset it found otherwise.
 */
namespace Server.Services.Replication
{
    using System;
    using Common.Logging;
    using Contracts.Exceptions;

    /// <summary>
    /// Чек часового пояса
    /// </summary>
    public class TimeZoneChecker
    {
        public static void CheckTimeZone()
        {
            TimeZone timeZone = TimeZone.CurrentTimeZone;

            // The offsets on 1 January and 1 July 2000 stand for standard and daylight time; a
            // zone fixed at +7:00 with no summer shift fails the second check.
            TimeSpan offset = timeZone.GetUtcOffset(new DateTime(2000, 1, 1));
            TimeSpan summerOffset = timeZone.GetUtcOffset(new DateTime(2000, 7, 1));
            if (!offset.Equals(new TimeSpan(7, 0, 0)))
            {
                throw new IxmenexException(string.Format("Неправильный часовой пояс, миграция расчитана на пояс Красноярского времени, неправильное смещение зимнего времени, ожидалось 7:00:00, получено {0}", offset));
            }

            if (!summerOffset.Equals(new TimeSpan(8, 0, 0)))
            {
                throw new IxmenexException(string.Format("Неправильный часовой пояс, миграция расчитана на пояс Красноярского времени, неправильное смещение летнего времени, ожидалось 8:00:00, получено {0}", summerOffset));
            }
        }
    }
}
