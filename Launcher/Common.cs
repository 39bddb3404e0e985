/*
 * Works out where licence files live and turns licence data into display text for the launcher.
 * Licence folders come from one of two sources, chosen by product: DRM takes a licencepath setting
 * from the system XML, while the tax-return and tax-expense products take a registry install
 * folder plus a brirotec.ini file. licMgr combines these folders into one LicenceManager.
 * BuildProductType and the restriction-based GetProductType overload turn a licence's restrictions
 * into product, variant and level wording. SetConsumptionDetails fetches licence counts through
 * that manager and formats used and available figures for each category. Every file lookup uses a
 * relative name or Environment.CurrentDirectory, so the process working directory decides which
 * files are read.
 */
namespace Launcher
{
    using System;
    using System.Linq;
    using System.Xml.Linq;
    using System.Windows;
    using Iris.Licensing.OnPremise;
    using Iris.Licensing.OnPremise.IrisLicensingReference;
    using Microsoft.Win32;
    using System.IO;

    public static class Common
    {
        /// <summary>
        /// This is a relative name, so XDocument.Load resolves it against the working directory;
        /// both GetDRMLicencePath and the parameterless GetProductType load it and throw if the
        /// file is absent.
        /// </summary>
        private const string SysConfigXMLName = "brirotec_sysconfig.xml";

        /// <summary>
        /// Reports whether the tax-expense licence folder exists. Any exception from the registry
        /// or ini lookup is swallowed and gives false. A lookup that finds nothing returns an empty
        /// path, and Directory.Exists is false for that too.
        /// </summary>
        public static bool IsTEInstalled()
        {
            bool isdir = false;
            try
            {
                isdir = Directory.Exists(GetLicencePath(ProductType.TE));
            }
            catch
            { }
            return isdir;
        }

        /// <summary>
        /// Works like IsTEInstalled for the BRIROTEC platform folder: a registry or file error and
        /// an empty resolved path both give false rather than an exception.
        /// </summary>
        public static bool IsBRIROTECInstalled()
        {
            bool isdir = false;
            try
            {
                isdir = Directory.Exists(GetLicencePath(ProductType.BRIROTEC));
            }
            catch { }
            return isdir;
        }



        /// <summary>
        /// Dispatches to the lookup for the given product and does not catch its exceptions. A
        /// value outside the three enum members returns an empty string.
        /// </summary>
        public static string GetLicencePath(ProductType prd)
        {
            string path = "";

            switch (prd)
            {
                case ProductType.DRM:
                    path = GetDRMLicencePath();
                    break;

                case ProductType.BRIROTEC:
                    path = GetBRIROTECLicencePath();
                    break;

                case ProductType.TE:
                    path = GetTELicencePath();
                    break;
            }

            return path;
        }

        
        /// <summary>
        /// Reads settings/licencepath under the root of the system XML. If either element is
        /// missing, the chained Element calls throw a NullReferenceException.
        /// </summary>
        private static string GetDRMLicencePath()
        {
            XDocument doc = XDocument.Load(SysConfigXMLName);
            string path = "";

            if (doc != null)
            {
                string s = doc.Root.Element("settings").Element("licencepath").Value;

                // A value that starts with a backslash is taken as relative to the working
                // directory. For example, with current directory C:\App and licencepath \Licences,
                // the result is C:\App\Licences. Any other value, such as D:\Shared\Lic, is used
                // unchanged.
                if (s.StartsWith("\\"))
                {
                    path = Environment.CurrentDirectory + s;
                }
                else
                {
                    path = s;
                }
            }

            return path;
        }

        /// <summary>
        /// Returns the product code from the first product element under the launcher root,
        /// upper-cased so callers can compare against DRM or BRIROTEC exactly; without a product
        /// element it returns BRIROTEC. The root must be named launcher, otherwise doc.Element
        /// returns null and the call throws.
        /// </summary>
        public static string GetProductType()
        {
            XDocument doc = XDocument.Load(SysConfigXMLName);
            string productType = "BRIROTEC";

            if (doc != null)
            {
                productType = doc.Element("launcher").Elements("product").Any() ? doc.Element("launcher").Element("product").Value : "BRIROTEC";
                doc = null;
            }

            return productType.ToUpper();
        }
        
