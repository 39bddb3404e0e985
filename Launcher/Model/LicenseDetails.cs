/*
 * One row of the licence list that LicenceDetailsViewModel shows. Rows sort by product
 * description and then by end date, so the licences of one product stand together, oldest first.
 */
using System;

namespace Launcher.Model
{
    public class LicenseDetails : IComparable<LicenseDetails>
    {
        public string ProductKey { get; set; }
        public string CustomerId { get; set; }
        public DateTime EndDate { get; set; }
        public string ProductType { get; set; }

        public int CompareTo(LicenseDetails other)
        {
            int byProduct = string.Compare(ProductType, other.ProductType, StringComparison.CurrentCulture);
            return byProduct != 0 ? byProduct : EndDate.CompareTo(other.EndDate);
        }
    }
}
