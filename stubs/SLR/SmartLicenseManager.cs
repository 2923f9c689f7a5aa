// Stand-in for the licence reader library (SLR). It always refuses: no licence file is
// ever read, so LicenseInfo stays null.

namespace SLR;

public class SmartLicenseManager
{
    /// <summary>Always null: no licence file is ever read.</summary>
    public SerializeLicenseInfo? LicenseInfo { get; private set; }

    /// <summary>Always false: no licence file passes.</summary>
    public bool ReadLicenseFile(string serial, string filePath) => false;
}
