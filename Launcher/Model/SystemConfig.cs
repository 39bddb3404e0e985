/*
 * Builds the launcher's settings from an XML document with a launcher root and a settings child.
 * Construction happens once, and the dashboard page is chosen at that point: the configured URL
 * when a connection is detected, a local server-down page when the ping reports the service down,
 * and otherwise an offline page. Local pages are looked up in the process current directory by
 * product name. Properties never change after construction. The update methods rewrite the file on
 * disk but leave this instance stale, so a new SystemConfig must be built to see saved values.
 */
using System;
using System.Linq;
using System.Xml.Linq;

namespace Launcher.Model
{
    public class SystemConfig
    {
        /// <summary>
        /// Relative name, so loading and saving both resolve it against the process current
        /// directory rather than the executable's folder.
        /// </summary>
        const string SystemConfigXMLName = @"brirotec_sysconfig.xml";
        const string Root = @"launcher";
        const string Sub = @"settings";
        public string DataCollectorServiceURL
        {
            get;
            private set;
        }
        public string LauncherPermissionsServiceURL
        {
            get;
            private set;
        }
        public string DashboardURL
        {
            get;
            private set;
        }
        public string LicencePath
        {
            get;
            private set;
        }
        public bool DisplayLicenceInfo
        {
            get;
            private set;
        }
        public bool SendLocalData
        {
            get;
            private set;
        }
        public bool DisplayWelcomeScreen
        {
            get;
            private set;
        }
        public bool CheckLauncherPermissions
        {
            get;
            private set;
        }

        public SystemConfig(XDocument xdoc)
        {
            string offline_url = @"http://www.vendor.example/";
            // A null document leaves every property at its default: null strings and false flags,
            // including DisplayLicenceInfo.
            if (xdoc != null)
            {
                // A missing product element falls back to the default product name. Only a
                // case-insensitive match of drm is upper-cased, so drm or Drm both find DRM_*.html
                // files, while any other value keeps its own casing in the file names below.
                string currentProduct = xdoc.Element(Root).Elements("product").Any() ? xdoc.Element(Root).Element("product").Value : "BRIROTEC";
                if (currentProduct.ToLower() == "drm")
                {
                    currentProduct = "DRM";
                }
                // Example: product DRM with current directory C:\App checks
                // C:\App\DRM_Offline_content.html; if that file is absent, the built-in web
                // address stays the offline fallback.
                if (System.IO.File.Exists(Environment.CurrentDirectory + "\\" + currentProduct + "_Offline_content.html"))
                {
                    offline_url = Environment.CurrentDirectory + "\\" + currentProduct + "_Offline_content.html";
                }
                // Missing service URL elements become empty strings rather than null.
                DataCollectorServiceURL = xdoc.Element(Root).Element(Sub).Elements("datacollectorurl").Any() ? xdoc.Element(Root).Element(Sub).Element("datacollectorurl").Value : string.Empty;
                LauncherPermissionsServiceURL = xdoc.Element(Root).Element(Sub).Elements("launcherpermissionsurl").Any() ? xdoc.Element(Root).Element(Sub).Element("launcherpermissionsurl").Value : string.Empty;

                if (BrowserFunctions.IsConnectedToInternet())
                {
                    // Without a dashboardurl element the offline page is used even when a
                    // connection was detected, and that page is still pinged below.
                    DashboardURL = xdoc.Element(Root).Element(Sub).Elements("dashboardurl").Any() ? xdoc.Element(Root).Element(Sub).Element("dashboardurl").Value : offline_url;

                    string portcheck = BrowserFunctions.PingHost(DashboardURL);
                    // Only the exact string Service Down switches pages, and only if the local
                    // server-down file exists; otherwise the dashboard URL is kept.
                    if (portcheck == "Service Down")
                    {
                        if (System.IO.File.Exists(Environment.CurrentDirectory + "\\" + currentProduct + "_Server_Down_content.html"))
                        {
                            DashboardURL = Environment.CurrentDirectory + "\\" + currentProduct + "_Server_Down_content.html";
                        }
                    }
                }
                else
                {
                    DashboardURL = offline_url;
                }

                // Each flag must hold text Boolean.Parse accepts (true or false in any case) or
                // the constructor throws FormatException. A missing element gives true for licence
                // info and false for the other three.
                DisplayLicenceInfo = xdoc.Element(Root).Element(Sub).Elements("displaylicenceinfo").Any() ? Boolean.Parse(xdoc.Element(Root).Element(Sub).Element("displaylicenceinfo").Value) : true;
                SendLocalData = xdoc.Element(Root).Element(Sub).Elements("sendlocaldata").Any() ? Boolean.Parse(xdoc.Element(Root).Element(Sub).Element("sendlocaldata").Value) : false;
                DisplayWelcomeScreen = xdoc.Element(Root).Element(Sub).Elements("displaywelcomescreen").Any() ? Boolean.Parse(xdoc.Element(Root).Element(Sub).Element("displaywelcomescreen").Value) : false;
                CheckLauncherPermissions = xdoc.Element(Root).Element(Sub).Elements("checklauncherpermissions").Any() ? Boolean.Parse(xdoc.Element(Root).Element(Sub).Element("checklauncherpermissions").Value) : false;

                string licencePath = xdoc.Element(Root).Element(Sub).Elements("licencepath").Any() ? xdoc.Element(Root).Element(Sub).Element("licencepath").Value : string.Empty;
                // A leading backslash marks a path under the current directory: \lic\key.lic with
                // C:\App becomes C:\App\lic\key.lic. Other values, including empty, are kept as
                // given.
                if (licencePath.StartsWith(@"\"))
                {
                    LicencePath = System.Environment.CurrentDirectory + licencePath;
                }
                else
                {
                    LicencePath = licencePath;
                }
            }
        }

        public void UpdateSendLocalData(bool value)
        {
            UpdateXMLValue(value, "sendlocaldata");
        }

        public void UpdateDisplayWelcomeScreen(bool value)
        {
            UpdateXMLValue(value, "displaywelcomescreen");
        }

        /// <summary>
        /// Reloads the file, sets the named element to True or False (the casing bool.ToString
        /// writes, which Boolean.Parse reads back), then saves the whole document. A missing
        /// element is not created, so nothing is written in that case.
        /// </summary>
        void UpdateXMLValue(bool value, string name)
        {
            XDocument xdoc = XDocument.Load(SystemConfigXMLName);
            if (xdoc != null)
            {
                XElement xEl = xdoc.Element(Root).Element(Sub).Elements(name).Any() ? xdoc.Element(Root).Element(Sub).Element(name) : null;
                if (xEl != null)
                {
                    xEl.Value = value.ToString();
                    xdoc.Save(SystemConfigXMLName);
                }
            }

        }
    }
}
