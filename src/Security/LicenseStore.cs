using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License.Infralution;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Licensing;
using Stubs.LicenseKeys;

namespace Oblatix.ManicTime.Server.Security;

public interface ILicenseReader
{
    /// <summary>
    /// The stored licence, or null while none is stored.
    /// </summary>
    LicenseData? ReadCurrentLicenseData();

    LicenseValidationData? GetLicense();
}

public interface ILicenseWriter
{
    Task SaveLicenseData(LicenseData licenseData, CancellationToken cancellationToken);
}

public interface ILicenseDataProvider
{
    /// <summary>
    /// Reads a key without saving it: null when the licence-key library refuses it.
    /// </summary>
    LicenseValidationData? CreateLicenseFromLicenseKey(string? licenseName, string? licenseKey);
}

/// <summary>
/// Keeps the licence in the global settings.
/// </summary>
public class LicenseStore(GlobalAppSettings globalAppSettings) : ILicenseReader, ILicenseWriter, ILicenseDataProvider
{
    public LicenseData? ReadCurrentLicenseData() => globalAppSettings.GetSnapshot().Get<LicenseData>(SettingsKeys.License);

    public LicenseValidationData? GetLicense() => ReadCurrentLicenseData()?.validationData;

    public async Task SaveLicenseData(LicenseData licenseData, CancellationToken cancellationToken)
    {
        using var updater = await globalAppSettings.GetUpdaterForGlobalScopeAsync(cancellationToken).ConfigureAwait(false);
        updater.Set(SettingsKeys.License, licenseData);
        await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    public LicenseValidationData? CreateLicenseFromLicenseKey(string? licenseName, string? licenseKey) =>
        LicenseKeyReader.Read(licenseName, licenseKey);
}