        /// <summary>
        /// Selects the lookup used by GetLicencePath: DRM reads the system XML setting, while
        /// BRIROTEC and TE read the registry and brirotec.ini.
        /// </summary>
        public enum ProductType
        {
            BRIROTEC,
            DRM,
            TE
        }
        
        /// <summary>
        /// returns the licence path of brirotec - this is based on a lookup in the registry
        /// if this is blank then it defaults the path to c:\brirotec
        /// </summary>
        /// <returns>the licence path for brirotec</returns>
        private static string GetBRIROTECLicencePath()
        {
            // The install folder comes from the InstallDir value of the BRIROTEC Software key. The
            // Wow6432Node view is tried before the plain SOFTWARE key, and if neither exists the
            // folder stays empty until the C:\BRIROTEC default is applied.
            string brirotecInstallDir = "";
            string line = "";
            string ptpinstall = (string)Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\BRIROTEC Software", "InstallDir", null);
            // if the return value is not null then we know that 32bit version of BRIROTEC has been
            // installed on a 64bit machine
            if (ptpinstall != null)
            {
                brirotecInstallDir = ptpinstall;
            }
            else
            {
                // try the 32bit version of windows here
                ptpinstall = (string)Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\BRIROTEC Software", "InstallDir", null);
                if (ptpinstall != null)
                {
                    brirotecInstallDir = ptpinstall;
                }
            }
                       
            if (brirotecInstallDir == "") // 2.2.5 If install path blank then set to default (needed for some customers)
            {
                brirotecInstallDir = @"C:\BRIROTEC";
            }

            string path = "";
            bool platform = false;
            
            // Only brirotec.ini in the install folder is read. If that file is missing, or no
            // qualifying line is found, the method returns an empty string, which callers that use
            // Directory.Exists treat as not installed.
            if (File.Exists(brirotecInstallDir + @"\brirotec.ini"))
            {
                using (StreamReader sr = new StreamReader(brirotecInstallDir + @"\brirotec.ini"))
                {
                    while ((line = sr.ReadLine()) != null)
                    {
                        // Both the marker and the key are matched as case-insensitive substrings
                        // anywhere in a line. A databasedir line counts only once some line at or
                        // before it has mentioned platform, so an earlier databasedir entry is
                        // skipped. The first qualifying line ends the scan.
                        if (line.ToLower().Contains("platform"))
                            platform = true;                        
                        if (line.ToLower().Contains("databasedir"))
                        {                           
                            if (platform == true)
                            {
                                // Keeps everything after the last equals sign, so
                                // DatabaseDir=D:\Data\Licences gives D:\Data\Licences. A line with
                                // no equals sign is returned whole, because LastIndexOf gives -1.
                                // Any spaces after the sign are kept.
                                path = line.Substring(line.LastIndexOf("=") + 1, line.Length - (line.LastIndexOf("=") + 1));
                                break;
                            }                            
                        }
                    }
                    sr.Close();
                }
            }

            return path;
        }
        

        /// <summary>
        /// Returns the boolean of the first restriction whose key matches exactly, including case.
        /// A missing key, or a value that Boolean.TryParse rejects, gives false; True, true and
        /// TRUE all parse as true.
        /// </summary>
        private static bool GetRestrictionValue(LicenceRestriction[] restrictions, string key)
        {
            bool val = false;
            foreach (LicenceRestriction r in restrictions)
            {
                if (r.RestrictionKey.Equals(key))
                {
                    Boolean.TryParse(r.RestrictionValue, out val);
                    break;
                }
            }

            return val;
        }

