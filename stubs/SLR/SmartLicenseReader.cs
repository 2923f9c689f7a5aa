// Stand-in for the licence reader library (SLR). It always refuses: it finds no licence,
// and every accessor answers "none" (false, 0, empty text, no date).

namespace SLR;

public class SmartLicenseReader
{
    /// <summary>No licence is ever found.</summary>
    public bool FindLicenseByName(string productName) => false;

    public bool ProductIsActivate() => false;
    public bool CoverIsSubscribe() => false;
    public bool ProductIsBlock() => false;

    // DateTime.MinValue: the caller treats any date before 1900 as no date.
    public DateTime CoverExpiryDate() => DateTime.MinValue;
    public DateTime ProductBlockFromDate() => DateTime.MinValue;
    public DateTime ProductActivationDate() => DateTime.MinValue;
    public DateTime CoverActivationDate() => DateTime.MinValue;

    public int CoverDaysToExpire() => 0;
    public int ProductLicenseUserCount() => 0;
    public int CoverYearVersion() => 0;

    public string ProductBlockMessage() => string.Empty;
    public string ProductRegisteredToCompanyName() => string.Empty;
    public string ProductRegisteredToCompanyROC() => string.Empty;
    public string ProductSerialKey() => string.Empty;
    public string ProductLicenseType() => string.Empty;
    public string CoverSerialKey() => string.Empty;
    public string ServiceProviderName() => string.Empty;
    public string ServiceProviderContactPerson() => string.Empty;
    public string ServiceProviderTelephone() => string.Empty;
    public string ServiceProviderEmail() => string.Empty;
    public string ServiceProviderWebSite() => string.Empty;
}
