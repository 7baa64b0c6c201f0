using Oblatix.ManicTime.Shared.Licensing;
using Stubs.LicenseKeys;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License.Infralution;

/// <summary>
/// A stored licence: the key it was made from and what the licence-key library read from it.
/// </summary>
public record LicenseData(LicenseKeyData licenseKeyData, LicenseValidationData validationData)
{
    private const int TrialUsers = 5;

    public static LicenseData Trial => new(new LicenseKeyData(LicenseKeyType.Trial, null, null),
        new LicenseValidationData(TrialUsers, null, null, false));

    /// <summary>
    /// Throws ArgumentException when the licence-key library refuses the key.
    /// </summary>
    public static LicenseData CreateLicenseFromLicenseKey(string? licenseName, string? licenseKey) =>
        LicenseKeyReader.Read(licenseName, licenseKey) is { } validationData
            ? new LicenseData(new LicenseKeyData(LicenseKeyType.Full, licenseName, licenseKey), validationData)
            : throw new ArgumentException("The licence key is not valid.");
}

public enum LicenseKeyType
{
    Trial,
    Full
}

public class SHA1EncryptionNotSupportedException : Exception;
