/*
 * Turns pairs of optional hour-bound parameters into an SQL filter on the Hour column, with one
 * condition per pair joined by or.
 */
using System;
using System.Linq;
using Shared.Storage.Databases;

namespace Shared.Storage.Reporting.ActivityReport
{
    public static class HourConditionBuilder
    {
        public static string GetHourConditions(Tuple<DbQueryParameter, DbQueryParameter>[] hourParams, bool withWhere)
        {
            // Pairs with both bounds null drop out, and if none remain, including for an empty
            // array, null is returned so withWhere never produces a bare where.
            var result = string.Join(" or ", hourParams.Select(CreateSingleHourCondition).Where(c => c != null));
            if (!string.IsNullOrEmpty(result))
                return withWhere ? " where " + result : result;

            return null;
        }

        private static string CreateSingleHourCondition(Tuple<DbQueryParameter, DbQueryParameter> hours)
        {
            // A missing lower bound gives an upper-only test, such as Hour <= @End for an Item2
            // named End; with both bounds missing the pair yields null.
            if (hours.Item1 == null)
            {
                if (hours.Item2 == null)
                    return null;

                return $"Hour <= @{hours.Item2.Name}";
            }

            if (hours.Item2 == null)
            {
                return $"Hour >= @{hours.Item1.Name}";
            }

            return $"Hour between @{hours.Item1.Name} and @{hours.Item2.Name}";
        }
    }
}
