namespace Shared.Storage.Reporting
{
    /// <summary>
    /// A generator's report name is its class name without "Generator" (ActivityReport); the public
    /// name, under which it subscribes to timelines and stores its rows, is "Report/" and that.
    /// </summary>
    public static class ReportNames
    {
        private const string GeneratorSuffix = "Generator";

        public static string Get(IReportGenerator reportGenerator) => Get(reportGenerator.GetType().Name);

        public static string Get<T>() where T : IReportGenerator => Get(typeof(T).Name);

        public static string GetPublicName(IReportGenerator reportGenerator) => GetPublicName(Get(reportGenerator));

        public static string GetPublicName(string reportName) => "Report/" + reportName;

        private static string Get(string typeName)
        {
            return typeName.EndsWith(GeneratorSuffix) ? typeName.Substring(0, typeName.Length - GeneratorSuffix.Length) : typeName;
        }
    }
}
