/*
 * Records which add-on modules a licence's detail text mentions and builds a one-line-per-module
 * list to show the user; each call starts with a cleared list and new-module flag.
 */
using System.Linq;
using System.Windows;

namespace Launcher
{
    public class AddOnLicence
    {
        public string licenceKey;
        public bool TA;
        public bool TR;
        public bool CT;
        public bool NewModuleFound;
        public string AddOnList;

        public AddOnLicence()
        {
            licenceKey = "";
            this.AddOnList = "";
            this.TA = this.TR = this.CT = this.NewModuleFound = false;
        }

        // Use the details string to check for any New Module Activations
        // Update the TA, TR and CT flags acording

        public void SetAddOnDetails(string details, string licKey)
        {
            this.NewModuleFound = false;
            this.licenceKey = licKey;
            this.AddOnList = "";
          
            // An empty details string leaves TA, TR and CT as the previous call set them, while
            // the list and NewModuleFound stay cleared.
            if (details != "")
            {
                this.TA = details.Contains("TA");
                this.TR = details.Contains("TR");
                this.CT = details.Contains("CT");
                this.NewModuleFound = this.TA || this.TR || this.CT;
                if (this.TA)
                {
                    this.AddOnList = "-Tax Assistant\r\n";
                }
                if (this.TR)
                {
                    this.AddOnList += "-Trusts\r\n";
                }
                if (this.CT)
                {
                    this.AddOnList += "-Company\r\n";
                }

                // The full module names widen the flags only after NewModuleFound and AddOnList
                // are fixed, so text such as "Trusts" sets TR but reports no new module and adds
                // no list line; all matching is case-sensitive.
                this.TA = this.TA || details.Contains("Assistant");
                this.TR = this.TR || details.Contains("Trusts");
                this.CT = this.CT || details.Contains("Company");
            }
        }
    }
}
