namespace Shared.Storage.Databases
{
    /// <summary>
    /// The values of one row, in the column order of its table.
    /// </summary>
    public class DbRow
    {
        private DbRow(object[] values)
        {
            Values = values;
        }

        public object[] Values { get; }

        public static DbRow Create(params object[] values)
        {
            return new DbRow(values);
        }
    }
}
