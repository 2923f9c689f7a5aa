// Stand-in for the licence reader library (SLR): the licence content type, as the caller
// deserializes it with XmlSerializer. This library never fills one; it always refuses.

using System.Data;

namespace SLR;

public class SerializeLicenseInfo
{
    /// <summary>Licence header rows.</summary>
    public DataTable? AcLicenseInfo { get; set; }

    /// <summary>Licence module rows.</summary>
    public DataTable? AcLicenseInfoModuleH { get; set; }
}
