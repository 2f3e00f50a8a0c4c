namespace Shared.Storage.Databases
{
    public static class SqlSettings
    {
        /// <summary>
        /// The most values sent as separate parameters in one statement.
        /// </summary>
        public const int ParameterBatchSize = 100;
    }
}