        private static int GetClientCount(LicenceRestriction[] restrictions)
        {
            // With no Clients key the count stays 999999, which every tier switch maps to
            // Unrestricted. A Clients value that int.TryParse rejects sets the count to 0, which
            // also falls into the default branches.
            int val = 999999; // default value 
            foreach (LicenceRestriction r in restrictions)
            {
                if (r.RestrictionKey.Equals("Clients"))
                {
                    int.TryParse(r.RestrictionValue, out val);
                    break;
                }
            }

            return val;
        }

        /// <summary>
        /// Builds the LicenceManager for the configured product. For DRM it uses the single folder
        /// from the system XML without checking that it exists. Otherwise it resolves the BRIROTEC
        /// and tax-expense folders and builds a manager for whichever of them exist; the two-path
        /// constructor takes the tax-expense path first.
        /// </summary>
        public static LicenceManager licMgr()
        {
            // This manager is returned unchanged, with no LicensePath set, when the product is not
            // DRM and neither folder exists, so callers never receive null.
            LicenceManager lm = new LicenceManager();

            // check the product type in the sys.config
            if (GetProductType() == "DRM")
            {
                lm = new LicenceManager();
                lm.LicensePath = GetLicencePath(ProductType.DRM);
            }
            else
            {                
                string BRIROTECLicPath = GetLicencePath(ProductType.BRIROTEC);
                string TaxExpLicPath = GetLicencePath(ProductType.TE);

                if (Directory.Exists(BRIROTECLicPath) && Directory.Exists(TaxExpLicPath))
                {
                    lm = new LicenceManager(TaxExpLicPath, BRIROTECLicPath);
                }
                else if (Directory.Exists(BRIROTECLicPath))
                {
                    lm = new LicenceManager();
                    lm.LicensePath = BRIROTECLicPath;
                }
                else if (Directory.Exists(TaxExpLicPath))
                {
                    lm = new LicenceManager();
                    lm.LicensePath = TaxExpLicPath;
                }
            }

            return lm;
        }

