/*
 * InActiveDataItem is a plain record of strings: key, product type, Expiry, Consumption and
 * Deactivate. It has no constructor, so every property starts as null.
 */
namespace Launcher
{
    public class InActiveDataItem
    {
        public string ProductKey { get; set; }
        public string ProductType { get; set; }
        public string Expiry { get; set; }
        public string Consumption { get; set; }
        public string Deactivate { get; set; }
    }
}
