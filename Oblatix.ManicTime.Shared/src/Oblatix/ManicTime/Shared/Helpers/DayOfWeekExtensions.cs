using System;
using System.Linq;

namespace Oblatix.ManicTime.Shared.Helpers
{
    public static class DayOfWeekExtensions
    {
        /// <summary>
        /// True when no day is picked out (null) or all seven are.
        /// </summary>
        public static bool IsAllDaysOfWeek(this DayOfWeek[] daysOfWeek)
        {
            return daysOfWeek == null || Enum.GetValues<DayOfWeek>().All(daysOfWeek.Contains);
        }
    }
}
