/*
 * Stand-in for the maker's licence manager, which is not available, and for the licence server
 * behind it, which cannot be reached. It lists the *.lic files in its licence folders but verifies
 * none of them: GetLicenceKey gives null and GetValidDRMLicences gives none. It reports no licence
 * server, and every server call refuses: queries answer false or null, downloads and removals
 * throw. No licence is made or activated.
 */
using System;
using System.IO;
using System.Linq;
using Iris.Licensing.OnPremise.IrisLicensingReference;

namespace Iris.Licensing.OnPremise
{
    public class LicenceManager
    {
        private const string NoServer = "No licence server is available.";
        private string _licensePath = "\\";
        private string _teLicencePath = "\\";

        public LicenceManager()
        {
        }

        public LicenceManager(string licencePath)
        {
            LicensePath = licencePath;
        }

        public LicenceManager(string teLicencePath, string licencePath)
        {
            TELicencePath = teLicencePath;
            LicensePath = licencePath;
        }

        /// <summary>
        /// Kept with one trailing backslash, so an unset or empty path reads back as "\", which the
        /// licence windows report as an incorrect licence path.
        /// </summary>
        public string LicensePath
        {
            get { return _licensePath; }
            set { _licensePath = WithTrailingSeparator(value); }
        }

        public string TELicencePath
        {
            get { return _teLicencePath; }
            set { _teLicencePath = WithTrailingSeparator(value); }
        }

        public string AppName { get; set; }

        /// <summary>
        /// The names, without extension, of the *.lic files in the licence folders.
        /// </summary>
        public string[] GetAllDownloadedLicenses()
        {
            return new[] { _licensePath, _teLicencePath }
                .Where(path => path.Length > 1 && Directory.Exists(path))
                .SelectMany(path => Directory.GetFiles(path, "*.lic"))
                .Select(Path.GetFileNameWithoutExtension)
                .Distinct()
                .ToArray();
        }

        public IrisLicenseKey GetLicenceKey(string licence)
        {
            return null;
        }

        public string[] GetValidDRMLicences(string path)
        {
            return new string[0];
        }

        public bool UsesNewLicencing()
        {
            return false;
        }

        public bool IsConnectedToInternet()
        {
            return false;
        }

        public IrisLicenseKey[] DownloadLicencesByCustID(string customerId)
        {
            throw new InvalidOperationException(NoServer);
        }

        public bool IsActivatedCloud(string licenceGuid)
        {
            return false;
        }

        public bool ActivateLicence(string licenceGuid)
        {
            return false;
        }

        public bool GetLicence(string licenceGuid)
        {
            return false;
        }

        public bool UpdateLicenceRestrictions(string licenceGuid, LicenceRestriction[] restrictions, DateTime endDate, string updateKey)
        {
            return false;
        }

        public string UpdateEndDate(string licenceGuid, DateTime endDate, LicenceRestriction[] restrictions, string updateKey)
        {
            return string.Empty;
        }

        public DrummohrLicenceDetails LoadDrummohrLicenceDetailsFromWebSeviceForNew(string licenceGuid)
        {
            return null;
        }

        public DrummohrLicenceDetails ActivateDrummohrLicence(string licenceGuid, bool taxAssistant, bool company, bool trusts)
        {
            return null;
        }

        public void RemoveDrummohrLicence(string licenceGuid)
        {
            throw new InvalidOperationException(NoServer);
        }

        public bool RemoveDrummohrLicenceFromGrid(string licenceGuid, out DrummohrLicenceDetails details)
        {
            details = null;
            return false;
        }

        public bool IsTE_Adviser_EntryLevel_Network(string licenceGuid) { return false; }
        public bool IsTE_Adviser_EntryLevel_SingleUser(string licenceGuid) { return false; }
        public bool IsTE_Adviser_Unrestricted_Network(string licenceGuid) { return false; }
        public bool IsTE_Adviser_Unrestricted_SingleUser(string licenceGuid) { return false; }
        public bool IsTE_Employer_EntryLevel_Network(string licenceGuid) { return false; }
        public bool IsTE_Employer_EntryLevel_SingleUser(string licenceGuid) { return false; }
        public bool IsTE_Employer_Unrestricted_Network(string licenceGuid) { return false; }
        public bool IsTE_Employer_Unrestricted_SingleUser(string licenceGuid) { return false; }

        private static string WithTrailingSeparator(string path)
        {
            return (path ?? string.Empty).TrimEnd('\\') + "\\";
        }
    }
}
