namespace Oblatix.ManicTime.Server.Handlers.WebSite.Analytics.TimeSheet
{
    public static class ColumnOptions
    {
        /// <summary>
        /// Every column a time sheet can show, in order.
        /// </summary>
        public static ColumnOption[] Columns { get; } = { new ColumnOption(ColumnType.TagNames) };
    }
}
