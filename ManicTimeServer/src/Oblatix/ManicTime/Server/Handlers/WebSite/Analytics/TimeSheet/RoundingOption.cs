namespace Oblatix.ManicTime.Server.Handlers.WebSite.Analytics.TimeSheet
{
    public enum RoundingOption
    {
        /// <summary>
        /// To the nearest step, halves up.
        /// </summary>
        RoundTime,
        RoundUp,
        RoundDown
    }
}