        /// <summary>
        /// Produces a one-line description made of the product name, a dash, the variant and the
        /// level. The key's ProductType picks the product family. The return families are graded by
        /// the Clients count. Every other type is graded by boolean restrictions, which may also
        /// override the variant.
        /// </summary>
        public static string BuildProductType(IrisLicenseKey licKey)
        {
            string productNameLine1 = string.Empty;
            string productNameLine2 = string.Empty;
            string variant = licKey.Variant;

            switch (licKey.ProductType)
            {
                case "CTReturn":
                    productNameLine1 = "BRIROTEC CT Platform";
                    // Only exact counts select a tier. For CT, 10 gives Entry level and 25 gives
                    // Intermediate; any other count, such as 15 or the 999999 no-key default,
                    // falls to Unrestricted.
                    switch (GetClientCount(licKey.Restrictions))
                    {
                        case 10:
                            productNameLine2 = "Entry level ";
                            break;
                        case 25:
                            productNameLine2 = "Intermediate";
                            break;
                        default:
                            productNameLine2 = "Unrestricted";
                            break;
                    }
                    break;

                case "Individual":
                    productNameLine1 = "BRIROTEC Tax Return";
                    switch (GetClientCount(licKey.Restrictions))
                    {
                        // Tax Return tiers sit higher than the CT ones: 25 clients is Entry level
                        // and 50 is Intermediate.
                        case 25:
                            productNameLine2 = "Entry level ";
                            break;
                        case 50:
                            productNameLine2 = "Intermediate";
                            break;
                        default:
                            productNameLine2 = "Unrestricted";
                            break;
                    }
                    break;

                case "Partnership":
                    productNameLine1 = "BRIROTEC Partnership Return";
                    switch (GetClientCount(licKey.Restrictions))
                    {
                        case 10:
                            productNameLine2 = "Entry level ";
                            break;
                        default: // 25 and 999999
                            productNameLine2 = "Unrestricted";
                            break;
                    }
                    break;

                case "Trust":
                    productNameLine1 = "BRIROTEC Trust Return";
                    switch (GetClientCount(licKey.Restrictions))
                    {
                        case 10:
                            productNameLine2 = "Entry level ";
                            break;
                        case 25:
                            productNameLine2 = "Intermediate";
                            break;
                        default:
                            productNameLine2 = "Unrestricted";
                            break;
                    }
                    break;

                default: // this includes xml as well
                    productNameLine1 = "BRIROTEC Tax Expense ";
                    // The eight combinations are tested in order and the first match wins: Advisor
                    // before Employer, EntryLevel before Unrestricted, and Network before Single.
                    // So a key with Advisor, Employer, EntryLevel and Network all true is
                    // described as Advisers, Network, Entry level. If none matches, the name stays
                    // BRIROTEC Tax Expense with its trailing space, the key's own Variant is kept
                    // and the level is empty.
                    if (GetRestrictionValue(licKey.Restrictions, "Advisor") &&
                        GetRestrictionValue(licKey.Restrictions, "EntryLevel") &&
                        GetRestrictionValue(licKey.Restrictions, "Network"))
                    {
                        productNameLine1 += "Advisers";
                        variant = "Network";
                        productNameLine2 = "Entry level ";
                    }
                    else if (GetRestrictionValue(licKey.Restrictions, "Advisor") &&
                        GetRestrictionValue(licKey.Restrictions, "EntryLevel") &&
                        GetRestrictionValue(licKey.Restrictions, "Single"))
                    {
                        productNameLine1 += "Advisers";
                        variant = "Single";
                        productNameLine2 = "Entry level ";
                    }
                    else if (GetRestrictionValue(licKey.Restrictions, "Advisor") &&
                        GetRestrictionValue(licKey.Restrictions, "Unrestricted") &&
                        GetRestrictionValue(licKey.Restrictions, "Network"))
                    {
                        productNameLine1 += "Advisers";
                        variant = "Network";
                        productNameLine2 = "Unrestricted";
                    }
                    else if (GetRestrictionValue(licKey.Restrictions, "Advisor") &&
                        GetRestrictionValue(licKey.Restrictions, "Unrestricted") &&
                        GetRestrictionValue(licKey.Restrictions, "Single"))
                    {
                        productNameLine1 += "Advisers";
                        variant = "Single";
                        productNameLine2 = "Unrestricted";
                    }
                    else if (GetRestrictionValue(licKey.Restrictions, "Employer") &&
                        GetRestrictionValue(licKey.Restrictions, "EntryLevel") &&
                        GetRestrictionValue(licKey.Restrictions, "Network"))
                    {
                        productNameLine1 += "Employers";
                        variant = "Network";
                        productNameLine2 = "Entry level ";
                    }
                    else if (GetRestrictionValue(licKey.Restrictions, "Employer") &&
                        GetRestrictionValue(licKey.Restrictions, "EntryLevel") &&
                        GetRestrictionValue(licKey.Restrictions, "Single"))
                    {
                        productNameLine1 += "Employers";
                        variant = "Single";
                        productNameLine2 = "Entry level ";
                    }
                    else if (GetRestrictionValue(licKey.Restrictions, "Employer") &&
                        GetRestrictionValue(licKey.Restrictions, "Unrestricted") &&
                        GetRestrictionValue(licKey.Restrictions, "Network"))
                    {
                        productNameLine1 += "Employers";
                        variant = "Network";
                        productNameLine2 = "Unrestricted";
                    }
                    else if (GetRestrictionValue(licKey.Restrictions, "Employer") &&
                        GetRestrictionValue(licKey.Restrictions, "Unrestricted") &&
                        GetRestrictionValue(licKey.Restrictions, "Single"))
                    {
                        productNameLine1 += "Employers";
                        variant = "Single";
                        productNameLine2 = "Unrestricted";
                    }

                    break;
            }

            // For example, an Individual key with Variant Single and Clients 50 gives BRIROTEC Tax
            // Return - Single Intermediate. A CT key with Variant Network and Clients 10 gives
            // BRIROTEC CT Platform - Network Entry level, ending in a space.
            return string.Format("{0} - {1} {2}", productNameLine1, variant, productNameLine2);
        }

