using System;
using Oblatix.ManicTime.Shared;

namespace Shared.Storage.Timelines.ChangeLogs
{
    /// <summary>
    /// Reads that tolerate missing values: a null EntityValues (the old state of a created
    /// entity) or a missing field gives the default.
    /// </summary>
    public static class EntityValuesExtensions
    {
        public static T GetValueOrDefault<T>(this EntityValues values, string key, T defaultValue = default)
        {
            return values != null && values.GetToken(key) != null ? values.GetValue<T>(key) : defaultValue;
        }

        public static T[] GetArrayOrDefault<T>(this EntityValues values, string key)
        {
            return values.GetValueOrDefault<T[]>(key);
        }
    
        /// <summary>
        /// The activity's time, stored under ActivityTimeInterval.FieldName.
        /// </summary>
        public static ActivityTimeInterval GetActivityTimeInterval(this EntityValues values)
        {
            var time = values.GetToken(ActivityTimeInterval.FieldName);
            return new ActivityTimeInterval(time["start"].ToObject<DateTimeOffset>(), time["end"].ToObject<DateTimeOffset>());
        }
    }
}
