/*
 * A System.ComponentModel.License that holds a key, a quantity and a name, fixed at construction
 * and readable only through properties.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License;

internal class SAConfigLicense : System.ComponentModel.License
{
    private string _licenseKey;
    private int _quantity;
    private string _licenseName;

    public SAConfigLicense(string licenseKey, int quantity, string licenseName)
    {
        _licenseKey = licenseKey;
        _quantity = quantity;
        _licenseName = licenseName;
    }

    /// <summary>
    /// Overrides the base class's abstract key property with the stored value.
    /// </summary>
    public override string LicenseKey
    {
        get
        {
            return _licenseKey;
        }
    }
    public int Quantity
    {
        get
        {
            return _quantity;
        }
    }
    public string LicenseName
    {
        get
        {
            return _licenseName;
        }
    }

    /// <summary>
    /// Left empty because the object holds nothing to release, yet the base class requires the
    /// override.
    /// </summary>
    public override void Dispose()
    {

    }
}
