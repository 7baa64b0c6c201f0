namespace Oblatix.ManicTime.Server.SharedReports;

/// <summary>
/// A report shared by link.
/// </summary>
public class SharedReport
{
    public int Id { get; set; }
    public string Hash { get; set; } = null!;
    public string Name { get; set; } = null!;
    public string[] TagCombinations { get; set; } = null!;
    public int BillableFilterType { get; set; }
}
