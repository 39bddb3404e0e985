/*
 * Calls the Launcher library directly: Common's product names built from licence keys,
 * AddOnLicence's parsing of module lists, IniReader lookups, and SystemConfig's reading and
 * writing of its settings XML. The SystemConfig tests switch the process working directory to a
 * fresh temp folder for each test and restore it in Dispose, because the expected licence path,
 * local dashboard pages and settings file are all resolved against that folder. Each assertion
 * pins an exact string, including trailing spaces and capitalisation.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Xml.Linq;
using Iris.Licensing.OnPremise.IrisLicensingReference;
using Launcher;
using Launcher.Model;
using Xunit;

namespace BriroSuite.Tests
{
    public class CommonTests
    {
        /// <summary>
        /// Restrictions are given as a flat list of key, value pairs; integer division drops an odd
        /// last item, so five strings give two restrictions.
        /// </summary>
        private static IrisLicenseKey Key(string productType, string variant, params string[] restrictions)
        {
            LicenceRestriction[] list = new LicenceRestriction[restrictions.Length / 2];
            for (int i = 0; i < list.Length; i++)
                list[i] = new LicenceRestriction { RestrictionKey = restrictions[2 * i], RestrictionValue = restrictions[2 * i + 1] };
            return new IrisLicenseKey { ProductType = productType, Variant = variant, Restrictions = list };
        }

        [Fact]
        public void BuildProductTypeGradesReturnsByClientCountPerProduct()
        {
            // The same count of 25 grades differently per product: Entry level for Individual,
            // Unrestricted for Partnership and Intermediate for Trust. The Entry level names keep
            // a trailing space.
            Assert.Equal("BRIROTEC CT Platform - Network Entry level ", Common.BuildProductType(Key("CTReturn", "Network", "Clients", "10")));
            Assert.Equal("BRIROTEC Tax Return - Single Entry level ", Common.BuildProductType(Key("Individual", "Single", "Clients", "25")));
            Assert.Equal("BRIROTEC Partnership Return - Single Unrestricted", Common.BuildProductType(Key("Partnership", "Single", "Clients", "25")));
            Assert.Equal("BRIROTEC Trust Return - Network Intermediate", Common.BuildProductType(Key("Trust", "Network", "Clients", "25")));
            // No Clients key, and a count that does not parse, both fall to Unrestricted.
            Assert.Equal("BRIROTEC Trust Return - Single Unrestricted", Common.BuildProductType(Key("Trust", "Single")));
            Assert.Equal("BRIROTEC CT Platform - Single Unrestricted", Common.BuildProductType(Key("CTReturn", "Single", "Clients", "ten")));
        }

        [Fact]
        public void BuildProductTypeTakesFirstMatchingTaxExpenseCombination()
        {
            // Advisor wins over Employer, EntryLevel over Unrestricted and Network over Single.
            Assert.Equal("BRIROTEC Tax Expense Advisers - Network Entry level ", Common.BuildProductType(Key("TaxExpense", "Any",
                "Employer", "true", "Advisor", "TRUE", "Unrestricted", "true", "EntryLevel", "True", "Single", "true", "Network", "true")));
            // Advisor is "false" and Network is "no", so Employer, Single and Unrestricted are
            // picked. Only "true" in any case counts, as the "TRUE" and "True" values in the
            // previous call show.
            Assert.Equal("BRIROTEC Tax Expense Employers - Single Unrestricted", Common.BuildProductType(Key("TaxExpense", "Any",
                "Advisor", "false", "Employer", "true", "Unrestricted", "true", "Single", "true", "Network", "no")));
            // Without a full combination the key's own variant stays and the level is empty.
            Assert.Equal("BRIROTEC Tax Expense  - Any ", Common.BuildProductType(Key("TaxExpense", "Any", "Advisor", "true", "advisor", "true", "EntryLevel", "true")));
        }

        [Fact]
        public void GetProductTypeReadsBooleansWhenActiveAndCountsOtherwise()
        {
            // The keys i, c and t stand for Tax Assistant, Company and Trusts in any case. With
            // the second argument true, values are read as booleans; with it false, as counts
            // where only a count above zero sets the flag (the 0 in the third call drops Tax
            // Assistant). Names are joined with commas and "and" before the last.
            Assert.Equal("Tax Assistant and Trusts", Common.GetProductType(Key("", "", "i", "True", "C", "false", "t", "true").Restrictions, true));
            Assert.Equal("Tax Assistant, Company and Trusts", Common.GetProductType(Key("", "", "I", "3", "c", "2", "t", "1").Restrictions, false));
            Assert.Equal("Company and Trusts", Common.GetProductType(Key("", "", "i", "0", "c", "1", "t", "4").Restrictions, false));
            Assert.Equal("Tax Assistant and Company", Common.GetProductType(Key("", "", "i", "true", "c", "true").Restrictions, true));
            // A repeated key overrides, but an unparsable count leaves the earlier flag, while an
            // unparsable boolean clears it.
            Assert.Equal("Tax Assistant", Common.GetProductType(Key("", "", "i", "2", "i", "many").Restrictions, false));
            Assert.Equal("", Common.GetProductType(Key("", "", "i", "true", "i", "yes").Restrictions, true));
        }
    }

    public class AddOnLicenceTests
    {
        [Fact]
        public void SetAddOnDetailsListsOnlyShortModuleCodes()
        {
            // One instance is reused across three calls to show which state each call resets.
            AddOnLicence addOn = new AddOnLicence();

            addOn.SetAddOnDetails("Modules TA, CT", "KEY-1");
            Assert.True(addOn.NewModuleFound);
            // Each module is listed with a leading "-" and a CRLF, in the order given.
            Assert.Equal("-Tax Assistant\r\n-Company\r\n", addOn.AddOnList);
            Assert.True(addOn.TA && addOn.CT && !addOn.TR);

            // Full names widen the flags but report no new module.
            addOn.SetAddOnDetails("Trusts", "KEY-2");
            Assert.False(addOn.NewModuleFound);
            Assert.Equal("", addOn.AddOnList);
            // TA and CT from the first call are cleared, so a non-empty call replaces the flags
            // rather than adding to them.
            Assert.True(addOn.TR && !addOn.TA && !addOn.CT);

            // Empty details keep the flags but clear the list and the new-module mark.
            addOn.SetAddOnDetails("", "KEY-3");
            Assert.True(addOn.TR);
            Assert.False(addOn.NewModuleFound);
            // The key is stored even when the details are empty.
            Assert.Equal("KEY-3", addOn.licenceKey);
        }
    }

    public class IniReaderTests
    {
        [Fact]
        public void ReadStringMatchesSectionAndKeyWithoutCase()
        {
            string ini = Path.Combine(ProgramRunner.NewTempFolder(), "BRIROTEC.ini");
            // The file tests the following: a section repeated in another case, where the first
            // one wins (Version gives 5, not 6); a line commented out with ";"; and spaces around
            // a key and its value that must be trimmed.
            File.WriteAllLines(ini, new[]
            {
                "[Platform]", "Version=5", " DatabaseDir = C:\\Data\\Platform ",
                "[TaxExpense]", ";Revision=1", "Revision=7",
                "[platform]", "Version=6",
            });
            IniReader reader = new IniReader(ini);

            Assert.Equal("C:\\Data\\Platform", reader.ReadString("PLATFORM", "databasedir"));
            Assert.Equal("5", reader.ReadString("Platform", "Version"));
            Assert.Equal("7", reader.ReadString("TaxExpense", "Revision"));
            // A missing section, like a missing file, gives an empty string rather than null or an
            // exception.
            Assert.Equal("", reader.ReadString("CTPlatform", "Revision"));
            Assert.Equal("", new IniReader(ini + ".missing").ReadString("Platform", "Version"));
        }
    }

    public class SystemConfigTests : IDisposable
    {
        private readonly string _previousDirectory = Environment.CurrentDirectory;
        private readonly string _folder = ProgramRunner.NewTempFolder();

        public SystemConfigTests()
        {
            Environment.CurrentDirectory = _folder;
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = _previousDirectory;
        }

        /// <summary>
        /// Binds an ephemeral loopback port, reads its number and releases it, so a connection to
        /// that port is normally refused and the dashboard looks down.
        /// </summary>
        private static int ClosedLocalPort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Fact]
        public void ReadsSettingsAndPicksLocalPageWhenDashboardIsDown()
        {
            string dashboard = "http://127.0.0.1:" + ClosedLocalPort() + "/dashboard";
            File.WriteAllText(Path.Combine(_folder, "DRM_Offline_content.html"), "offline");
            File.WriteAllText(Path.Combine(_folder, "DRM_Server_Down_content.html"), "down");
            // The product Drm selects the DRM_ page names written above. The flags show that
            // values are read without regard to case ("TRUE", "True").
            XDocument xdoc = XDocument.Parse(
                "<launcher><product>Drm</product><settings>" +
                "<dashboardurl>" + dashboard + "</dashboardurl>" +
                "<datacollectorurl>http://collector.test/upload</datacollectorurl>" +
                "<launcherpermissionsurl>http://permissions.test/check</launcherpermissionsurl>" +
                "<licencepath>\\Licence Files</licencepath>" +
                "<displaylicenceinfo>false</displaylicenceinfo><sendlocaldata>TRUE</sendlocaldata>" +
                "<displaywelcomescreen>True</displaywelcomescreen><checklauncherpermissions>true</checklauncherpermissions>" +
                "</settings></launcher>");

            SystemConfig config = new SystemConfig(xdoc);

            Assert.Equal("http://collector.test/upload", config.DataCollectorServiceURL);
            Assert.Equal("http://permissions.test/check", config.LauncherPermissionsServiceURL);
            // A licence path starting with a backslash is taken as relative to the working
            // directory and joined to it.
            Assert.Equal(_folder + "\\Licence Files", config.LicencePath);
            Assert.False(config.DisplayLicenceInfo);
            Assert.True(config.SendLocalData && config.DisplayWelcomeScreen && config.CheckLauncherPermissions);
            // Because the dashboard cannot be reached, the config falls back to a local page in
            // the working directory: the server-down page when the machine is online, the offline
            // page otherwise.
            string expectedPage = BrowserFunctions.IsConnectedToInternet() ? "\\DRM_Server_Down_content.html" : "\\DRM_Offline_content.html";
            Assert.Equal(_folder + expectedPage, config.DashboardURL);
        }

        [Fact]
        public void MissingSettingsTakeTheirDefaults()
        {
            // With no product element, the BRIROTEC_ page prefix is used; since no dashboard URL
            // is set, the offline page is expected.
            File.WriteAllText(Path.Combine(_folder, "BRIROTEC_Offline_content.html"), "offline");

            SystemConfig config = new SystemConfig(XDocument.Parse("<launcher><settings><licencepath>D:\\Shared\\Lic</licencepath></settings></launcher>"));

            Assert.Equal("", config.DataCollectorServiceURL);
            Assert.Equal("", config.LauncherPermissionsServiceURL);
            // A path that does not start with a backslash, such as one with a drive letter, is
            // kept as given.
            Assert.Equal("D:\\Shared\\Lic", config.LicencePath);
            // DisplayLicenceInfo defaults to true when absent, while the other three flags default
            // to false.
            Assert.True(config.DisplayLicenceInfo);
            Assert.False(config.SendLocalData || config.DisplayWelcomeScreen || config.CheckLauncherPermissions);
            Assert.Equal(_folder + "\\BRIROTEC_Offline_content.html", config.DashboardURL);
            // A flag value that is not a boolean word ("yes") makes the constructor throw rather
            // than fall back to the default.
            Assert.Throws<FormatException>(() => new SystemConfig(XDocument.Parse("<launcher><settings><sendlocaldata>yes</sendlocaldata></settings></launcher>")));
        }

        [Fact]
        public void UpdatesRewriteOnlyExistingFlags()
        {
            // The file must be named brirotec_sysconfig.xml and sit in the working directory; the
            // update calls write back to it, which is why it is reloaded from disk below.
            string file = Path.Combine(_folder, "brirotec_sysconfig.xml");
            File.WriteAllText(file, "<launcher><settings><displaywelcomescreen>true</displaywelcomescreen></settings></launcher>");
            SystemConfig config = new SystemConfig(XDocument.Load(file));

            config.UpdateDisplayWelcomeScreen(false);
            config.UpdateSendLocalData(false);

            XElement settings = XDocument.Load(file).Root.Element("settings");
            // The new value is written as "False", with a capital letter.
            Assert.Equal("False", settings.Element("displaywelcomescreen").Value);
            // Updating a flag that is not in the file does not add its element.
            Assert.Null(settings.Element("sendlocaldata"));
        }
    }
}
