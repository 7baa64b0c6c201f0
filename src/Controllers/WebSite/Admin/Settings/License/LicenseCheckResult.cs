/*
 * Serves the admin license settings API under ui-api/license. It can show the stored license,
 * check a name and key without saving them, and save a license or a trial. Each action first
 * checks the caller's token for EditSettings: Get and Check quietly return null or the empty
 * result when this fails, while Post calls AssertAuthorized instead. Check reports its outcome
 * through shared LicenseCheckResult instances, which hold an error code string or, on success, the
 * upgrade date and quantity. Post builds the license through LicenseData's static factory, not the
 * injected provider, and hands it to the writer.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License.Infralution;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License;

public class LicenseCheckResult
{
    public LicenseCheckResult(
        string? errorMessage,
        DateTime? freeUpgradeExpirationDate,
        int? quantity)
    {
        ErrorMessage = errorMessage;
        FreeUpgradeExpirationDate = freeUpgradeExpirationDate;
        Quantity = quantity;
    }

    public string? ErrorMessage { get; }
    public DateTime? FreeUpgradeExpirationDate { get; }
    public int? Quantity { get; }

    /// <summary>
    /// Carries no error and no data; Check returns it when the caller may not edit settings, so the
    /// client cannot tell denial from an empty answer.
    /// </summary>
    public static LicenseCheckResult Null = new(
        null,
        null,
        null);

    /// <summary>
    /// The error values are short code strings, not display text, so the client can branch on
    /// "Invalid", "Expired" or "SHA1NotSupported".
    /// </summary>
    public static LicenseCheckResult InvalidLicenseKey = new(
        "Invalid",
        null,
        null);

    public static LicenseCheckResult Expired = new(
        "Expired",
        null,
        null);

    public static LicenseCheckResult SHA1NotSupported = new(
        "SHA1NotSupported",
        null,
        null);
}

[Route("ui-api/license")]
public class LicenseController : Controller
{
    private readonly ILicenseDataProvider _licenseDataProvider;
    private readonly ILicenseReader _licenseReader;
    private readonly ILicenseWriter _licenseWriter;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

    /// <summary>
    /// Resolves the reader, writer and data provider from the container when the controller is
    /// built, and GetRequiredService throws if one is not registered.
    /// </summary>
    public LicenseController(IServiceProvider serviceProvider, IAuthorizationTokenAccessor authorizationTokenAccessor)
    {
        _licenseDataProvider = serviceProvider.GetRequiredService<ILicenseDataProvider>();
        _licenseReader = serviceProvider.GetRequiredService<ILicenseReader>();
        _licenseWriter = serviceProvider.GetRequiredService<ILicenseWriter>();
        _authorizationTokenAccessor = authorizationTokenAccessor;
    }

    [Microsoft.AspNetCore.Authorization.Authorize]
    [HttpGet]
    public LicenseViewModel? Get()
    {
        // Returns null both when the caller is not allowed and when no license is stored.
        if (!_authorizationTokenAccessor.Token.IsAuthorized(Operation.EditSettings)) return null;

        var ld = _licenseReader.ReadCurrentLicenseData();
        if (ld == null) return null;

        // A trial carries only its type and quantity, so name, key, hash and upgrade date stay
        // null in the response.
        if (ld.licenseKeyData.Type == LicenseKeyType.Trial)
            return new LicenseViewModel
            {
                LicenseType = "trial",
                Quantity = ld.validationData.Quantity
            };

        return new LicenseViewModel
        {
            LicenseType = "license",
            LicenseName = ld.licenseKeyData.Name,
            LicenseKey = ld.licenseKeyData.Key,
            FreeUpgradeExpirationDate = ld.validationData.UpgradeExpirationDate?.ToDateTime(TimeOnly.MinValue),
            Quantity = ld.validationData.Quantity,
            LicenseKeyHash = ld.validationData.LicenseKeyHash
        };
    }

    [Microsoft.AspNetCore.Authorization.Authorize]
    [HttpGet("check")]
    public LicenseCheckResult Check(string? licenseName, string licenseKey)
    {
        if (!_authorizationTokenAccessor.Token.IsAuthorized(Operation.EditSettings)) return LicenseCheckResult.Null;

        // Whitespace pasted around the name or key is removed before validation, and a null input
        // stays null.
        licenseName = licenseName?.Trim();
        licenseKey = licenseKey?.Trim();

        try
        {
            // A null from the provider means the name and key did not form a valid license.
            var ld = _licenseDataProvider.CreateLicenseFromLicenseKey(licenseName, licenseKey);
            if (ld == null)
                return LicenseCheckResult.InvalidLicenseKey;

            if (ld.IsExpired)
                return LicenseCheckResult.Expired;

            return new LicenseCheckResult(
                null,
                ld.UpgradeExpirationDate?.ToDateTime(TimeOnly.MinValue),
                ld.Quantity);
        }
        catch (SHA1EncryptionNotSupportedException)
        {
            // A key that needs SHA1 support the platform lacks is reported as its own error rather
            // than as an invalid key.
            return LicenseCheckResult.SHA1NotSupported;
        }
    }

    [Microsoft.AspNetCore.Authorization.Authorize]
    [HttpPost]
    public async Task Post([FromBody] LicensePostViewModel viewModel, CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditSettings);
        // Any type other than "license" or "trial" returns without saving anything and without an
        // error.
        if (viewModel.LicenseType != "license" && viewModel.LicenseType != "trial") return;

        LicenseData licenseData = viewModel.LicenseType == "license"
            ? LicenseData.CreateLicenseFromLicenseKey(viewModel.LicenseName, viewModel.LicenseKey)
            : LicenseData.Trial;
        await _licenseWriter.SaveLicenseData(licenseData, cancellationToken);
    }
}
