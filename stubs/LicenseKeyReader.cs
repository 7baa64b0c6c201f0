// Stand-in for the licence-key library, which is not to be had here. It reads no key: every key
// is refused, always, whatever its name, text or date.
using Oblatix.ManicTime.Shared.Licensing;

namespace Stubs.LicenseKeys;

public static class LicenseKeyReader
{
    /// <summary>
    /// What the key grants, or null when the key is refused.
    /// </summary>
    public static LicenseValidationData? Read(string? licenseName, string? licenseKey) => null;
}
