using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License.Infralution;

namespace Oblatix.ManicTime.Shared.Licensing;

public record LicenseKeyData(LicenseKeyType Type, string? Name, string? Key);

/// <summary>
/// What a licence key grants. Quantity is the number of users, also read as MaximumUsers.
/// </summary>
public record LicenseValidationData(int? Quantity, DateOnly? UpgradeExpirationDate, string? LicenseKeyHash, bool IsExpired)
{
    [Newtonsoft.Json.JsonIgnore]
    public int? MaximumUsers => Quantity;
}
