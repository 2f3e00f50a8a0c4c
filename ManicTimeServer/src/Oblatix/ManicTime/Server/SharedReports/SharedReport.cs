namespace Oblatix.ManicTime.Server.SharedReports
{
    /// <summary>
    /// A tag report anyone with its hash can see. BillableFilterType is a TagLabelFilterType:
    /// 0 all time, 1 only billable, 2 only not billable.
    /// </summary>
    public class SharedReport
    {
        public string Hash { get; set; }
        public string Name { get; set; }
        public string[] TagCombinations { get; set; }
        public int BillableFilterType { get; set; }
    }
}
