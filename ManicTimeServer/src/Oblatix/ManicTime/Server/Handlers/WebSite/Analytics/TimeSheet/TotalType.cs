namespace Oblatix.ManicTime.Server.Handlers.WebSite.Analytics.TimeSheet
{
    /// <summary>
    /// The period of a time sheet's total columns; None gives one column for the whole range.
    /// </summary>
    public enum TotalType
    {
        None,
        Day,
        Week,
        Month,
        Year
    }
}
