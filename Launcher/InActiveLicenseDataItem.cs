/*
 * Holds two plain records made only of string properties. DataItem has a key, a product type, an
 * expiry and an Activate value. InactiveLicence has the same first three plus Used, Avaialble and
 * Status.
 */
namespace Launcher
{
    public class DataItem
    {
        public string ProductKey { get; set; }
        public string ProductType { get; set; }
        public string ExpiryDate { get; set; }
        public string Activate { get; set; } 
    }
    public class InactiveLicence
    {
        
        public string ProductKey { get; set; }
        public string ProductType { get; set; }
        public string ExpiryDate { get; set; }
        public string Used { get; set; }
        public string Avaialble { get; set; } 
        public string Status { get; set; }
        /// <summary>
        /// Sets every property to an empty string, so none is null unless a caller assigns null.
        /// DataItem has no constructor, so its properties start as null.
        /// </summary>
        public InactiveLicence()
        {
            ProductKey = "";
            ProductType = "";
            ExpiryDate = "";
            Used = "";
            Avaialble = "";
            Status = "";
        }
    }
}
