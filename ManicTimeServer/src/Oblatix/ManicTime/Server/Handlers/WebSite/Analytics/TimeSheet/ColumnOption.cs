namespace Oblatix.ManicTime.Server.Handlers.WebSite.Analytics.TimeSheet
{
    /// <summary>
    /// A column of a time sheet's rows; the rows are the distinct values of the chosen columns.
    /// </summary>
    public class ColumnOption
    {
        public ColumnOption(ColumnType columnType)
        {
            ColumnType = columnType;
        }

        public ColumnType ColumnType { get; }
    }
}
