namespace Oblatix.ManicTime.Server.Handlers.WebSite.Analytics.TimeSheet
{
    public enum ColumnType
    {
        /// <summary>
        /// The activity's tag combination.
        /// </summary>
        TagNames
    }
}