        /// <summary>
        /// Fills the two caller strings with per-category usage for a licence key, fetching the
        /// details through the manager from licMgr. If both fetch attempts return null, the ref
        /// strings keep whatever the caller passed in; otherwise both are reset and rebuilt.
        /// </summary>
        public static void SetConsumptionDetails(ref string AvailableInfo, ref string UsedInfo, string licenceKey)
        {
            LicenceManager lm = licMgr();
            DrummohrLicenceDetails ldetails = null;
            ldetails = lm.LoadDrummohrLicenceDetailsFromWebSeviceForNew(licenceKey);
            // A null result triggers exactly one retry with the same key. Exceptions from the call
            // are not caught here and reach the caller.
            if (ldetails == null)
            {
                ldetails = lm.LoadDrummohrLicenceDetailsFromWebSeviceForNew(licenceKey);
            }
            if (ldetails != null)
            {
                UsedInfo = "";
                AvailableInfo = "";
                // Categories are added in the order TA, CT, TR, each only when its total is above
                // zero, and are separated by a comma and a space. The used figure is the total
                // minus the available count.
                if (ldetails.TATotalLicences > 0)
                {
                    // For example, TA total 5 with 2 available, CT total 0, and TR total 3 with 3
                    // available give UsedInfo TA 3, TR 0 and AvailableInfo TA 2, TR 3. If every
                    // total is zero, both strings end up empty.
                    UsedInfo = "TA " + (ldetails.TATotalLicences - ldetails.TALicencesAvailable);
                    AvailableInfo = "TA " + ldetails.TALicencesAvailable;
                }
                if (ldetails.CompanyTotalLicences > 0)
                {
                    if (UsedInfo.Length > 0)
                    {
                        UsedInfo = UsedInfo + ", ";
                    }
                    if (AvailableInfo.Length > 0)
                    {
                        AvailableInfo = AvailableInfo + ", ";
                    }
                    UsedInfo = UsedInfo + "CT " + (ldetails.CompanyTotalLicences - ldetails.CompanyLicencesAvailable);
                    AvailableInfo = AvailableInfo + "CT " + ldetails.CompanyLicencesAvailable;
                }
                if (ldetails.TrustsTotalLicences > 0)
                {
                    if (UsedInfo.Length > 0)
                    {
                        UsedInfo = UsedInfo + ", ";
                    }
                    if (AvailableInfo.Length > 0)
                    {
                        AvailableInfo = AvailableInfo + ", ";
                    }
                    UsedInfo = UsedInfo + "TR " + (ldetails.TrustsTotalLicences - ldetails.TrustsLicencesAvailable);
                    AvailableInfo = AvailableInfo + "TR " + ldetails.TrustsLicencesAvailable;
                }
            }
        }

