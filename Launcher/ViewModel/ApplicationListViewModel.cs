/*
 * Drives the launcher's main window: the constructor reads brirotec_sysconfig.xml into a SystemConfig,
 * picks the product, builds a tax-year list with the newest year first, and splits every
 * configured product heading into found and not-found applications. Applications are looked up
 * first by a registry install path and then by scanning an ordered folder list made of the working
 * directory, configured folders on every fixed drive, and folders the user added. Each found
 * program becomes a CommandViewModel whose RelayCommand starts it; year-specific programs are
 * formatted with SelectedTaxYear only at launch time. The view binds to the read-only collections,
 * visibility properties and lazily built commands, and the properties dialog rebuilds everything
 * by calling LoadSystemConfig again.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Configuration.Assemblies;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using System.Xml.Linq;
using Launcher.Model;
using Microsoft.Win32;

namespace Launcher.ViewModel
{
    /// <summary>
    /// View model bound to the launcher window; all of its state comes from two XML files in the
    /// working directory, brirotec_sysconfig.xml for products and brirotec_userconfig.xml for the monthly
    /// send date, plus the user properties view model.
    /// </summary>
    public class ApplicationListViewModel : ViewModelBase
    {
        #region Constants
        /// <summary>
        /// Loaded relative to the process working directory, so XDocument.Load only finds it when
        /// the launcher runs from the folder that holds it; a missing or malformed file throws, and
        /// the constructor's catch reports it.
        /// </summary>
        private const string SystemConfigXMLName = "brirotec_sysconfig.xml";
        #endregion Constants
        #region Enums
        /// <summary>
        /// Chosen from the product element of the system config; any value other than "drm"
        /// (case-insensitive) gives BRIROTEC, and the value picks the resource strings, licence windows
        /// and registry step used later.
        /// </summary>
        private enum ProductType
        {
            BRIROTEC,
            DRM,
        }
        #endregion Enums
        #region Fields

        /// <summary>
        /// Holds the dashboard URL after construction; LaunchProductWebpage also writes to it but
        /// raises no change notification.
        /// </summary>
        private string _webAddress = string.Empty;
        /// <summary>
        /// Null until LoadSystemConfig succeeds, so members that read it after a failed start-up
        /// see null unless they test for it, as LicenceLinkVisibility does.
        /// </summary>
        private Launcher.Model.SystemConfig _config;
        private ProductType _product;
        /// <summary>
        /// One ProductHeader per prdheading element, in document order; a header is kept even when
        /// none of its applications was found.
        /// </summary>
        private System.Collections.ObjectModel.ReadOnlyCollection<Launcher.Model.ProductHeader> _installedApps;
        /// <summary>
        /// Has the same headings as _installedApps, but each header holds only the not-found
        /// applications that have a product web page.
        /// </summary>
        private System.Collections.ObjectModel.ReadOnlyCollection<Launcher.Model.ProductHeader> _otherApps;
        /// <summary>
        /// Years run from newest to oldest; the list is empty when the configured range is missing
        /// or not strictly increasing.
        /// </summary>
        private System.Collections.ObjectModel.ReadOnlyCollection<string> _taxYears;
        private string _selectedTaxYear;
        private RelayCommand _displayPropertiesCommand;
        private RelayCommand _displayLicenceCommand;
        private RelayCommand _displayHelpCommand;
        private RelayCommand _displayAboutCommand;
        /// <summary>
        /// Created before the system config is loaded because GetExpectedFolderList reads its
        /// FolderList while the application list is built.
        /// </summary>
        private ApplicationPropertiesViewModel _appViewProperties;
        #endregion
        /// <summary>
        /// The order of steps matters: user properties come first because the folder search needs
        /// them, and the system config comes next because telemetry, the dashboard URL and
        /// ProductIconPath all depend on _config and _product. Any exception is shown in a stop
        /// dialog, and the object keeps whatever state it had built by then.
        /// </summary>
        public ApplicationListViewModel()
        {
            try
            {
                //Load the application properties from user config file
                _appViewProperties = new ApplicationPropertiesViewModel();
                //Load the configuration details
                this.LoadSystemConfig();
                //Send local machine data if set (Telemetry)
                if (_config.SendLocalData && Model.BrowserFunctions.IsConnectedToInternet())
                {
                    // With SendLocalData set, the monthly check still runs and moves the stored
                    // next date forward when it is due, but its result does not decide whether
                    // data is sent.
                    this.IsPhoneHomeDataMonthlyInterval();
                    // GetInstalledApplicationList reads _installedApps, which LoadSystemConfig has
                    // already filled at this point.
                    Launcher.Model.SendLocalMachineData sender = new Launcher.Model.SendLocalMachineData();
                    sender.StartBackgroundTask(_config, this.GetInstalledApplicationList());
                }
                else if (Model.BrowserFunctions.IsConnectedToInternet() && this.IsPhoneHomeDataMonthlyInterval())
                {
                    // On this branch data is sent only when a connection exists and the monthly
                    // check returns true; the && stops the check, and its write to
                    // brirotec_userconfig.xml, from running when offline.
                    Launcher.Model.SendLocalMachineData sender = new Launcher.Model.SendLocalMachineData();
                    sender.StartBackgroundTask(_config, this.GetInstalledApplicationList());
                }
                //Set the welcome screen path
                _webAddress = _config.DashboardURL;
                // WebAddress has no setter, so the change is announced by hand after the field is
                // written.
                OnPropertyChanged("WebAddress");
                //Display welcome screen
                if (_config.DisplayWelcomeScreen)
                {
                    this.LoadWelcomeScreen();
                }

                // Copies the icon path for the chosen product onto the user properties view model;
                // it has to follow LoadSystemConfig because ProductIconPath depends on _product.
                _appViewProperties.ProductIconPath = this.ProductIconPath;

                // The warning appears only when the configured XP warning switch is on and the
                // machine really runs XP.
                if (Model.OperatingSystemVersion.DisplayXPWarningMessage() && Model.OperatingSystemVersion.IsRunningXP())
                {
                    string warningMessage = "Warning: You are using Windows XP which is an unsupported operating system by Microsoft and {0}. Continuing to use {0} on Windows XP is a threat to your business continuity therefore we advise that you upgrade your operating system.";
                    // Both {0} placeholders get the same product name: "BRIROTEC" for BRIROTEC and the other
                    // literal for DRM.
                    MessageBox.Show(string.Format(warningMessage, _product == ProductType.BRIROTEC ? "BRIROTEC" : "Quavito"), "Unsupported version of Windows", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception genException)
            {
                // Only the exception message is shown, and the launcher goes on running with
                // partial state.
                MessageBox.Show("Failed to initialise launcher application\n" + genException.Message, "Start up error...", MessageBoxButton.OK, MessageBoxImage.Stop);
            }
        }
        #region Public Properties
        /// <summary>
        /// Returns the parsed system configuration, or null if loading failed.
        /// </summary>
        public SystemConfig SystemConfiguation
        {
            get
            {
                return _config;
            }
        }
        public ApplicationPropertiesViewModel UserConfiguation
        {
            get
            {
                return _appViewProperties;
            }
        }
        public string WebAddress
        {
            get
            {
                return _webAddress;
            }
        }
        /// <summary>
        /// Points at brirotec_loading.html in the working directory, whatever the configuration says.
        /// </summary>
        public string WebAddressDummy
        {
            get
            {
                return (Environment.CurrentDirectory + "\\brirotec_loading.html");
            }
        }
        /// <summary>
        /// The resource string depends on _product; the empty default is reached only for a value
        /// outside the enum.
        /// </summary>
        public string LauncherTitle
        {
            get
            {
                string productTitle = string.Empty;
                switch (_product)
                {
                    case ProductType.BRIROTEC:
                        productTitle = Properties.Resources.LauncherTitle_BRIROTEC; 
                        break;
                    case ProductType.DRM:
                        productTitle = Properties.Resources.LauncherTitle_DRM;
                        break;
                }
                return (productTitle);
            }
        }
        /// <summary>
        /// Chooses the logo resource by product the same way LauncherTitle chooses the title.
        /// </summary>
        public string ProductLogoPath
        {
            get
            {
                string logoPath = string.Empty;
                switch (_product)
                {
                    case ProductType.BRIROTEC:
                        logoPath = Properties.Resources.ProductLogoPath_BRIROTEC;
                        break;
                    case ProductType.DRM:
                        logoPath = Properties.Resources.ProductLogoPath_DRM;
                        break;
                }
                return (logoPath);
            }
        }
        /// <summary>
        /// The constructor also copies this value onto the user properties view model.
        /// </summary>
        public string ProductIconPath
        {
            get
            {
                string logoPath = string.Empty;
                switch (_product)
                {
                    case ProductType.BRIROTEC:
                        logoPath = Properties.Resources.ProductIconPath_BRIROTEC;
                        break;
                    case ProductType.DRM:
                        logoPath = Properties.Resources.ProductIconPath_DRM;
                        break;
                }
                return (logoPath);
            }
        }
        /// <summary>
        /// LoadApplicationList replaces the whole collection; after a reload from the properties
        /// dialog the view is notified by name.
        /// </summary>
        public System.Collections.ObjectModel.ReadOnlyCollection<Launcher.Model.ProductHeader> InstalledApplications
        {
            get
            {
                return _installedApps;
            }
        }
        public System.Collections.ObjectModel.ReadOnlyCollection<Launcher.Model.ProductHeader> OtherApplications
        {
            get
            {
                return _otherApps;
            }
        }
        public System.Collections.ObjectModel.ReadOnlyCollection<string> TaxYearsToView
        {
            get
            {
                return _taxYears;
            }
        }
        /// <summary>
        /// Year-specific launch commands read this value when they run, so a new selection
        /// redirects all of them without rebuilding any command.
        /// </summary>
        public string SelectedTaxYear
        {
            get
            {
                return _selectedTaxYear;
            }
            set
            {
                // A repeated selection of the same year returns early and raises no notification.
                if (_selectedTaxYear == value)
                    return;

                _selectedTaxYear = value;
                OnPropertyChanged("SelectedTaxYear");
            }
        }
        /// <summary>
        /// Collapsed when the user properties forbid opening the dashboard; the properties dialog
        /// raises a HideGadgets change so this is read again.
        /// </summary>
        public Visibility HideGadgets
        {
            get
            {
                if (!_appViewProperties.AllowDashboardOpen)
                {
                    return Visibility.Collapsed;
                }
                else
                {
                    return Visibility.Visible;
                }
            }
        }
        /// <summary>
        /// Adds up the applications in all other-product headers: headers holding 0, 2 and 1
        /// entries give 3 and show the section, and all-empty headers give 0 and collapse it. It
        /// needs _otherApps to have been loaded.
        /// </summary>
        public Visibility OtherProductsVisibility
        {
            get
            {
                int appCount = 0;
                foreach (ProductHeader prdHeader in _otherApps)
                {
                    appCount += prdHeader.Applications.Count;
                }
                if (appCount <= 0)
                {
                    return Visibility.Collapsed;
                }
                else
                {
                    return Visibility.Visible;
                }
            }
        }
        #endregion Public Properties
        #region Commands
        /// <summary>
        /// Each command is built on first access and cached, so the view always gets the same
        /// instance.
        /// </summary>
        public ICommand DisplayPropertiesCommand
        {
            get
            {
                if (_displayPropertiesCommand == null)
                    _displayPropertiesCommand = new RelayCommand((param) => DisplayApplicationListProperties());

                return _displayPropertiesCommand;
            }
        }
        /// <summary>
        /// Runs the same licence flow that LaunchApplication uses for a DRM activate.exe entry.
        /// </summary>
        public ICommand DisplayLicenceCommand
        {
            get
            {
                if (_displayLicenceCommand == null)
                    _displayLicenceCommand = new RelayCommand((param) => DisplayLicenceProperties());

                return _displayLicenceCommand;
            }
        }
        /// <summary>
        /// Opens a new non-modal help window on every run.
        /// </summary>
        public ICommand DisplayHelpCommand
        {
            get
            {
                if (_displayHelpCommand == null)
                    _displayHelpCommand = new RelayCommand((param) => this.LoadHelpScreen());

                return _displayHelpCommand;
            }
        }
        /// <summary>
        /// Opens the About window as a modal dialog owned by the active window.
        /// </summary>
        public ICommand DisplayAboutCommand
        {
            get
            {
                if (_displayAboutCommand == null)
                    _displayAboutCommand = new RelayCommand((param) => this.LoadAboutScreen());

                return _displayAboutCommand;
            }
        }
        #endregion Commands
        #region Methods
        /// <summary>
        /// Tests _config for null so the binding still works after a failed start-up.
        /// </summary>
        public Visibility LicenceLinkVisibility
        {
            get
            {
                if(_config != null && _config.DisplayLicenceInfo)
                {
                    return Visibility.Visible;
                }
                else
                {
                    return Visibility.Collapsed;
                }
            }
        }
        #endregion Methods

        #region Private Methods*
        /// <summary>
        /// Reads the XML once and builds every list from that document; the tax years must exist
        /// before LoadApplicationList runs because year-specific file checks loop over _taxYears. A
        /// second call, made from the properties dialog, replaces the config, product, years,
        /// selected year and both application lists, and sets the selection back to the newest
        /// year.
        /// </summary>
        private void LoadSystemConfig()
        {
            // XDocument.Load throws when the file is missing or not valid XML, so the caller's
            // catch handles those cases.
            XDocument xdoc = XDocument.Load(SystemConfigXMLName);
            if (xdoc != null)
            {
                _config = new SystemConfig(xdoc);
                _product = this.GetProduct(xdoc); 
                _taxYears = new ReadOnlyCollection<string>(CreateTaxYearDetails(xdoc));
                if(_taxYears.Count > 0)
                {
                    // The list is built in descending order, so the first entry is the newest
                    // year.
                    this.SelectedTaxYear = _taxYears[0]; 
                }
                this.LoadApplicationList(xdoc);
                //Release memory
                xdoc = null;
            }

            //Set Tax Assistant registry installation path key -- needed for TP30 and 31
            if(_product == ProductType.DRM)
            {
                // For DRM, CreateSubKey opens the current-user Tax Assistant installation key, or
                // creates it, and the working directory is stored as its Folder value; any
                // registry error is swallowed so start-up goes on.
                try
                {
                    using (RegistryKey regKey = Registry.CurrentUser.CreateSubKey(@"Software\VB and VBA Program Settings\Tax Assistant\Installation"))
                    {
                        if (regKey != null)
                        {
                            regKey.SetValue("Folder", Environment.CurrentDirectory);
                        }
                    }
                }
                catch { }
            }
        }
        
        /// <summary>
        /// Gives BRIROTEC when there is no document or no product element; only the first product
        /// element is read, and it is compared in lower case.
        /// </summary>
        private ProductType GetProduct(XDocument xdoc)
        {
            ProductType product = ProductType.BRIROTEC;

            if (xdoc != null)
            {
                // Any() only covers a missing product child; the launcher root element must exist.
                string productXML = xdoc.Element("launcher").Elements("product").Any() ? xdoc.Element("launcher").Element("product").Value : ProductType.BRIROTEC.ToString();
                if (productXML.ToLower().Equals("drm"))
                {
                    product = ProductType.DRM;
                }
            }
            return (product);
        }

        /// <summary>
        /// Reads the first taxyears element and lists every year from maxtaxyear down to mintaxyear
        /// inclusive. For example, 2013 and 2016 give 2016, 2015, 2014, 2013. Equal bounds, min
        /// above max, or a missing or non-numeric bound (which leaves 0) give an empty list.
        /// </summary>
        private List<string> CreateTaxYearDetails(XDocument xdoc)
        {
            List<string> taxYearList = new List<string>();
            int minYear = 0, maxYear = 0; 
            // DefaultIfEmpty uses this element when the document has no taxyears element, so
            // First() below always has an item and both bounds fall back to "0".
            XElement taxyears = new XElement("taxyears",new XAttribute("mintaxyear","0"),new XAttribute("maxtaxyear","0"));
            var yearValues = from years in xdoc.Descendants("taxyears").DefaultIfEmpty(taxyears)
                             select new
                             {
                                 minTaxYear = years.Attributes("mintaxyear").Any() ? (years.Attribute("mintaxyear").Value) : "0",
                                 maxTaxYear = years.Attributes("maxtaxyear").Any() ? (years.Attribute("maxtaxyear").Value) : "0",
                             };
            // Each First() runs the query again; a failed parse leaves the bound at 0, and the
            // range test below then rejects it.
            int.TryParse(yearValues.First().minTaxYear, out minYear);
            int.TryParse(yearValues.First().maxTaxYear, out maxYear);

            if (minYear > 0 && maxYear > 0 && minYear < maxYear)
            {
                for (int cnt = maxYear; cnt >= minYear; cnt--)
                {
                    taxYearList.Add(cnt.ToString());
                }
            }
            return taxYearList;
        }

        /// <summary>
        /// Builds a DataArgs synchronously from the machine name, default browser, launcher
        /// assembly version, found application names and OS version, uploads it through a
        /// DataCollectorService at the configured URL, and returns true only when no exception was
        /// thrown.
        /// </summary>
        private bool SendLocalDataToService()
        {
            bool dataSent = false;
            try
            {
                using (DataCollectorService proxy = new DataCollectorService(_config.DataCollectorServiceURL))
                {
                    DataArgs data = new DataArgs();
                    //populate the data args from here
                    data.ComputerName = Environment.MachineName;
                    data.DefaultBrowser = BrowserFunctions.GetDefaultBrowser();
                    data.LauncherVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                    data.OnPremiseProductsInstalled = this.GetInstalledApplicationList();
                    data.PlatformOS = Environment.OSVersion.VersionString;
                    // This flag is always sent as false from here.
                    data.MigrasyncInitialised = false;
                    //Upload data
                    proxy.UploadData(data);
                    dataSent = true;
                }
            }
            catch
            {
                dataSent = false;
            }
            return (dataSent);
        }

        /// <summary>
        /// Flattens the display names of found applications in header order: headers [A, B] and [C]
        /// give A, B, C. It needs _installedApps to be loaded.
        /// </summary>
        private string[] GetInstalledApplicationList()
        {
            List<string> apps = new List<string>();
            //iterate through the applications list and pick up the application display names
            foreach (ProductHeader header in _installedApps)
            {
                foreach (CommandViewModel cmd in header.Applications)
                {
                    apps.Add(cmd.DisplayName);
                }
            }
            return (apps.ToArray());
        }

        /// <summary>
        /// For every prdheading, each application is looked for first in the directory named by its
        /// registry value and then in each folder of the search list. Each location tries the
        /// executable directly, then subfolder\exe, and the first hit ends the search for that
        /// application. An application that is not found becomes a web-page link in the other list,
        /// but only if a product page is configured; otherwise it appears in neither list.
        /// </summary>
        private void LoadApplicationList( XDocument xdoc )
        {
            List<ProductHeader> installedPrdList = new List<ProductHeader>();
            List<ProductHeader> notInstalledPrdList = new List<ProductHeader>();
            List<string> folderPaths = this.GetExpectedFolderList( xdoc );
            //Get the list of installed applications
            if (xdoc != null)
            {
                bool applicationFound;
                List<CommandViewModel> installedCommands;
                List<CommandViewModel> notInstalledCommands;
                //Read each header element and populate the product list
                foreach (XElement productHeaderElement in xdoc.Descendants("prdheading"))
                {
                    installedCommands = new List<CommandViewModel>();
                    notInstalledCommands = new List<CommandViewModel>();
                    string productTitle = productHeaderElement.Attribute("heading") != null ? productHeaderElement.Attribute("heading").Value : "Not Set";
                    // Boolean.Parse accepts only "true" or "false", in any case; other text throws
                    // and stops the whole load.
                    bool yearSpecific = productHeaderElement.Attribute("yearspecific") != null ? Boolean.Parse(productHeaderElement.Attribute("yearspecific").Value) : false;
                    //Iterate through the list of product and add them to the command model
                    var applicationList = (from prd in productHeaderElement.Descendants()
                                           select new ProductApplication()
                                           {
                                               // Every descendant element of the heading is mapped
                                               // here, at any depth. A missing displayname,
                                               // exename, subfolder or productwebpage attribute
                                               // throws through .Value, while the three registry
                                               // attributes fall back to empty.
                                               DisplayName = prd.Attribute("displayname").Value,
                                               ExecutableName = prd.Attribute("exename").Value,
                                               SubFolder = prd.Attribute("subfolder").Value,
                                               ProductWebPage = prd.Attribute("productwebpage").Value,
                                               RegistryRoot = prd.Attributes("regroot").Any() ? prd.Attribute("regroot").Value : string.Empty,
                                               RegistrySection = prd.Attributes("regsection").Any() ? prd.Attribute("regsection").Value : string.Empty,
                                               RegistryKey = prd.Attributes("regkey").Any() ? prd.Attribute("regkey").Value : string.Empty
                                           }).ToList();

                    foreach (ProductApplication app in applicationList)
                    {
                        //reset the boolean
                        applicationFound = false;
                        //try and get the path from registry
                        if (!string.IsNullOrEmpty(app.RegistryRoot) && !string.IsNullOrEmpty(app.RegistrySection)
                            && !string.IsNullOrEmpty(app.RegistryKey))
                        {
                            // The registry lookup runs only when root, section and key are all
                            // set; an empty result falls through to the folder scan.
                            string installDir = this.GetValueFromRegistry(app.RegistryRoot, app.RegistrySection, app.RegistryKey);
                            if (!string.IsNullOrEmpty(installDir))
                            {
                                // For example, install directory C:\P, subfolder Bin and
                                // executable Run.exe try C:\P\Run.exe and then C:\P\Bin\Run.exe.
                                applicationFound = this.CheckIfApplicationExists(installDir + "\\" + app.ExecutableName, app.DisplayName, yearSpecific, installedCommands);
                                if ((!applicationFound) && (!string.IsNullOrEmpty(app.SubFolder)))
                                {
                                    applicationFound = this.CheckIfApplicationExists(installDir + "\\" + app.SubFolder + "\\" + app.ExecutableName, app.DisplayName, yearSpecific, installedCommands);
                                }
                            }
                        }

                        if (!applicationFound)
                        {
                            // folderPaths is in order (working directory, configured folders on
                            // each fixed drive, then user folders), so the first match wins and
                            // later folders are not checked.
                            foreach (string path in folderPaths)
                            {
                                applicationFound = this.CheckIfApplicationExists(path + "\\" + app.ExecutableName, app.DisplayName, yearSpecific, installedCommands);
                                if ((!applicationFound) && (!string.IsNullOrEmpty(app.SubFolder)))
                                {
                                    applicationFound = this.CheckIfApplicationExists(path + "\\" + app.SubFolder + "\\" + app.ExecutableName, app.DisplayName, yearSpecific, installedCommands);
                                }

                                if (applicationFound)
                                {
                                    break;
                                }
                            }
                        }

                        if (!applicationFound)
                        {
                            //Add an entry to the not installed list
                            string productPage = app.ProductWebPage;
                            if (!string.IsNullOrEmpty(productPage))
                            {
                                // productPage is a local inside the loop body, so each command's
                                // lambda keeps its own page.
                                notInstalledCommands.Add(new CommandViewModel(app.DisplayName, new RelayCommand(param => LaunchProductWebpage(productPage))));
                            }
                        }
                    }
                    // Headers are added even when they have no commands, and the matching
                    // other-products header is always marked as not year-specific.
                    installedPrdList.Add(new ProductHeader(productTitle, yearSpecific, new ReadOnlyCollection<CommandViewModel>(installedCommands)));
                    notInstalledPrdList.Add(new ProductHeader(productTitle, false, new ReadOnlyCollection<CommandViewModel>(notInstalledCommands)));
                }
                // Both fields are assigned only after every heading has been processed, so an
                // exception partway through leaves the earlier lists in place.
                _installedApps = new ReadOnlyCollection<ProductHeader>(installedPrdList);
                _otherApps = new ReadOnlyCollection<ProductHeader>(notInstalledPrdList);
            }
        }

        /// <summary>
        /// For year-specific entries the path is a format string whose {0} takes the last two
        /// digits of a year, or for Ctax{0}.exe from 2008 on, the single Ctax.exe. The entry counts
        /// as found if a file exists for any year in _taxYears:
        /// C:\P\App{0}.exe with years 2016 and 2015 checks App16.exe, then App15.exe. On success
        /// exactly one command is added to the caller's list and true is returned, which ends the
        /// caller's search so the application is not added twice.
        /// </summary>
        private bool CheckIfApplicationExists(string path, string displayName, bool yearSpecific, List<CommandViewModel> commands)
        {
            bool applicationFound = false;
            if (!string.IsNullOrEmpty(path))
            {
                if (yearSpecific)
                {
                    bool exeExists = false;
                    //Checking if it is year specific
                    foreach (string year in _taxYears)
                    {
                        // Substring(2, 2) expects year strings of at least four characters, which
                        // CreateTaxYearDetails produces for four-digit bounds. From 2008 on, a
                        // Ctax{0}.exe path is the single Ctax.exe, as at launch.
                        string exePath = path.EndsWith("Ctax{0}.exe") && Int32.Parse(year) >= 2008 ? string.Format(path, "pf").Replace("Ctaxpf.exe", "Ctax.exe") : string.Format(path, year.Substring(2, 2));
                        if (File.Exists(exePath))
                        {
                            exeExists = true;
                            break;
                        }
                    }

                    if (exeExists)
                    {
                        // The unformatted path is captured; the year is filled in from
                        // SelectedTaxYear when the command runs, and CanExecute checks that the
                        // selected year's file exists.
                        commands.Add(new CommandViewModel(displayName, new RelayCommand(param => LaunchYearSpecificApplication(path), param => CanLaunchYearSpecificApplication(path))));
                        applicationFound = true;
                    }
                }
                else if (File.Exists(path))
                {
                    // CanExecute checks the file again each time it is asked, so a program removed
                    // after start-up reports that it cannot run.
                    commands.Add(new CommandViewModel(displayName, new RelayCommand(param => LaunchApplication(path), param => CanLaunchApplication(path))));
                    applicationFound = true;
                }
            }
            return (applicationFound);
        }

        /// <summary>
        /// Builds the ordered search list: the working directory, then every expectedfolder value
        /// joined to the root of every fixed drive, then the folders added in the properties
        /// window. Folders Apps and Tax with drives C:\ and D:\ give C:\Apps, D:\Apps, C:\Tax,
        /// D:\Tax. Duplicates are kept.
        /// </summary>
        private List<string> GetExpectedFolderList( XDocument xdoc)
        {
            List<string> folderList = new List<string>();
            List<string> standardFolders = new List<string>();
            List<string> drivePaths = new List<string>();
            //Get the hard drive paths
            DriveInfo[] allDrives = DriveInfo.GetDrives();
            //Iterate though the fixed hard drives and store the paths
            foreach (DriveInfo drive in allDrives)
            {
                if (drive != null && drive.DriveType == DriveType.Fixed)
                {
                    drivePaths.Add(drive.RootDirectory.FullName);
                }
            }
            //Always add the current directory its the most common
            folderList.Add(Environment.CurrentDirectory);
            
            //Past configured folders
            //Get the folder path from the programaticly configured settings.
            if (xdoc != null)
            {
                //Get the option folders
                standardFolders.AddRange((from expctFldrs in xdoc.Descendants("expectedfolders")
                                          from fldr in expctFldrs.Descendants("expectedfolder")
                                          select fldr.Value).ToList());
                //Iterate and add the option folders to the list
                foreach (string optFolder in standardFolders)
                {
                    foreach (string drive in drivePaths)
                    {
                        // Path.Combine returns optFolder unchanged when it is rooted, so an
                        // absolute configured folder is added once for each drive.
                        folderList.Add(Path.Combine(drive, optFolder));
                    }
                }

                //now add the folder paths configured from the UI
                if (_appViewProperties.FolderList.Count > 0)
                {
                    // User folders come last, so the configured and working-directory locations
                    // are tried before them.
                    foreach (FolderListViewModel folder in _appViewProperties.FolderList)
                    {
                        folderList.Add(folder.FolderPath);
                    }
                }
            }
            return (folderList);
        }
        /// <summary>
        /// Opens a non-modal browser window on brirotec_welcome.html in the working directory; it passes
        /// true as the first argument, where the help screen passes false, and only this screen
        /// gets the system config.
        /// </summary>
        private void LoadWelcomeScreen()
        {
            HTMLBroswerScreen helpWndw = new HTMLBroswerScreen();
            string filePath = Environment.CurrentDirectory + "\\brirotec_welcome.html";
            HtmlBroswerModelView dataContext = new HtmlBroswerModelView(true, filePath, _product == ProductType.BRIROTEC);
            dataContext.SystemConfiguation = _config;
            helpWndw.DataContext = dataContext;
            helpWndw.Show();
        }
        private void LoadAboutScreen()
        {
            AboutWindow aboutWndw = new AboutWindow();
            AboutViewModel dataContext = new AboutViewModel(_product == ProductType.BRIROTEC);
            aboutWndw.DataContext = dataContext;
            ShowDialog(aboutWndw, BrowserFunctions.GetActiveWindow());
        }
        /// <summary>
        /// Maps the root name text to a registry hive, opens the section subkey and returns the
        /// value as a string. An unknown root, a missing subkey or value, or any exception gives an
        /// empty string, which the caller takes to mean no install directory.
        /// </summary>
        private string GetValueFromRegistry(string hkey, string section, string keyName)
        {
            string regValue = string.Empty;
            try
            {
                RegistryKey key = null;

                switch (hkey)
                {
                    case "HKEY_LOCAL_MACHINE":
                        key = Registry.LocalMachine;
                        break;
                    case "HKEY_CURRENT_USER":
                        key = Registry.CurrentUser;
                        break;
                    case "HKEY_CLASSES_ROOT":
                        key = Registry.ClassesRoot;
                        break;
                    case "HKEY_USERS":
                        key = Registry.Users;
                        break;
                }

                if (key != null && !string.IsNullOrEmpty(section))
                {
                    using (key)
                    {
                        using (RegistryKey registryKey = key.OpenSubKey(section))
                        {
                            if (registryKey != null)
                            {
                                object kValue = registryKey.GetValue(keyName);
                                if (kValue != null)
                                {
                                    regValue = registryKey.GetValue(keyName).ToString();
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
                regValue = string.Empty;
            }
            return (regValue);
        }
        /// <summary>
        /// Sets the native owner handle before showing the window so the dialog belongs to the
        /// given window, and turns a null DialogResult into false.
        /// </summary>
        public static bool ShowDialog(System.Windows.Window dialog, IntPtr ownwer)
        {
            var helper = new System.Windows.Interop.WindowInteropHelper(dialog);
            // helper may be null if the window is already closed.
            if (helper != null)
            {
                helper.Owner = ownwer;
            }
            return (dialog.ShowDialog() ?? false);
        }
        /// <summary>
        /// Used as the CanExecute test for programs that are not year-specific.
        /// </summary>
        private bool CanLaunchApplication( string appliationPath )
        {
            return (File.Exists(appliationPath));
        }

        /// <summary>
        /// For DRM, a path ending in activate.exe (any case) opens the licence flow instead of
        /// starting a program. Other programs start through the shell with their own folder as the
        /// working directory.
        /// </summary>
        private void LaunchApplication(string appliationPath)
        {
            if (appliationPath.ToLower().EndsWith("activate.exe") && this._product == ProductType.DRM)
            {
                DisplayLicenceProperties();
            }
            else
            {
                Process.Start(new ProcessStartInfo(appliationPath) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(appliationPath) });
            }
        }


        /// <summary>
        /// Resolves the path the same way LaunchYearSpecificApplication does, so the command is
        /// enabled only when the file that would start exists. A non-numeric selection leaves
        /// exePath empty, and File.Exists returns false for it.
        /// </summary>
        private bool CanLaunchYearSpecificApplication(string appliationPath)
        {
            int taxYear;
            string exePath = string.Empty;
            if (Int32.TryParse(_selectedTaxYear, out taxYear))
            {
                // From 2008 on, a Ctax{0}.exe path resolves to one Ctax.exe: C:\P\Ctax{0}.exe
                // becomes C:\P\Ctaxpf.exe and then C:\P\Ctax.exe. An earlier year uses its last
                // two digits, so a selected 2007 gives C:\P\Ctax07.exe.
                if (appliationPath.EndsWith("Ctax{0}.exe") && taxYear >= 2008)
                {
                    exePath = string.Format(appliationPath, "pf").Replace("Ctaxpf.exe", "Ctax.exe");
                }
                else
                {
                    exePath = string.Format(appliationPath, _selectedTaxYear.Substring(2, 2));
                }
            }
            return (File.Exists(exePath));
        }
        
        /// <summary>
        /// Resolves the path as CanLaunchYearSpecificApplication does and starts it through the
        /// shell in the file's folder; nothing starts when the selection is not numeric.
        /// </summary>
        private void LaunchYearSpecificApplication( string appliationPath )
        {
            int taxYear;
            if(Int32.TryParse(_selectedTaxYear,out taxYear))
            {
                ProcessStartInfo procStartInfo = new ProcessStartInfo();
                procStartInfo.UseShellExecute = true;
                if(appliationPath.EndsWith("Ctax{0}.exe") && taxYear >= 2008)
                {
                    string exePath = string.Format(appliationPath, "pf");
                    appliationPath = exePath.Replace("Ctaxpf.exe", "Ctax.exe");
                    // The single Ctax.exe gets the full selected year as its command-line
                    // argument: selecting 2012 starts C:\P\Ctax.exe with argument 2012.
                    procStartInfo.Arguments = _selectedTaxYear;
                }
                else
                {
                    appliationPath = string.Format(appliationPath, _selectedTaxYear.Substring(2, 2));
                }
                procStartInfo.FileName = appliationPath;
                procStartInfo.WorkingDirectory = Path.GetDirectoryName(appliationPath);
                Process.Start(procStartInfo);
            }
        }

        /// <summary>
        /// FolderListChanged is reset before the modal window opens, so only edits made in this
        /// session cause a reload. The user config is saved whatever the dialog result, and the
        /// gadgets visibility is always re-read.
        /// </summary>
        private void DisplayApplicationListProperties()
        {
            try
            {
                ApplicationPropertiesWindow propertiesWndw = new ApplicationPropertiesWindow();
                propertiesWndw.DataContext = this._appViewProperties;
                //Set the folder list changed as false
                _appViewProperties.FolderListChanged = false;
                //Display the property window
                ShowDialog(propertiesWndw, BrowserFunctions.GetActiveWindow());
                //Save the configuration
                this._appViewProperties.SaveConfigFile();
                //notify the main window to show or hide the gadgets
                OnPropertyChanged("HideGadgets");

                //reload the applications list if setting has changed
                if (_appViewProperties.FolderListChanged)
                {
                    // Reads brirotec_sysconfig.xml again and rebuilds both application lists from the
                    // updated folder list, then tells the view that both collections changed.
                    this.LoadSystemConfig();
                    base.OnPropertyChanged("InstalledApplications");
                    base.OnPropertyChanged("OtherApplications");
                }
            }
            catch ( Exception genException )
            {
                MessageBox.Show( genException.Message, "Display licence error", MessageBoxButton.OK, MessageBoxImage.Stop);
            }
        }

        /// <summary>
        /// Shows a wait cursor and then the product's licence window. When no customer ID is
        /// stored, a CustomerID dialog comes first, and the licence window opens only if an ID was
        /// entered. For DRM, after the dialogs close, identity.dat in the working directory is
        /// overwritten from identityu.dat or identityl.dat, depending on the licensing scheme the
        /// LicenceManager reports, provided that source file exists.
        /// </summary>
        private void DisplayLicenceProperties()
        {
            try
            {
                System.Windows.Input.Mouse.SetCursor(Cursors.Wait);
                if (_product == ProductType.DRM)
                {
                    // The DRM flow needs _config because the LicenceManager below is built from
                    // _config.LicencePath.
                    if (this._config != null)
                    {
                        IntPtr activeWindow = BrowserFunctions.GetActiveWindow();
                        LicenceDetailsForDRM licenceDetailsForDRM = new LicenceDetailsForDRM();
                        licenceDetailsForDRM.LicenceFilePath = Common.GetLicencePath(Launcher.Common.ProductType.DRM);
                        if (licenceDetailsForDRM.GetCustID() == "")
                        {
                            CustomerID cusIDForm = new CustomerID();
                            cusIDForm.newCustidRequired = true;
                            ShowDialog(cusIDForm, activeWindow);
                            if (cusIDForm.custId != "")
                            {
                                cusIDForm = null;
                                ShowDialog(licenceDetailsForDRM, activeWindow);
                            }
                        }
                        else
                        {
                            ShowDialog(licenceDetailsForDRM, activeWindow);
                        }

                        // The identity file step runs whether or not the customer ID dialog
                        // produced an ID.
                        string destinationLicenceFile = Path.Combine(Environment.CurrentDirectory, "identity.dat");
                        // See if the downloaded licence is learned or unlearned
                        Iris.Licensing.OnPremise.LicenceManager lm = new Iris.Licensing.OnPremise.LicenceManager(_config.LicencePath);

                        // When new licensing is in use the unlearned file is the source, otherwise
                        // the learned one; if the source file is absent, identity.dat stays as it
                        // was.
                        if (lm.UsesNewLicencing())
                        {
                            string sourceLicenceUnlearnedFile = Path.Combine(Environment.CurrentDirectory, "identityu.dat");
                            if (File.Exists(sourceLicenceUnlearnedFile))
                            {
                                // The downloaded licence is unlearned, so overwrite the identity file with the unlearned licence
                                File.Copy(sourceLicenceUnlearnedFile, destinationLicenceFile, true);
                            }
                        }
                        else
                        {
                            string sourceLicenceLearnedFile = Path.Combine(Environment.CurrentDirectory, "identityl.dat");
                            if (File.Exists(sourceLicenceLearnedFile))
                            {
                                // The downloaded licence is learned, so overwrite the identity file with the learned licence
                                File.Copy(sourceLicenceLearnedFile, destinationLicenceFile, true);
                            }
                        }
                    }
                }
                else
                {
                    IntPtr activeWindow = BrowserFunctions.GetActiveWindow();
                    LicenceDetailsForBRIROTEC licenceDetailsForBRIROTEC = new LicenceDetailsForBRIROTEC();
                    licenceDetailsForBRIROTEC.LicenceFilePath = Common.GetLicencePath(Launcher.Common.ProductType.BRIROTEC);
                    licenceDetailsForBRIROTEC.TELicenceFilePath = Common.GetLicencePath(Launcher.Common.ProductType.TE);
                    // Only the BRIROTEC window is given a LicenceDetailsViewModel as its DataContext,
                    // and it also gets the TE licence path.
                    LicenceDetailsViewModel viewModel = new LicenceDetailsViewModel();
                    licenceDetailsForBRIROTEC.DataContext = viewModel;
                    if (licenceDetailsForBRIROTEC.GetCustID() == "")
                    {
                        CustomerID cusIDForm = new CustomerID();
                        cusIDForm.newCustidRequired = true;
                        ShowDialog(cusIDForm, activeWindow);
                        if (cusIDForm.custId != "")
                        {
                            cusIDForm = null;
                            ShowDialog(licenceDetailsForBRIROTEC, activeWindow);
                        }
                    }
                    else
                    {
                        ShowDialog(licenceDetailsForBRIROTEC, activeWindow);
                    }
                }
            }
            catch (Exception genException)
            {
                MessageBox.Show(genException.Message, "Display licence error", MessageBoxButton.OK, MessageBoxImage.Stop);
            }
            finally
            {
                System.Windows.Input.Mouse.SetCursor(Cursors.None);
            }
        }
        /// <summary>
        /// Opens the page with the shell's default handler and stores it in _webAddress without
        /// raising a WebAddress change.
        /// </summary>
        private void LaunchProductWebpage( string webpage )
        {
            if (!string.IsNullOrEmpty(webpage))
            {
                this._webAddress = webpage;
                Process.Start(this._webAddress);
            }
        }

        /// <summary>
        /// Uses the same browser window type as the welcome screen, opened on brirotec_help.html with
        /// the first flag set to false and no system config attached.
        /// </summary>
        private void LoadHelpScreen()
        {
            HTMLBroswerScreen helpWndw = new HTMLBroswerScreen();
            string filePath = Environment.CurrentDirectory + "\\brirotec_help.html";
            HtmlBroswerModelView dataContext = new HtmlBroswerModelView(false, filePath, _product == ProductType.BRIROTEC);
            helpWndw.DataContext = dataContext;
            helpWndw.Show();
        }
        #endregion Private Methods
        /// <summary>
        /// Returns the customer ID from the first downloaded licence the LicenceManager lists. It
        /// returns an empty string when licence info is switched off, when no licence is
        /// downloaded, or when no key comes back, and it needs _config to be loaded.
        /// </summary>
        public string GetCustomerIdFromLicence()
        {
            string customerId = string.Empty;
            if (this._config.DisplayLicenceInfo)
            {
                Iris.Licensing.OnPremise.LicenceManager lm = new Iris.Licensing.OnPremise.LicenceManager();
                string[] lf = lm.GetAllDownloadedLicenses();
                if (lf.Length > 0)
                {
                    Iris.Licensing.OnPremise.IrisLicensingReference.IrisLicenseKey k = lm.GetLicenceKey(lf[0]);
                    if (k != null)
                    {
                        customerId = k.CustomerId;
                    }
                }
            }
            return (customerId);
        }

        /// <summary>
        /// Keeps the next send date in the NextPhomehomeDataCheck element of brirotec_userconfig.xml,
        /// under a config root that must exist. When the element is missing, or today is on or
        /// after the stored date, the method saves today plus 30 days and returns true. A date that
        /// cannot be parsed returns false and is left as it is.
        /// </summary>
        private bool IsPhoneHomeDataMonthlyInterval()
        {
            XDocument xdoc = XDocument.Load("brirotec_userconfig.xml");
            DateTime nextDate;
            bool returnResult = false;
            if (xdoc != null)
            {
                if (xdoc.Element("config").Element("NextPhomehomeDataCheck") != null)
                {
                    // The date is written with ToShortDateString and read with DateTime.TryParse,
                    // both using the current culture.
                    if (DateTime.TryParse(xdoc.Element("config").Element("NextPhomehomeDataCheck").Value, out nextDate))
                    {
                        DateTime currentDate = DateTime.Now;
                        if (currentDate.Date >= nextDate)
                        {
                            // If the stored date is reached today, the file gets today plus 30
                            // days, so the next true result comes 30 days later.
                            xdoc.Element("config").Element("NextPhomehomeDataCheck").Value = DateTime.Today.AddDays(30).ToShortDateString();
                            xdoc.Save("brirotec_userconfig.xml");
                            returnResult = true;
                        }
                    }
                }
                else
                {
                    // A first run adds the element and counts as due, so data may be sent right
                    // away.
                    xdoc.Element("config").Add(new XElement("NextPhomehomeDataCheck",DateTime.Today.AddDays(30).ToShortDateString()));
                    xdoc.Save("brirotec_userconfig.xml");
                    returnResult = true;
                }
            }
            return (returnResult);
        }
    }
}
