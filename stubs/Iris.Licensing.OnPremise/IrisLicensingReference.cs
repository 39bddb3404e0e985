/*
 * Stand-in for the data types of the maker's licensing client, which is not available: plain
 * records of what a licence key, its restrictions and its usage figures hold.
 */
using System;

namespace Iris.Licensing.OnPremise.IrisLicensingReference
{
    public class IrisLicenseKey
    {
        public string LicenceGuid { get; set; }
        public string CustomerId { get; set; }
        public DateTime EndDate { get; set; }
        public string ProductId { get; set; }
        public string ProductType { get; set; }
        public string Variant { get; set; }
        public bool IsTrial { get; set; }
        public LicenceRestriction[] Restrictions { get; set; }
    }

    public class LicenceRestriction
    {
        public string RestrictionKey { get; set; }
        public string RestrictionValue { get; set; }
    }

    public class DrummohrLicenceDetails
    {
        public int TATotalLicences { get; set; }
        public int TALicencesAvailable { get; set; }
        public int CompanyTotalLicences { get; set; }
        public int CompanyLicencesAvailable { get; set; }
        public int TrustsTotalLicences { get; set; }
        public int TrustsLicencesAvailable { get; set; }
    }

    public class QuavitoLicenceDetails
    {
    }
}
