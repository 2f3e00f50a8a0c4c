/*
 * Returns the current UTC time through a static method.
 */
using System;

namespace Oblatix.ManicTime.Shared
{
    public static class Clock
    {
        public static DateTime DateTimeUtcNow() => DateTime.UtcNow;
    }
}
