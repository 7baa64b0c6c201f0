using Oblatix.ManicTime.Server.SharedReports;

namespace Oblatix.ManicTime.Server.UserDataMoving.Target;

/// <summary>
/// Data carrier built from a SharedReport for moving user data.
/// </summary>
public class SharedReportResource
{
    public int Id { get; set; }

    /// <summary>
    /// Hash identifying the application state at the time of creation. Additional hash hash can be provided to the URL
    /// to override the state at creation, e.g. when processing is needed.
    /// </summary>
    public string Hash { get; set; } = null!;

    /// <summary>
    /// User-defined name of the report.
    /// </summary>
    public string Name { get; set; } = null!;

    /// <summary>
    /// null! only silences the nullability warning, so the array is null until assigned.
    /// </summary>
    public string[] TagCombinations { get; set; } = null!;

    /// <summary>
    /// See <see cref="BillableFilterTypes"/>.
    /// </summary>
    public int BillableFilterType { get; set; }

    /// <summary>
    /// Copies field by field, and sharedReport must not be null.
    /// </summary>
    public static SharedReportResource Create(SharedReport sharedReport)
    {
        return new SharedReportResource()
        {
            Id = sharedReport.Id,
            Hash = sharedReport.Hash,
            Name = sharedReport.Name,
            TagCombinations = sharedReport.TagCombinations,
            BillableFilterType = sharedReport.BillableFilterType
        };
    }
}
