/*
 * Hosts a web start page in a Windows Forms browser inside a WPF window, showing a WPF placeholder
 * browser until the first page finishes loading. Before the page is requested, the constructor
 * sets the process-wide user agent from the product named in the system config, the browser and OS
 * versions, the CLR version, and either an executable's file version or INI revisions. A
 * BackgroundWorker then downloads the customer's licences at most once a day. Its completion
 * handler prompts to activate new licences or add-on modules. Inactive licences live in
 * InactiveLicences.xml, a DataSet file that the startup banner, the prompt and the detail builders
 * read and write. Window size and position go to the user config XML on closing and are read back
 * by SetScreenStartPosition.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using System.Xml.Linq;
using System.IO;
using Microsoft.Win32;
using Iris.Licensing.OnPremise.IrisLicensingReference;
using Iris.Licensing.OnPremise;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.ComponentModel;
using System.Windows.Input;
using System.Threading;
using System.Reflection;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using Launcher.Model;
using WebBrowser = System.Windows.Forms.WebBrowser;
using MessageBox = System.Windows.MessageBox;
using Cursors = System.Windows.Input.Cursors;

namespace Launcher
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Sets the user agent that urlmon sends for requests made in this process, which the
        /// hosted browser uses. It has to run before the browser's first navigation for that
        /// request to carry the new agent. With CharSet.Ansi the string is marshalled as
        /// single-byte text, so string.Length matches the buffer length for ASCII agents.
        /// </summary>
        [DllImport("urlmon.dll", CharSet = CharSet.Ansi)]
        private static extern int UrlMkSetSessionOption(int dwOption, string pBuffer, int dwBufferLength, int dwReserved);

        const int URLMON_OPTION_USERAGENT = 0x10000001;

        /// <summary>
        /// Width that the resize toggle goes back to. It starts equal to the XAML MinWidth of 285,
        /// is overwritten with the current width on every collapse, and is compared with Width on
        /// expand and in SetScreenStartPosition.
        /// </summary>
        private double _currentSize = 285;
        /// <summary>
        /// Wide width used on the first expand, by the Default Size menu item and when no width has
        /// been saved.
        /// </summary>
        private const double ExpandedSize = 1020;
        /// <summary>
        /// True while the wide layout is active. Only imgResize_MouseUp flips it, after it has
        /// changed the width.
        /// </summary>
        private bool _expanded = false;
        private bool _isConnectedToInternet = true;
        private string _mainURL = String.Empty;
        /// <summary>
        /// The Windows Forms browser hosted in windowsFormsHost1. The constructor takes it from the
        /// host's Child, and all navigation, popup handling and script-error settings go through it
        /// rather than the WPF placeholder.
        /// </summary>
        private WebBrowser GadgetBrowser;
        private string _licencePath = String.Empty;
        private SystemConfig _config;
        /// <summary>
        /// File names are relative, so both XML files are loaded from and saved to the process's
        /// current directory.
        /// </summary>
        const string SystemConfigXMLName = "brirotec_sysconfig.xml";
        const string ConfigXMLName = "brirotec_userconfig.xml";
        /// <summary>
        /// Name of the root element that the user config must have; ReadScreenPositions, GetCustID
        /// and SyncLicencesingInfo dereference it directly.
        /// </summary>
        const string RootElement = "config";
        /// <summary>
        /// Runs the licence sync off the UI thread and is disposed after its single run completes.
        /// </summary>
        BackgroundWorker _worker = new BackgroundWorker();
        /// <summary>
        /// newLicFound and newLicences are written by SyncLicencesingInfo on the worker thread and
        /// read by CheckLicences only after RunWorkerCompleted, so the read always follows the
        /// write.
        /// </summary>
        bool newLicFound = false;
        IrisLicenseKey[] newLicences = null;
        /// <summary>
        /// Filled by GetNewKeys through SetAddOnDetails for DRM keys that are already installed.
        /// CheckLicences uses it only when no new licence was found.
        /// </summary>
        AddOnLicence _addOnLicence = new AddOnLicence();
        /// <summary>
        /// These four fields are filled by ReadScreenPositions and then applied to the window by
        /// SetScreenStartPosition.
        /// </summary>
        private double ScreenWidth;
        private double ScreenHeight;
        private double ScreenTop;
        private double ScreenLeft;
        /// <summary>
        /// Product chosen from the system config's product element; anything other than drm counts
        /// as BRIROTEC.
        /// </summary>
        enum ProductType
        {
            BRIROTEC,
            DRM
        }
        /// <summary>
        /// Builds "Mozilla/5.0 (compatible; tokens) suffix", where the tokens are the browser,
        /// Windows NT and CLR versions joined with "; ". For example, a registry Version of
        /// 9.11.9600, OS 6.1 and CLR 4.0.30319 give "Mozilla/5.0 (compatible; MSIE 9.11; Windows NT
        /// 6.1; .NET CLR 4.0.30319)" before the suffix. The registry value must exist and contain
        /// at least one dot, because ie[0] and ie[1] are both read.
        /// </summary>
        private void SetUserAgent()
        {
            ProductType product = ProductType.BRIROTEC;
            // The product is read from the system config. A missing product element falls back to
            // BRIROTEC inside GetProduct.
            XDocument xdoc = XDocument.Load(SystemConfigXMLName);
            if (xdoc != null)
            {
                product = GetProduct(xdoc);
                xdoc = null;
            }
            List<string> ua = new List<string>();
            string ieReg = (string)Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Internet Explorer").GetValue("Version");
            string[] ie = ieReg.Split('.');
            ua.Add(String.Format("MSIE {0}.{1}", ie[0], ie[1]));
            ua.Add(String.Format("Windows NT {0}.{1}", Environment.OSVersion.Version.Major, Environment.OSVersion.Version.Minor));
            ua.Add(String.Format(".NET CLR {0}.{1}.{2}", Environment.Version.Major, Environment.Version.Minor, Environment.Version.Build));

            // The DRM branch appends "DRM-" plus the file version of the executable when it exists
            // and a bare "DRM" when it does not. It returns early, so the INI-based suffix and the
            // cloud licence check are skipped for DRM.
            if (product == ProductType.DRM)
            {
                if (File.Exists(Environment.CurrentDirectory + "\\CTRPF\\CTax.exe") == true)
                {
                    FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(Environment.CurrentDirectory + "\\CTRPF\\CTax.exe");
                    string ver = versionInfo.FileVersion;
                    string ua5 = String.Format("Mozilla/5.0 (compatible; {0}) {1}-{2}", string.Join("; ", ua), "DRM", ver);

                    UrlMkSetSessionOption(URLMON_OPTION_USERAGENT, ua5, ua5.Length, 0);
                }
                else
                {
                    string ua4 = String.Format("Mozilla/5.0 (compatible; {0}) {1}", string.Join("; ", ua),"DRM");
                    UrlMkSetSessionOption(URLMON_OPTION_USERAGENT, ua4, ua4.Length, 0);
                }
                return;
            }
            // The BRIROTEC branch takes its suffix from BRIROTEC.ini when present. For example, Platform
            // Version 5, Platform Revision 12, CTPlatform Revision 3 and TaxExpense Revision 7
            // give "BRIROTEC-5;Platform-12;CTPlatform-3;TaxExpense-7;", with no spaces and a trailing
            // semicolon.
            if (File.Exists(Environment.CurrentDirectory + "\\BRIROTEC.ini") == true)
            {
                Launcher.Model.IniReader reader = new IniReader(Environment.CurrentDirectory + "\\BRIROTEC.ini");
                string platformVer = reader.ReadString("Platform", "Version");
                string platformRevision = reader.ReadString("Platform", "Revision");
                string CtplatformRevision = reader.ReadString("CTPlatform", "Revision");
                string taxExpenseRevision = reader.ReadString("TaxExpense", "Revision");

                string uaCustom = String.Format("Mozilla/5.0 (compatible; {0}) {1}-{2};{3}-{4};{5}-{6};{7}-{8};", string.Join("; ", ua), "BRIROTEC", platformVer, "Platform", platformRevision, "CTPlatform", CtplatformRevision, "TaxExpense", taxExpenseRevision);
                UrlMkSetSessionOption(URLMON_OPTION_USERAGENT, uaCustom, uaCustom.Length, 0);
                // The database directories are read only to be passed to the cloud check, which
                // runs only when the licence manager reports a connection.
                string pt_path = reader.ReadString("Platform", "DatabaseDir");
                string te_path = reader.ReadString("TaxExpense", "DatabaseDir");
                LicenceManager licMgr = Common.licMgr();
                if (licMgr.IsConnectedToInternet())
                {
                    // A dedicated thread keeps the network calls out of the constructor. Threads
                    // start as foreground threads by default, so this one keeps the process alive
                    // until it finishes.
                    ThreadStart ts = delegate()
                    {
                        CheckLicenceOnCloud(pt_path, te_path);
                    };

                    Thread thread = new Thread(ts);
                    thread.Start();
                }
            }
            else
            {
                // Without the INI file the agent ends with a bare "BRIROTEC" token, and no cloud check
                // is started.
                string uaBRIROTEC=String.Format("Mozilla/5.0 (compatible; {0}) {1}", string.Join("; ", ua), "BRIROTEC");
                UrlMkSetSessionOption(URLMON_OPTION_USERAGENT, uaBRIROTEC, uaBRIROTEC.Length, 0);
            }
        }

        /// <summary>
        /// Returns DRM only when launcher/product, compared case-insensitively, equals drm; an
        /// absent product element gives BRIROTEC. The document must have a launcher root, because
        /// Element("launcher") is dereferenced.
        /// </summary>
        private ProductType GetProduct(XDocument xdoc)
        {
            ProductType product = ProductType.BRIROTEC;

            if (xdoc != null)
            {
                string prod = xdoc.Element("launcher").Elements("product").Any() ? xdoc.Element("launcher").Element("product").Value : ProductType.BRIROTEC.ToString();
                if (prod.ToLower().Equals("drm"))
                    product = ProductType.DRM;
            }
            return product;
        }

        /// <summary>
        /// The order matters. The host and its child browser exist only after InitializeComponent.
        /// Events are attached before Url is set so the first DocumentCompleted is caught.
        /// SetUserAgent runs before navigation so the first request carries the agent. The worker
        /// starts last, after the banner has been decided.
        /// </summary>
        public MainWindow(string gadgetURL)
        {
            InitializeComponent();
            GadgetBrowser = windowsFormsHost1.Child as WebBrowser;
            GadgetBrowser.DocumentCompleted += new WebBrowserDocumentCompletedEventHandler(GadgetBrowser_DocumentCompleted);
            GadgetBrowser.NewWindow += new System.ComponentModel.CancelEventHandler(GadgetBrowser_NewWindow);
            SetUserAgent();
            _isConnectedToInternet = BrowserFunctions.IsConnectedToInternet();
            _mainURL = gadgetURL;
            GadgetBrowser.Url = new Uri(gadgetURL);
            HideScriptErrors(GadgetBrowser, true);
            GadgetBrowser.ScriptErrorsSuppressed = true;
            // If InactiveLicences.xml already holds a row with Downloaded status, the banner is
            // shown. The 30-unit bottom margin matches the canvas height so the browser does not
            // sit under it, and the very large width stretches the canvas across the window.
            if (GetStatusOfNewLicences() == true)
            {
                BrowserBorder.Margin = new System.Windows.Thickness(0, 5, 0, 30);
                windowsFormsHost1.Height = windowsFormsHost1.Height - 54;
                canlic.Width = 20000;
                canlic.Visibility = System.Windows.Visibility.Visible;
            }
            _worker.DoWork += new DoWorkEventHandler(Worker_DoWork);
            _worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(Worker_RunWorkerCompleted);
            _worker.RunWorkerAsync();
            
        }
        /// <summary>
        /// Uses reflection to read the Windows Forms WebBrowser's non-public _axIWebBrowser2 field,
        /// which holds the underlying ActiveX browser object. It then sets that object's Silent
        /// property through late binding. It returns without change when the field does not exist
        /// in the loaded framework or the ActiveX object has not been created yet.
        /// </summary>
        public void HideScriptErrors(WebBrowser wb, bool Hide)
        {
            FieldInfo fiComWebBrowser = typeof(WebBrowser).GetField("_axIWebBrowser2", BindingFlags.Instance | BindingFlags.NonPublic);
            if (fiComWebBrowser == null)
                return;
            object objComWebBrowser = fiComWebBrowser.GetValue(wb);
            if (objComWebBrowser == null)
                return;
            objComWebBrowser.GetType().InvokeMember("Silent", BindingFlags.SetProperty, null, objComWebBrowser, new object[] { Hide });
        }
        /// <summary>
        /// Toggles between the narrow and wide layouts. A maximized window is set to Normal first,
        /// so Width is read and set as the normal-state size, and is then maximized again.
        /// Collapsing saves the width in _currentSize and pins MaxWidth to MinWidth so the narrow
        /// layout cannot be widened by dragging. Expanding lifts that cap.
        /// </summary>
        private void imgResize_MouseUp(object sender, MouseButtonEventArgs e)
        {
            bool restoreMaxState = false;
            if (_expanded)
            {
                if (this.WindowState == WindowState.Maximized)
                {
                    restoreMaxState = true;
                    this.WindowState = WindowState.Normal;
                }
                _currentSize = this.Width;
                this.Width = this.MinWidth;
                this.MaxWidth = this.MinWidth;
                if (restoreMaxState)
                    this.WindowState = WindowState.Maximized;
                BitmapImage bi3 = new BitmapImage();
                bi3.BeginInit();
                bi3.UriSource = new Uri("/Resources/expand.png", UriKind.Relative);
                bi3.EndInit();
                imgResize.Source = bi3;
            }
            else
            {
                this.MaxWidth = Double.PositiveInfinity;
                if (this.WindowState == WindowState.Maximized)
                {
                    restoreMaxState = true;
                    this.WindowState = WindowState.Normal;
                }
                // Chooses the expanded width. From 285 with _currentSize 285 the window goes to
                // 1020. After a collapse from 900, _currentSize is 900 and Width is 285, so the
                // else branch restores 900.
                if (this.Width == _currentSize)
                    this.Width = ExpandedSize;
                else
                    this.Width = _currentSize;
                // When the expanded window runs past the primary screen's right edge it is centred
                // horizontally. For example, width 1020, left 400 and a screen width of 1366 give
                // 1420 > 1366, so Left becomes (1366 - 1020) / 2 = 173.
                if (restoreMaxState)
                    this.WindowState = WindowState.Maximized;
                else if (this.Width + this.Left > SystemParameters.PrimaryScreenWidth)
                {
                    this.Left = (SystemParameters.PrimaryScreenWidth - this.Width) / 2d;
                }
                BitmapImage bi3 = new BitmapImage();
                bi3.BeginInit();
                bi3.UriSource = new Uri("/Resources/collapse.png", UriKind.Relative);
                bi3.EndInit();
                imgResize.Source = bi3;
            }
            _expanded = !_expanded;
        }

        private void Exit_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
        /// <summary>
        /// Sets the startup size and position. openByDefault runs the resize toggle once, which
        /// expands because _expanded starts false. A window larger than the primary screen is
        /// shrunk to the screen minus 20 by 50 and maximized, and the saved position is skipped.
        /// Otherwise the saved values are applied, and the window is maximized when they exceed the
        /// screen.
        /// </summary>
        public void SetScreenStartPosition(bool openByDefault)
        {
            if (openByDefault)
            {
                imgResize_MouseUp(null, null);
            }
            if (SystemParameters.PrimaryScreenWidth < this.Width || SystemParameters.PrimaryScreenHeight < this.Height)
            {
                this.Width = SystemParameters.PrimaryScreenWidth - 20;
                this.Height = SystemParameters.PrimaryScreenHeight - 50;
                this.WindowState = WindowState.Maximized;
                return;
            }
            ReadScreenPositions();
            if (this.Height != ScreenHeight)
                this.Height = ScreenHeight;
            if (this.Width != ScreenWidth)
                this.Width = ScreenWidth;
            if (this.Top != ScreenTop)
                this.Top = ScreenTop;
            if (this.Left != ScreenLeft)
                this.Left = ScreenLeft;

            if (SystemParameters.PrimaryScreenWidth < this.Width || SystemParameters.PrimaryScreenHeight < this.Height)
                this.WindowState = WindowState.Maximized;

            // The icon and the toggle state are chosen by comparing the restored width with
            // _currentSize. A saved width of 1020 against the initial 285 shows the collapse icon;
            // a width of 285 shows the expand icon.
            _expanded = this.Width != _currentSize;
            if (this.Width == _currentSize)
            {
                BitmapImage bi3 = new BitmapImage();
                bi3.BeginInit();
                bi3.UriSource = new Uri("/Resources/expand.png", UriKind.Relative);
                bi3.EndInit();
                imgResize.Source = bi3;
            }
            else
            {
                BitmapImage bi3 = new BitmapImage();
                bi3.BeginInit();
                bi3.UriSource = new Uri("/Resources/collapse.png", UriKind.Relative);
                bi3.EndInit();
                imgResize.Source = bi3;
            }
        }
        /// <summary>
        /// Makes sure the four position elements exist, saving after each one it adds. It then
        /// writes the actual size to every config element found, with Top and Left written as 0
        /// while maximized. Values use the current culture's number format, which matches the
        /// double.Parse in ReadScreenPositions on the same machine.
        /// </summary>
        private void SaveSceenPositions()
        {
            XDocument configXDoc = XDocument.Load(ConfigXMLName);
            if (configXDoc != null)
            {
                if (!configXDoc.Elements(RootElement).Descendants("MainScreenHeight").Any())
                {
                    configXDoc.Root.Add(new XElement("MainScreenHeight"));
                    configXDoc.Save(ConfigXMLName);
                }
                if (!configXDoc.Elements(RootElement).Descendants("MainScreenWidth").Any())
                {
                    configXDoc.Root.Add(new XElement("MainScreenWidth"));
                    configXDoc.Save(ConfigXMLName);
                }
                if (!configXDoc.Elements(RootElement).Descendants("MainScreenTop").Any())
                {
                    configXDoc.Root.Add(new XElement("MainScreenTop"));
                    configXDoc.Save(ConfigXMLName);
                }
                if (!configXDoc.Elements(RootElement).Descendants("MainScreenLeft").Any())
                {
                    configXDoc.Root.Add(new XElement("MainScreenLeft"));
                    configXDoc.Save(ConfigXMLName);

                }
                var configItems = from elem in configXDoc.Descendants(RootElement) select elem;
                foreach (XElement item in configItems.ToArray())
                {
                    item.Element("MainScreenHeight").Value = this.ActualHeight.ToString();
                    item.Element("MainScreenWidth").Value = this.ActualWidth.ToString();
                    if (WindowState == WindowState.Maximized)
                        item.Element("MainScreenTop").Value = "0";
                    else
                        item.Element("MainScreenTop").Value = this.Top.ToString();
                    if (WindowState == WindowState.Maximized)
                        item.Element("MainScreenLeft").Value = "0";
                    else
                        item.Element("MainScreenLeft").Value = this.Left.ToString();
                }
                configXDoc.Save(ConfigXMLName);
            }
        }
        /// <summary>
        /// Adds any missing position elements, then parses each value. Empty values take defaults:
        /// height 750, width ExpandedSize, and Top and Left centred from the window's current
        /// Height and Width rather than from those defaults. For example, a screen height of 1080
        /// and a current Height of 750 give Top 165. The user config must have a config root, and
        /// non-empty values must parse as doubles.
        /// </summary>
        private void ReadScreenPositions()
        {
            XDocument configXDoc = XDocument.Load(ConfigXMLName);
            if (configXDoc != null)
            {
                if (!configXDoc.Elements(RootElement).Descendants("MainScreenHeight").Any())
                {
                    configXDoc.Root.Add(new XElement("MainScreenHeight"));
                    configXDoc.Save(ConfigXMLName);
                }
                if (!configXDoc.Elements(RootElement).Descendants("MainScreenWidth").Any())
                {
                    configXDoc.Root.Add(new XElement("MainScreenWidth"));
                    configXDoc.Save(ConfigXMLName);
                }
                if (!configXDoc.Elements(RootElement).Descendants("MainScreenTop").Any())
                {
                    configXDoc.Root.Add(new XElement("MainScreenTop"));
                    configXDoc.Save(ConfigXMLName);
                }
                if (!configXDoc.Elements(RootElement).Descendants("MainScreenLeft").Any())
                {
                    configXDoc.Root.Add(new XElement("MainScreenLeft"));
                    configXDoc.Save(ConfigXMLName);

                }
                if (configXDoc.Element(RootElement).Element("MainScreenHeight").Value == "")
                {
                    ScreenHeight = 750;
                }
                else
                {
                    ScreenHeight = double.Parse(configXDoc.Element(RootElement).Element("MainScreenHeight").Value);
                }
                if (configXDoc.Element(RootElement).Element("MainScreenWidth").Value == "")
                {
                    ScreenWidth = ExpandedSize;
                }
                else
                {
                    ScreenWidth = double.Parse(configXDoc.Element(RootElement).Element("MainScreenWidth").Value);
                }
                if (configXDoc.Element(RootElement).Element("MainScreenTop").Value != "")
                {
                    ScreenTop = double.Parse(configXDoc.Element(RootElement).Element("MainScreenTop").Value);
                }
                else
                {
                    ScreenTop = (SystemParameters.PrimaryScreenHeight - this.Height) / 2d;
                }

                if (configXDoc.Element(RootElement).Element("MainScreenLeft").Value != "")
                {
                    ScreenLeft = double.Parse(configXDoc.Element(RootElement).Element("MainScreenLeft").Value);
                }
                else
                {
                    ScreenLeft = (SystemParameters.PrimaryScreenWidth - this.Width) / 2d;
                }
            }
        }
        /// <summary>
        /// Shows or collapses the bottom panel and swaps the arrow icon to match the new state.
        /// </summary>
        private void imgExpand_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (this.OtherProductsBroder.Visibility == System.Windows.Visibility.Collapsed)
            {
                this.OtherProductsBroder.Visibility = System.Windows.Visibility.Visible;
                this.imgExpand.Source = new BitmapImage(new Uri("/Resources/down.png", UriKind.Relative));
            }
            else
            {
                this.OtherProductsBroder.Visibility = System.Windows.Visibility.Collapsed;
                this.imgExpand.Source = new BitmapImage(new Uri("/Resources/up.png", UriKind.Relative));
            }
        }
        /// <summary>
        /// Blocks every popup window. When the status text is an absolute http, https or mailto
        /// URI, it is handed to the shell's default handler; any other scheme or text is dropped.
        /// The status text is used as the popup's target.
        /// </summary>
        private void GadgetBrowser_NewWindow(object sender, System.ComponentModel.CancelEventArgs e)
        {
            e.Cancel = true;
            Uri target;
            if (Uri.TryCreate(GadgetBrowser.StatusText, UriKind.Absolute, out target)
                && (target.Scheme == Uri.UriSchemeHttp || target.Scheme == Uri.UriSchemeHttps || target.Scheme == Uri.UriSchemeMailto))
                Process.Start(GadgetBrowser.StatusText);
            canlic.Width = GadgetBrowser.Width;
        }
        /// <summary>
        /// Swaps the placeholder browser for the hosted one once a document finishes. The event
        /// fires for each completed document, and later calls set the same values.
        /// </summary>
        private void GadgetBrowser_DocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            GadgetBrowserDummy.Visibility = Visibility.Collapsed;
            windowsFormsHost1.Visibility = Visibility.Visible;
        }
        /// <summary>
        /// Saves the window's position and size while it is still open, so ActualWidth,
        /// ActualHeight, Top and Left still hold the final values.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            SaveSceenPositions();
        }

        /// <summary>
        /// Restores the 1020 by 750 size centred on the primary screen. For example, a 1920 by 1080
        /// screen gives Left 450 and Top 165.
        /// </summary>
        private void mnuDefaultSize_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.Height = 750;
            this.Width = ExpandedSize;
            this.Left = (System.Windows.SystemParameters.PrimaryScreenWidth - ExpandedSize) / 2d;
            this.Top = (System.Windows.SystemParameters.PrimaryScreenHeight - 750) / 2d;
            this.WindowState = System.Windows.WindowState.Normal;
        }

        /// <summary>
        /// Keeps the licence banner as wide as the hosted browser.
        /// </summary>
        private void Window_SizeChanged_1(object sender, SizeChangedEventArgs e)
        {
            canlic.Width = GadgetBrowser.Width;
        }

        private void Window_Loaded_1(object sender, RoutedEventArgs e)
        {
            canlic.Width = GadgetBrowser.Width;
        }

        private void canlic_Initialized(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Opens the licence dialog modally from the banner link. The DRM dialog gets the DRM
        /// licence path. The BRIROTEC dialog gets both the BRIROTEC and TE paths.
        /// </summary>
        private void OpenLicencesWindow(object sender, RoutedEventArgs e)
        {
            if (Launcher.Common.GetProductType() == "DRM")
            {
                LicenceDetailsForDRM drmWindow = new LicenceDetailsForDRM();
                drmWindow.LicenceFilePath = Launcher.Common.GetLicencePath(Common.ProductType.DRM);
                drmWindow.ShowDialog();
                drmWindow = null;
            }
            else
            {
                LicenceDetailsForBRIROTEC win = new LicenceDetailsForBRIROTEC();
                win.LicenceFilePath = Launcher.Common.GetLicencePath(Common.ProductType.BRIROTEC);
                win.TELicenceFilePath = Launcher.Common.GetLicencePath(Common.ProductType.TE);
                win.ShowDialog();
                win = null;
            }
        }
        /// <summary>
        /// Lists the downloaded licences, switches the manager's AppName, then fetches each key.
        /// Each fetch is in its own try, so a failing key does not stop the remaining ones.
        /// </summary>
        private void CheckLicenceOnCloud(string pt_path, string te_path)
        {
            LicenceManager licMgr = Common.licMgr();
            String[] keys = licMgr.GetAllDownloadedLicenses();
            licMgr.AppName = "BRIROTECService";
            foreach (String key in keys)
            {
                try
                {
                    licMgr.GetLicenceKey(key);
                }
                catch
                {

                }
            }
        }
        /// <summary>
        /// Reloads the system config on every call and replaces _config with a new SystemConfig,
        /// returning its LicencePath.
        /// </summary>
        private string GetLicencePath()
        {
            XDocument xdoc = XDocument.Load(SystemConfigXMLName);
            string path = "";
            if (xdoc != null)
            {
                _config = new SystemConfig(xdoc);
                if (_config != null)
                {
                    path = _config.LicencePath;
                }
            }
            return path;
        }
        /// <summary>
        /// Returns the CustId stored in the user config when it is non-empty. Otherwise it loads
        /// every installed licence key (valid DRM licences for DRM, all downloaded licences
        /// otherwise), skips keys that load as null, and takes the CustomerId of the key with the
        /// latest EndDate. With no licences it returns an empty string, and SyncLicencesingInfo
        /// then skips the download.
        /// </summary>
        private string GetCustID()
        {
            LicenceManager lm = Common.licMgr();
            List<IrisLicenseKey> lics = new List<IrisLicenseKey>();
            string custID = "";
            string[] licences;
            XDocument configXDoc = XDocument.Load(ConfigXMLName);
            if (configXDoc != null && configXDoc.Element(RootElement).Element("CustId") != null)
            {
                if (configXDoc.Element(RootElement).Element("CustId").Value != "")
                {

                    custID = configXDoc.Element(RootElement).Element("CustId").Value;
                }
            }
            if (custID.Length > 0)
                return custID;
            if (Common.GetProductType() == "DRM")
            {
                licences = lm.GetValidDRMLicences(lm.LicensePath);

            }
            else
            {
                licences = lm.GetAllDownloadedLicenses();
            }

            if (licences.Count() > 0)
            {
                foreach (string key in licences)
                {
                    IrisLicenseKey licKey = lm.GetLicenceKey(key);
                    if (licKey != null)
                        lics.Add(licKey);
                }
                IrisLicenseKey lic = lics.OrderByDescending(o => o.EndDate).Take(1).FirstOrDefault();
                if (lic != null)
                {
                    custID = lic.CustomerId;
                }
            }
            else
                custID = "";
            return custID;
        }
        /// <summary>
        /// Returns the product element's text with its case unchanged, or "BRIROTEC". Callers compare it
        /// with "DRM" exactly, unlike GetProduct, which compares in lower case.
        /// </summary>
        private string GetProductType()
        {
            XDocument xdoc = XDocument.Load(SystemConfigXMLName);
            string prodType = "BRIROTEC";
            if (xdoc != null)
            {
                prodType =xdoc.Element("launcher").Elements("product").Any()?xdoc.Element("launcher").Element("product").Value: "BRIROTEC"; 
                xdoc = null;
            }
            return prodType;
        }
        /// <summary>
        /// Walks the inactive-licence file and updates each row from its current key. Rows already
        /// activated in the cloud are removed. Keys whose ProductId differs from the compared
        /// literal get Expiry and ProductType from the key. The rest get type and usage from the
        /// licence web service through GetLicenceDetails, and keep their values when it returns
        /// none. The file is then written back.
        /// </summary>
        private void RefreshInactiveLicenceGrid()
        {
            LicenceManager lm = Common.licMgr();
            string path = Path.Combine(Environment.CurrentDirectory, "InactiveLicences.xml");
            if (File.Exists(path) == true)
            {
                DataSet ds = new DataSet();
                ds.ReadXml(path);
                foreach (DataRow r in ds.Tables[0].Select())
                {
                    IrisLicenseKey key = lm.GetLicenceKey(r["ProductKey"].ToString());
                    if (key != null)
                    {
                        if (lm.IsActivatedCloud(key.LicenceGuid) == true)
                        {
                            ds.Tables[0].Rows.Remove(r);
                        }
                        else if (key.ProductId != "Drummohr")
                        {
                            r["Expiry"] = key.EndDate;
                            r["ProductType"] = key.ProductType;
                        }
                        else
                        {
                            InactiveLicence il = GetLicenceDetails(key);
                            if (il != null)
                            {
                                r["ProductType"] = il.ProductType;
                                r["Expiry"] = il.ExpiryDate;
                                r["Used"] = il.Used;
                                r["Available"] = il.Avaialble;
                            }
                        }
                    }
                }
                ds.WriteXml(path);
            }
        }
        /// <summary>
        /// Runs on the worker thread. The check happens at most once a day: a LastLicenceCheckDt
        /// that parses to today or later returns at once. A missing element is added empty, and an
        /// empty value does not parse, so the check goes ahead. The date is stamped only after a
        /// successful download, so a failed download is retried on the next start.
        /// </summary>
        private void SyncLicencesingInfo()
        {
            LicenceManager licMgr = Common.licMgr();
            string custID = GetCustID();
            bool downloaded = false;
            bool newLicence = true;
            IrisLicenseKey[] downloadedLicences = null;
            XDocument configXDoc = XDocument.Load(ConfigXMLName);
            if (configXDoc != null)
            {
                if (configXDoc.Element(RootElement).Element("LastLicenceCheckDt") != null)
                {
                   
                    DateTime lastCheck;
                    if (DateTime.TryParse(configXDoc.Element(RootElement).Element("LastLicenceCheckDt").Value, out lastCheck))
                    {
                        if (lastCheck >= DateTime.Now.Date)
                            return;
                    }
                }
                else
                {
                    configXDoc.Element(RootElement).Add(new XElement("LastLicenceCheckDt", ""));
                    configXDoc.Save(ConfigXMLName);
                }
            }
            if (custID.Length > 0)
            {
                try
                {
                    // Any exception in the download or in GetNewKeys is swallowed, which leaves
                    // newLicFound false and the date unstamped.
                    downloadedLicences = licMgr.DownloadLicencesByCustID(custID);
                    downloaded = true;
                    // An empty download counts as a completed check: the date is stamped and
                    // nothing is marked as new.
                    if (downloadedLicences.Count() == 0)
                    {
                        configXDoc.Element(RootElement).Element("LastLicenceCheckDt").Value = DateTime.Today.Date.ToShortDateString();
                        configXDoc.Save(ConfigXMLName);
                        newLicence = false;
                    }
                    if (downloaded)
                    {
                        if (newLicence && downloadedLicences != null)
                        {
                            configXDoc.Element(RootElement).Element("LastLicenceCheckDt").Value = DateTime.Today.Date.ToShortDateString();
                            configXDoc.Save(ConfigXMLName);
                            // GetNewKeys returns null when nothing is new, so newLicFound is set
                            // only for a non-empty result.
                            newLicences = this.GetNewKeys(downloadedLicences);
                            if (newLicences != null)
                                newLicFound = true;
                        }

                    }
                }
                catch
                {
                }
            }
        }
        /// <summary>
        /// Sets the Win32 owner of the dialog to the given handle before showing it modally. A null
        /// dialog result counts as false.
        /// </summary>
        private bool ShowDialog(Window dialog, IntPtr ownwer)
        {
            WindowInteropHelper wih = new WindowInteropHelper(dialog);
            if (wih != null)
            {
                wih.Owner = ownwer;
            }
            bool? dialogResult = dialog.ShowDialog();
            if (!dialogResult.HasValue)
            {
                return false;
            }
            return dialogResult.Value;
        }
        /// <summary>
        /// Runs on completion of the worker. New licences take precedence. After the user agrees,
        /// they are added to the inactive list, and the licence dialog opens only if that
        /// succeeded, owned by the active window. Otherwise, if add-on modules were found, the
        /// licence is removed and activated again with the TA, CT and TR values. A wait cursor is
        /// shown during the call, and any exception is shown in full.
        /// </summary>
        private void CheckLicences()
        {
            if (newLicFound)
            {
                if (MessageBox.Show("You have licences available to activate. You can manage your licences from the licence details screen.\n\nWould you like to do this now?", "Licences available", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    bool ok = AddToInactiveList(newLicences);
                    if (ok)
                    {
                        IntPtr id = BrowserFunctions.GetActiveWindow();
                        if (Common.GetProductType() == "DRM")
                        {
                            LicenceDetailsForDRM drm = new LicenceDetailsForDRM();
                            drm.LicenceFilePath = Common.GetLicencePath(Common.ProductType.DRM);
                            ShowDialog(drm, id);
                        }
                        else
                        {
                            string path = Common.GetLicencePath(Common.ProductType.BRIROTEC);
                            string tePath = Common.GetLicencePath(Common.ProductType.TE);
                            LicenceDetailsForBRIROTEC win = new LicenceDetailsForBRIROTEC();
                            win.LicenceFilePath = path;
                            win.TELicenceFilePath = tePath;
                            ShowDialog(win, id);
                        }
                    }
                }
            }
            else if (_addOnLicence.NewModuleFound)
            {
                if (MessageBox.Show("You have the following new module(s) to activate.\r\n\n" + _addOnLicence.AddOnList + " \nWould you like to do this now?", "New modules available", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    LicenceManager licMgr = Common.licMgr();
                    try
                    {
                        Mouse.SetCursor(Cursors.Wait);
                        licMgr.RemoveDrummohrLicence(_addOnLicence.licenceKey);
                        licMgr.ActivateDrummohrLicence(_addOnLicence.licenceKey, _addOnLicence.TA, _addOnLicence.CT, _addOnLicence.TR);
                        MessageBox.Show("Registration was successful.", "New modules available", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.ToString(), "New modules available");
                    }
                    finally
                    {
                        Mouse.SetCursor(Cursors.Arrow);
                    }
                }
            }
        }
        /// <summary>
        /// Builds one row per licence from the licence web service, retrying once when the first
        /// call returns null. For example, TA total 5 with 2 available, CT total 3 with 3 available
        /// and no TR give Used "TA 3, CT 0" and Available "TA 2, CT 3". Any null result or
        /// exception sets ok to false, and the whole array is dropped as null.
        /// </summary>
        private InactiveLicence[] GetDRMLicenceDetails(IrisLicenseKey[] licences)
        {
            int cnt = 0;
            bool ok = true;
            InactiveLicence[] inactKeys = new InactiveLicence[licences.Count()];
            LicenceManager lm = new LicenceManager();
            lm.LicensePath = GetLicencePath();
            foreach (IrisLicenseKey key in licences)
            {
                if (key != null)
                {
                    try
                    {
                        Iris.Licensing.OnPremise.IrisLicensingReference.DrummohrLicenceDetails details = lm.LoadDrummohrLicenceDetailsFromWebSeviceForNew(key.LicenceGuid);
                        if (details == null)
                            details = lm.LoadDrummohrLicenceDetailsFromWebSeviceForNew(key.LicenceGuid);
                        
                        inactKeys[cnt] = new InactiveLicence { ProductKey = key.LicenceGuid, ProductType = GetProductType(key.Restrictions), ExpiryDate = key.EndDate.ToShortDateString() };
                        if (details != null)
                        {
                            inactKeys[cnt].Used = "";
                            inactKeys[cnt].Avaialble = "";
                            if (details.TATotalLicences > 0)
                            {
                                inactKeys[cnt].Used = "TA " + (details.TATotalLicences - details.TALicencesAvailable).ToString();
                                inactKeys[cnt].Avaialble = "TA " + details.TALicencesAvailable.ToString();
                            }
                            if (details.CompanyTotalLicences > 0)
                            {
                                if (inactKeys[cnt].Used.Length > 0)
                                    inactKeys[cnt].Used = inactKeys[cnt].Used + ", ";
                                if (inactKeys[cnt].Avaialble.Length > 0)
                                    inactKeys[cnt].Avaialble = inactKeys[cnt].Avaialble + ", ";
                                inactKeys[cnt].Used = inactKeys[cnt].Used + "CT " + (details.CompanyTotalLicences - details.CompanyLicencesAvailable).ToString();
                                inactKeys[cnt].Avaialble = inactKeys[cnt].Avaialble + "CT " + details.CompanyLicencesAvailable.ToString();
                            }
                            if (details.TrustsTotalLicences > 0)
                            {
                                if (inactKeys[cnt].Used.Length > 0)
                                    inactKeys[cnt].Used = inactKeys[cnt].Used + ", ";
                                if (inactKeys[cnt].Avaialble.Length > 0)
                                    inactKeys[cnt].Avaialble = inactKeys[cnt].Avaialble + ", ";
                                inactKeys[cnt].Used = inactKeys[cnt].Used + "TR " + (details.TrustsTotalLicences - details.TrustsLicencesAvailable).ToString();
                                inactKeys[cnt].Avaialble = inactKeys[cnt].Avaialble + "TR " + details.TrustsLicencesAvailable.ToString();
                            }
                        }
                        else
                        {
                            ok = false;
                        }
                        // cnt advances after every row that was created, including rows without
                        // details. Null keys and thrown calls do not advance it, so their slots
                        // stay null at the end of the array.
                        cnt++;
                    }
                    catch (Exception)
                    {
                        ok = false;
                    }
                }
            }
            if (ok == false)
                return null;
            return inactKeys;
        }
        /// <summary>
        /// Builds rows from the keys alone, with the type from Common.BuildProductType and no web
        /// call. Used and Available are left unset. One exception makes the whole result null.
        /// </summary>
        private InactiveLicence[] GetBRIROTECLicenceDetails(IrisLicenseKey[] licences)
        {
            int cnt = 0;
            bool ok = true;
            InactiveLicence[] inactKeys = new InactiveLicence[licences.Count()];
            LicenceManager lm = new LicenceManager();
            lm.LicensePath = GetLicencePath();
            foreach (IrisLicenseKey key in licences)
            {
                if (key != null)
                {
                    try
                    {
                        inactKeys[cnt] = new InactiveLicence { ProductKey = key.LicenceGuid, ProductType = Common.BuildProductType(key), ExpiryDate = key.EndDate.ToShortDateString() };
                        cnt++;
                    }
                    catch (Exception)
                    {
                        ok = false;
                    }
                }
            }
            if (ok == false)
                return null;
            return inactKeys;
        }
        /// <summary>
        /// Single-key version of the DRM detail builder, with the same single retry and the same
        /// Used and Available formatting. It returns null when the details stay null or a call
        /// throws. A null key gives an empty InactiveLicence.
        /// </summary>
        private InactiveLicence GetLicenceDetails(IrisLicenseKey key)
        {
            bool ok = true;
            InactiveLicence inactKey = new InactiveLicence();
            LicenceManager licMgr = Common.licMgr();

            if (key != null)
            {
                try
                {
                    Iris.Licensing.OnPremise.IrisLicensingReference.DrummohrLicenceDetails details = licMgr.LoadDrummohrLicenceDetailsFromWebSeviceForNew(key.LicenceGuid);
                    if (details == null)
                        details = licMgr.LoadDrummohrLicenceDetailsFromWebSeviceForNew(key.LicenceGuid);
                    
                    inactKey = new InactiveLicence { ProductKey = key.LicenceGuid, ProductType = GetProductType(key.Restrictions), ExpiryDate = key.EndDate.ToShortDateString() };
                    if (details != null)
                    {
                        inactKey.Used = "";
                        inactKey.Avaialble = "";
                        if (details.TATotalLicences > 0)
                        {
                            inactKey.Used = "TA " + (details.TATotalLicences - details.TALicencesAvailable).ToString();
                            inactKey.Avaialble = "TA " + details.TALicencesAvailable.ToString();
                        }
                        if (details.CompanyTotalLicences > 0)
                        {
                            if (inactKey.Used.Length > 0)
                                inactKey.Used = inactKey.Used + ", ";
                            if (inactKey.Avaialble.Length > 0)
                                inactKey.Avaialble = inactKey.Avaialble + ", ";
                            inactKey.Used = inactKey.Used + "CT " + (details.CompanyTotalLicences - details.CompanyLicencesAvailable).ToString();
                            inactKey.Avaialble = inactKey.Avaialble + "CT " + details.CompanyLicencesAvailable.ToString();
                        }
                        if (details.TrustsTotalLicences > 0)
                        {
                            if (inactKey.Used.Length > 0)
                                inactKey.Used = inactKey.Used + ", ";
                            if (inactKey.Avaialble.Length > 0)
                                inactKey.Avaialble = inactKey.Avaialble + ", ";
                            inactKey.Used = inactKey.Used + "TR " + (details.TrustsTotalLicences - details.TrustsLicencesAvailable).ToString();
                            inactKey.Avaialble = inactKey.Avaialble + "TR " + details.TrustsLicencesAvailable.ToString();
                        }
                    }
                    else
                    {
                        ok = false;
                    }
                }
                catch (Exception)
                {
                    ok = false;
                }
            }
            if (ok == false)
                return null;
            return inactKey;
        }
        /// <summary>
        /// Adds every built row to the inactive file with Downloaded status. It returns false when
        /// the details could not be built, and CheckLicences then skips the dialog.
        /// </summary>
        private bool AddToInactiveList(IrisLicenseKey[] licences)
        {
            InactiveLicence[] inactKeys = Common.GetProductType() == "DRM" ? GetDRMLicenceDetails(licences) : GetBRIROTECLicenceDetails(licences);
            if (inactKeys != null)
            {
                foreach (InactiveLicence key in inactKeys)
                {
                    CreateDeactivateList(key, "Downloaded");
                }
            }
            return !(inactKeys == null);
        }
        /// <summary>
        /// Reads restriction keys i, c and t case-insensitively. A value that parses to an integer
        /// greater than 0 turns its flag on. A non-numeric value parses to 0 and turns it off, and
        /// a later duplicate key overwrites an earlier one. Labels are joined in a fixed order. For
        /// example, c=1 and t=2 with no i give "Company, Trusts", and no matching key gives an
        /// empty string.
        /// </summary>
        private string GetProductType(LicenceRestriction[] restrict)
        {
            bool taxAssistantExists = false;
            bool companyExists = false;
            bool trustsExists = false;
            string type = "";
            int val = 0;
            foreach (LicenceRestriction r in restrict)
            {
                switch (r.RestrictionKey.ToLower())
                {
                    case "i":
                        if (r.RestrictionValue != "")
                        {
                            int.TryParse(r.RestrictionValue, out val);
                            taxAssistantExists = (val > 0);
                        }
                        break;
                    case "c":
                        if (r.RestrictionValue != "")
                        {
                            int.TryParse(r.RestrictionValue, out val);
                            companyExists = (val > 0);
                        }
                        break;
                    case "t":
                        if (r.RestrictionValue != "")
                        {
                            int.TryParse(r.RestrictionValue, out val);
                            trustsExists = (val > 0);
                        }
                        break;
                }
            }
            if (taxAssistantExists)
                type = "Tax Assistant";
            if (companyExists)
            {
                if (type.Length > 0)
                    type = type + ", ";
                type = type + "Company";
            }
            if (trustsExists)
            {
                if (type.Length > 0)
                    type = type + ", ";
                type = type + "Trusts";
            }
            return type;
        }
        /// <summary>
        /// Upserts a licence row in InactiveLicences.xml. When the file is missing, it builds a
        /// Licence table keyed on ProductKey inside a DataSet named InactiveLicences, which becomes
        /// the XML root. When the file exists, ReadXml infers the table from it. A matching
        /// ProductKey changes only Status. Otherwise a row is appended by position, so the column
        /// order ProductKey, ProductType, Expiry, Used, Available, Status must be kept.
        /// </summary>
        public void CreateDeactivateList(InactiveLicence licenceKey, string status)
        {
            string filePath = Path.Combine(Environment.CurrentDirectory, "InactiveLicences.xml");
            DataSet ds = new DataSet();
            ds.DataSetName = "InactiveLicences";
            if (File.Exists(filePath) == false)
            {
                DataTable dt = new DataTable();
                DataColumn keyColumn = new DataColumn();
                dt.TableName = "Licence";
                keyColumn.DataType = System.Type.GetType("System.String");
                keyColumn.ColumnName = "ProductKey";
                dt.Columns.Add(keyColumn);
                dt.PrimaryKey = new DataColumn[] { keyColumn };
                dt.Columns.Add("ProductType");
                dt.Columns.Add("Expiry");
                dt.Columns.Add("Used");
                dt.Columns.Add("Available");
                dt.Columns.Add("Status");
                dt.Rows.Add(new object[] { licenceKey.ProductKey, licenceKey.ProductType, licenceKey.ExpiryDate, licenceKey.Used, licenceKey.Avaialble, status });
                ds.Tables.Add(dt);
                ds.WriteXml(filePath);
            }
            else
            {
                bool found = false;
                ds.ReadXml(filePath);
                foreach (DataRow r in ds.Tables[0].Rows)
                {
                    if (r["ProductKey"].ToString() == licenceKey.ProductKey)
                    {
                        r["Status"] = status;
                        found = true;
                        break;
                    }
                }
                if (found == false)
                {
                    ds.Tables[0].Rows.Add(new object[] { licenceKey.ProductKey, licenceKey.ProductType, licenceKey.ExpiryDate, licenceKey.Used, licenceKey.Avaialble, status });
                }
                ds.WriteXml(filePath);
            }
        }
        /// <summary>
        /// Returns true when any row in the inactive file has Downloaded status. A missing file or
        /// any read error gives false.
        /// </summary>
        public bool GetStatusOfNewLicences()
        {
            string filePath = Environment.CurrentDirectory + "\\InactiveLicences.xml";
            bool exists = false;
            if (File.Exists(filePath) == true)
            {

                try
                {
                    DataSet ds = new DataSet();

                    ds.ReadXml(filePath);
                    foreach (DataRow r in ds.Tables[0].Rows)
                    {
                        if (r["Status"].ToString() == "Downloaded")
                        {
                            exists = true;
                            break;
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
            return exists;
        }
        /// <summary>
        /// Filters downloaded keys down to those that need the user's attention. Keys already
        /// installed are updated in place instead. For DRM, each update's message is passed to the
        /// add-on tracker. A null installed list treats every key as new. For example, BRIROTEC
        /// downloads A (installed), B (already in the inactive file) and C (new and not activated)
        /// give A updated, B's row refreshed and C returned. It returns null when nothing is left.
        /// </summary>
        private IrisLicenseKey[] GetNewKeys(IrisLicenseKey[] keys)
        {
            string path = Common.GetLicencePath(Common.ProductType.DRM);
            LicenceManager licMgr = Common.licMgr();
            List<IrisLicenseKey> newKeys = new List<IrisLicenseKey>();
            // The installed list comes from the private GetProductType, while the later filters
            // use Common.GetProductType.
            string[] licences = GetProductType() == "DRM" ? licMgr.GetValidDRMLicences(path) : licMgr.GetAllDownloadedLicenses();
            if (licences != null)
            {
                foreach (IrisLicenseKey key in keys)
                {
                    if (Array.IndexOf(licences, key.LicenceGuid) == -1)
                        newKeys.Add(key);
                    else
                    {
                        if (GetProductType() == "DRM")
                        {
                            string validateMessage = licMgr.UpdateEndDate(key.LicenceGuid, key.EndDate, key.Restrictions, "LICENCE_UPDATE_KEY_PLACEHOLDER");
                            _addOnLicence.SetAddOnDetails(validateMessage, key.LicenceGuid);
                        }
                        else
                        {
                            licMgr.UpdateLicenceRestrictions(key.LicenceGuid, key.Restrictions, key.EndDate, "LICENCE_UPDATE_KEY_PLACEHOLDER");

                        }
                    }
                }
            }
            else
            {
                foreach (IrisLicenseKey key in keys)
                {
                    newKeys.Add(key);
                }
            }
            string filePath = Environment.CurrentDirectory + "\\InactiveLicences.xml";
            bool change = false;
            // Keys already listed in the inactive file are not new. Their rows are refreshed only
            // when a shown field differs, the file is rewritten only if a row changed, and the key
            // is removed from the candidates. Read errors are swallowed and leave the candidates
            // unchanged.
            if (File.Exists(filePath) == true)
            {
                try
                {
                    DataSet ds = new DataSet();
                    ds.ReadXml(filePath);
                    foreach (DataRow r in ds.Tables[0].Rows)
                    {
                        // Matches on an exact, case-sensitive string comparison of LicenceGuid
                        // with ProductKey.
                        IrisLicenseKey key = newKeys.FirstOrDefault(e => e.LicenceGuid == r["ProductKey"].ToString());
                        if (key != null)
                        {
                            string productType = Common.GetProductType() == "DRM" ? Launcher.Common.GetProductType(key.Restrictions, false) : Launcher.Common.BuildProductType(key);
                            if (Common.GetProductType() == "DRM")
                            {
                                string ut = "";
                                string at = "";
                                Common.SetConsumptionDetails(ref at, ref ut, key.LicenceGuid);
                                if (r["Expiry"].ToString() != key.EndDate.ToShortDateString() || r["ProductType"].ToString() != productType || r["Available"].ToString() != at || r["Used"].ToString() != ut)
                                {
                                    r["Expiry"] = key.EndDate.ToShortDateString();
                                    r["ProductType"] = productType;
                                    r["Available"] = at;
                                    r["Used"] = ut;
                                    change = true;
                                }
                            }
                            else
                            {
                                if (r["Expiry"].ToString() != key.EndDate.ToShortDateString() || r["ProductType"].ToString() != productType)
                                {
                                    r["Expiry"] = key.EndDate.ToShortDateString();
                                    r["ProductType"] = productType;
                                    change = true;
                                }
                            }
                            newKeys.Remove(key);
                        }
                    }
                    if (change)
                        ds.WriteXml(filePath);
                }
                catch (Exception)
                {
                }
            }
            string productTp = Common.GetProductType();
            // Keeps only keys for the running product: DRM keeps keys with the compared ProductId,
            // and BRIROTEC drops them. BRIROTEC also drops keys already activated in the cloud. Every
            // downloaded key is queried there, including keys already removed from the candidates.
            if (productTp == "DRM")
            {
                foreach (IrisLicenseKey key in keys)
                {
                    if (key.ProductId != "Drummohr")
                    {
                        newKeys.Remove(key);
                    }
                }
            }
            else
            {
                foreach (IrisLicenseKey key in keys)
                {
                    if (key.ProductId == "Drummohr")
                    {
                        newKeys.Remove(key);
                    }
                }
               
                foreach (IrisLicenseKey key in keys)
                {
                    bool activated = licMgr.IsActivatedCloud(key.LicenceGuid);
                    if (activated == true)
                    {
                        newKeys.Remove(key);
                    }
                }
            }
            // Copies the candidates into an array, leaving null rather than an empty array, which
            // SyncLicencesingInfo reads as no new licences.
            IrisLicenseKey[] keysArray = null;
            if (newKeys.Count() > 0)
            {
                keysArray = new IrisLicenseKey[newKeys.Count()];
                int cnt = 0;
                foreach (IrisLicenseKey k in newKeys)
                {
                    keysArray[cnt++] = k;
                }
            }
            return keysArray;
        }

        private void Window_Loaded_2(object sender, RoutedEventArgs e)
        {
                    
        }

        /// <summary>
        /// Runs on a thread-pool thread. Connectivity is checked before syncing. Every exception is
        /// swallowed, so completion always follows without an error and CheckLicences acts only on
        /// whatever the sync managed to set.
        /// </summary>
        private void Worker_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                LicenceManager licMgr = Common.licMgr();
                if (licMgr != null)
                {
                    if (licMgr.IsConnectedToInternet() == true)
                        SyncLicencesingInfo();
                }
            }
            catch
            {

            }
        }
        /// <summary>
        /// Shows any licence prompt after the sync has finished, then disposes the worker, which is
        /// not started again.
        /// </summary>
        void Worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            CheckLicences();
            _worker.Dispose();
        }
    }
}
