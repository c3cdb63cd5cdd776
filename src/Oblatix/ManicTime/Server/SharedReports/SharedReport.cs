namespace Oblatix.ManicTime.Server.SharedReports;

/// <summary>
/// A report shared by a link: its tag combinations and which billable entries it shows.
/// </summary>
public class SharedReport
{
    public int Id { get; set; }
    public string Hash { get; set; }
    public string Name { get; set; }
    public string[] TagCombinations { get; set; }
    public int BillableFilterType { get; set; }
}
