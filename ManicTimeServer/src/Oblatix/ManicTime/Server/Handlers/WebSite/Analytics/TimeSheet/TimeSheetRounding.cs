using System;

namespace Oblatix.ManicTime.Server.Handlers.WebSite.Analytics.TimeSheet
{
    /// <summary>
    /// Rounds time sheet totals to steps of the given minutes, e.g. 20 minutes to 30 with
    /// RoundTime and 15 minute steps.
    /// </summary>
    public class TimeSheetRounding
    {
        public TimeSheetRounding(bool enabled, int minutes, RoundingOption option, bool roundEachActivity)
        {
            Enabled = enabled;
            Minutes = minutes;
            Option = option;
            RoundEachActivity = roundEachActivity;
        }

        /// <summary>
        /// When false, totals stay as they are.
        /// </summary>
        public bool Enabled { get; }

        public int Minutes { get; }

        public RoundingOption Option { get; }

        /// <summary>
        /// When true, each activity's time is rounded before it is added; otherwise each total is.
        /// </summary>
        public bool RoundEachActivity { get; }

        public double Round(double seconds)
        {
            if (!Enabled)
            {
                return seconds;
            }

            var steps = seconds / (Minutes * 60);
            switch (Option)
            {
                case RoundingOption.RoundUp:
                    steps = Math.Ceiling(steps);
                    break;
                case RoundingOption.RoundDown:
                    steps = Math.Floor(steps);
                    break;
                default:
                    steps = Math.Round(steps, MidpointRounding.AwayFromZero);
                    break;
            }
            return steps * Minutes * 60;
        }
    }
}
