namespace Shared.Storage.Reporting.ReportQueries.Tags
{
	/// <summary>
	/// A device as its owner's timelines name it; the same device name of two owners gives two
	/// devices.
	/// </summary>
	public static class TimelineDevice
	{
		public static string CreateId(string deviceName, int userId)
		{
			return $"{userId}/{deviceName}";
		}

		/// <summary>
		/// E.g. "Laptop (Jane Doe)".
		/// </summary>
		public static string CreateName(string deviceName, string ownerDisplayName)
		{
			return $"{deviceName} ({ownerDisplayName})";
		}
	}
}
