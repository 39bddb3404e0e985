/*
 * One application element of a product heading in brirotec_sysconfig.xml: how it is shown, where
 * its program is looked for, and the web page offered when it is not installed.
 */
namespace Launcher.Model
{
    public class ProductApplication
    {
        public string DisplayName { get; set; }
        public string ExecutableName { get; set; }
        public string SubFolder { get; set; }
        public string ProductWebPage { get; set; }
        public string RegistryRoot { get; set; }
        public string RegistrySection { get; set; }
        public string RegistryKey { get; set; }
    }
}