        /// <summary>
        /// Turns the i, c and t restrictions into a phrase naming Tax Assistant, Company and
        /// Trusts, matching the keys case-insensitively. activeState chooses how values are read:
        /// as booleans, or as counts where any value above zero means the item is present. When a
        /// key is repeated, the later one overrides, except that an unparsable count leaves the
        /// flag unchanged.
        /// </summary>
        public static string GetProductType(LicenceRestriction[] restrict, bool activeState)
        {
            bool hasTaxAssistant = false;
            bool hasCompany = false;
            bool hasTrusts = false;
            string buildLicString = "";
            int res = 0;

            foreach (LicenceRestriction r in restrict)
            {
                switch (r.RestrictionKey.ToLower())
                {
                    // In the active state, Boolean.TryParse sets the flag to false for an
                    // unparsable value. Otherwise a count such as 3 sets it true, 0 or a negative
                    // number sets it false, and text that is not an integer leaves the previous
                    // value.
                    case "i":
                        if (activeState)
                        {
                            Boolean.TryParse(r.RestrictionValue, out hasTaxAssistant);
                            break;
                        }
                        else
                        {
                            if (Int32.TryParse(r.RestrictionValue, out res))
                            {
                                hasTaxAssistant = res > 0 ? true : false;
                            }

                        }
                        break;
                    case "c":
                        if (activeState)
                        {
                            Boolean.TryParse(r.RestrictionValue, out hasCompany);
                            break;
                        }
                        else
                        {
                            if (Int32.TryParse(r.RestrictionValue, out res))
                            {
                                hasCompany = res > 0 ? true : false;
                            }
                        }
                        break;
                    case "t":
                        if (activeState)
                        {
                            Boolean.TryParse(r.RestrictionValue, out hasTrusts);
                            break;
                        }
                        else
                        {
                            if (Int32.TryParse(r.RestrictionValue, out res))
                            {
                                hasTrusts = res > 0 ? true : false;
                            }
                        }
                        break;

                    default:
                        break;
                }
            }

            // Items are joined in English list style. i, c and t give Tax Assistant, Company and
            // Trusts. i and c give Tax Assistant and Company. c and t give Company and Trusts. i
            // and t give Tax Assistant and Trusts. No flags give an empty string.
            buildLicString = "";
            if (hasTaxAssistant)
            {
                buildLicString = "Tax Assistant";
            }

            if (hasCompany)
            {
                if (buildLicString.Length > 0)
                {
                    if (hasTrusts) { buildLicString = buildLicString + ", "; }
                    else { buildLicString = buildLicString + " and "; }
                }
                buildLicString = buildLicString + "Company";
            }

            if (hasTrusts)
            {
                if (buildLicString.Length > 0) { buildLicString = buildLicString + " and "; }
                buildLicString = buildLicString + "Trusts";
            }

            return buildLicString;
        }

        
        /// <summary>
        /// returns the licence path of tax expense - this is based on a lookup in the registry
        /// if this is blank then it defaults the path to c:\brirotec
        /// </summary>
        /// <returns>the licence path fortaxexpense</returns>
        private static string GetTELicencePath()
        {
            // Mirrors the BRIROTEC lookup, but reads the TEInstallDir registry value and takes the
            // first databasedir line at or after a line mentioning taxexpense. Both lookups read
            // brirotec.ini from their install folder, and both folders default to C:\BRIROTEC. So
            // with no registry entries they read the same file and differ only in which marker
            // they wait for.
            string teInstallDir = "";
            string line = "";
            string teinstall = (string)Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\BRIROTEC Software", "TEInstallDir", null);
            // if the return value is not null then we know that 32bit version of BRIROTEC has been
            // installed on a 64bit machine
            if (teinstall != null)
            {
                teInstallDir = teinstall;
            }
            else
            {
                // try the 32bit version of windows here
                teinstall = (string)Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\BRIROTEC Software", "TEInstallDir", null);
                if (teinstall != null)
                {
                    teInstallDir = teinstall;
                }
            }

            if (teInstallDir == "") // 2.2.5 If install path blank then set to default (needed for some customers)
            {
                teInstallDir = @"C:\BRIROTEC";
            }

            string path = "";
            bool taxexpense = false;
            
            if (File.Exists(teInstallDir + @"\brirotec.ini"))
            {
                using (StreamReader sr = new StreamReader(teInstallDir + @"\brirotec.ini"))
                {
                    while ((line = sr.ReadLine()) != null)
                    {
                        // The match is a case-insensitive substring test, so lines such as
                        // [TaxExpense] or TaxExpenseEnabled=1 both start the search. The value
                        // after the last equals sign is taken, as in the BRIROTEC lookup.
                        if (line.ToLower().Contains("taxexpense"))
                            taxexpense = true;                        
                        if (line.ToLower().Contains("databasedir"))
                        {                           
                            if (taxexpense == true)
                            {
                                path = line.Substring(line.LastIndexOf("=") + 1, line.Length - (line.LastIndexOf("=") + 1));
                                break;
                            }                            
                        }
                    }
                    sr.Close();
                }
            }

            return path;
        }

    }
}
