/*
 * Lists a customer's licences in two grids and lets the user change them. The active grid shows
 * non-trial licences that the licence manager reports as downloaded. The pending grid shows rows
 * from InactiveLicences.xml in the working directory whose status is not "Activate". That XML file
 * is the shared state: CreateDeactivateList inserts or updates a row keyed by product key with a
 * status such as Downloaded, Activate, Deactivated, Del or Kill, and GetInactiveLicences reads it
 * back. Activating, deactivating, manual entry and "Check for updates" each change licence files
 * or that XML, then rebuild the grids by reloading them.
 */
using Iris.Licensing.OnPremise;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Input;
using Iris.Licensing.OnPremise.IrisLicensingReference;
using System.Data;
using System.Xml.Linq;
using System.ServiceModel.Description;
using System.Linq;
using System.Windows.Forms;
using Launcher.Model;
using Microsoft.Win32;
using ListBox = System.Windows.Controls.ListBox;
using MessageBox = System.Windows.MessageBox;

namespace Launcher
{
    /// <summary>
    /// Interaction logic for LicenceDetailsForBRIROTEC.xaml
    /// </summary>
    public partial class LicenceDetailsForBRIROTEC : Window
    {
        #region Constants
        /// <summary>
        /// Both names are relative, so XDocument.Load and Save resolve them against the process's
        /// current directory, the same directory that holds InactiveLicences.xml.
        /// </summary>
        const string ConfigXMLName = "brirotec_userconfig.xml";
        const string SysConfigXMLName = "brirotec_sysconfig.xml";
        /// <summary>
        /// The config document's root must carry this name. Otherwise Element returns null and the
        /// chained CustId lookup in GetCustID and UpdateCustId throws a NullReferenceException.
        /// </summary>
        const string RootElement = "config";
        #endregion

        #region Properties & Variables
        /// <summary>
        /// Every handler uses this one licence manager for the downloaded-licence list, key
        /// parsing, activation, downloads and the licence folder. A LicensePath of "\\" is treated
        /// throughout as an unconfigured folder.
        /// </summary>
        LicenceManager lm;
        public string LicenceFilePath { get; set; }
        public string TELicenceFilePath { get; set; }
        /// <summary>
        /// GetNewKeys sets this when it rewrote the expiry or label of a row already in
        /// InactiveLicences.xml. CheckLicences reads it afterwards to decide whether to reload the
        /// pending grid and whether to leave its retry loop, so it is only meaningful after
        /// GetNewKeys has run.
        /// </summary>
        bool LicenceUpdatesFound;
        /// <summary>
        /// GetNewKeys sets this from UpdateLicenceRestrictions for downloaded keys that came back
        /// from the server. Each call overwrites it, so it holds the result for the last such key
        /// processed.
        /// </summary>
        bool UpdatesAvailableToExistingLicence;
        #endregion
        public LicenceDetailsForBRIROTEC()
        {
            InitializeComponent();
            // The manager is obtained once when the window is built, so all later reloads see the
            // same LicensePath.
            lm = Common.licMgr();
        }


        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            // Closing raises Window_Closing_1, which updates the licence strip on the main window.
            this.Close();
        }

        #region Get Details

        /// <summary>
        /// This method is to get the details of the licences which is in inactive state.
        /// </summary>
        private void GetInactiveLicences()
        {
            // The pending grid is rebuilt entirely from this file on every call, so the file alone
            // decides what the grid shows.
            string inactiveLicenceFilePath = Path.Combine(System.Environment.CurrentDirectory, "InactiveLicences.xml");
            InActiveDataItem row = new InActiveDataItem();
            // The grid is cleared before the existence check, so a missing file leaves it empty
            // rather than stale.
            InActiveLicenceGrid.Items.Clear();
            if (File.Exists(inactiveLicenceFilePath))
            {
                try
                {
                    DataSet licences = new DataSet();
                    // ReadXml infers the schema from the file, and Tables[0] is the Licence table
                    // that CreateDeactivateList writes.
                    licences.ReadXml(inactiveLicenceFilePath);
                    foreach (DataRow licenceRow in licences.Tables[0].Rows)
                    {
                        // Rows marked Activate are skipped because their licence now exists as a
                        // file and shows in the active grid. Every other status (Downloaded,
                        // Deactivated, Del, Kill) is listed with an activation link.
                        if (licenceRow["status"].ToString() != "Activate")
                        {
                            row = new InActiveDataItem();
                            row.ProductKey = licenceRow["ProductKey"].ToString();
                            row.ProductType = licenceRow["ProductType"].ToString();
                            row.Expiry = licenceRow["Expiry"].ToString();
                            row.Consumption = null;
                            // Deactivate holds the link text bound in the pending grid's hyperlink
                            // column, so users see "Activate" there.
                            row.Deactivate = "Activate";
                            InActiveLicenceGrid.Items.Add(row);
                        }
                    }
                }
                catch
                { }
            }
        }


        /// <summary>
        /// This method is to find the active licences and display in the ActiveLicenceGrid.
        /// </summary>
        private void GetActiveLicences()
        {
            // Reads every downloaded licence and splits it by trial flag. Non-trial licences fill
            // the active grid; trial licences are written to the XML list instead.
            DataItem row = new DataItem();
            IrisLicenseKey licenceKey = new IrisLicenseKey();
            string[] licences = lm.GetAllDownloadedLicenses();
            ActiveLicenceGrid.Items.Clear();
            foreach (string lines in licences)
            {
                // Keys the manager cannot parse come back null and are shown in neither grid.
                licenceKey = lm.GetLicenceKey(lines);
                if (licenceKey != null)
                {
                    if (!licenceKey.IsTrial)
                    {
                        row = new DataItem();
                        // The key string itself is kept as ProductKey. Deactivation later uses it
                        // to build the file name "<key>.lic".
                        row.ProductKey = lines;
                        row.ExpiryDate = licenceKey.EndDate.ToShortDateString();
                        row.Activate = "Deactivate";
                        // The label comes from the key's type and restrictions. For example, a
                        // CTReturn key whose Clients restriction is 25 gives "BRIROTEC CT Platform -
                        // <variant> Intermediate".
                        row.ProductType = BuildProductType(licenceKey);
                        ActiveLicenceGrid.Items.Add(row);
                        row = null;
                    }
                    else
                    {
                        // Trial licences get status "Kill". RefreshOnManualRegistration never
                        // turns Kill into Activate, so these rows stay in the pending grid.
                        InactiveLicence InactiveLicence = new InactiveLicence();
                        InactiveLicence.ProductKey = licenceKey.LicenceGuid;
                        InactiveLicence.ProductType = Common.BuildProductType(licenceKey);
                        InactiveLicence.ExpiryDate = licenceKey.EndDate.ToShortDateString();
                        InactiveLicence.Used = "";
                        InactiveLicence.Avaialble = "";
                        CreateDeactivateList(InactiveLicence, "Kill");
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// Manual entry of licences by copy/Paste the licence key in the licence window.
        /// </summary>
        private void btnManualEntry_Click(object sender, RoutedEventArgs e)
        {
            // Both products' licence folders go to the dialog so that a pasted key can be saved to
            // the folder of its own product.
            String taxExpenseFilePath = Common.GetLicencePath(Common.ProductType.TE);
            String purchasingPortalFilePath = Common.GetLicencePath(Common.ProductType.BRIROTEC);
            var window = Launcher.Model.BrowserFunctions.GetActiveWindow();

            using (var dlg = new LicensingForm(taxExpenseFilePath, purchasingPortalFilePath))
            {
                dlg.ShowDialog();
                // After the dialog closes, the grids refresh only when a licence folder is
                // configured. The order matters: the active grid loads first, then rows whose
                // licence file now exists are marked Activate, and then the pending grid is
                // rebuilt so those rows drop out.
                if (lm.LicensePath != "\\")
                {
                    GetActiveLicences();
                    RefreshOnManualRegistration();
                    GetInactiveLicences();
                }
            }
        }

        private void Window_Loaded_1(object sender, RoutedEventArgs e)
        {
            // With no configured folder the window stays open but empty, and the customer ID is
            // not read.
            if (lm.LicensePath == "\\")
            {
                MessageBox.Show("The licence file path is incorrect. Please check BRIROTEC.ini file.", "Licence Path", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            GetActiveLicences();
            GetInactiveLicences();
            // Runs after the lists load. Its fallback reads the same downloaded licences when the
            // config has no CustId.
            lblCustomerID.Content = GetCustID();
        }

        #region Customer ID editing

        private void lblEdit_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // The dialog starts from the label's current value. The label then takes whatever
            // custId the dialog holds after closing, whether or not it changed.
            CustomerID custIDWindow = new CustomerID();
            custIDWindow.custId = lblCustomerID.Content.ToString();
            custIDWindow.productType = "BRIROTEC";
            custIDWindow.lm = lm;
            custIDWindow.ShowDialog();
            lblCustomerID.Content = custIDWindow.custId;
            // The lists are reloaded only when the dialog reports a change, since the customer ID
            // affects which licences are downloaded.
            if (custIDWindow.IsCustIdChanged)
            {
                GetActiveLicences();
                GetInactiveLicences();
            }
            custIDWindow = null;
        }

        #endregion

        private void DG_Hyperlink_Click(object sender, RoutedEventArgs e)
        {
            // The row comes from the grid's selection, not from the clicked link. When nothing is
            // selected, the click does nothing.
            DataItem licenceRow = (DataItem)ActiveLicenceGrid.SelectedItem;           
            if (licenceRow != null)
            {
                MessageBoxResult result = MessageBox.Show(string.Format("Do you want to deactivate {0} licence?", licenceRow.ProductType), "Licence Deactivation", MessageBoxButton.YesNo);
                if (result == MessageBoxResult.Yes)
                {
                    DeactivateLicence(licenceRow);
                }
            }
        }

        private void Activate_Hyperlink_Click(object sender, RoutedEventArgs e)
        {
            InActiveDataItem item = (InActiveDataItem)InActiveLicenceGrid.SelectedItem;

            // Agreement to the licence terms is checked before the selection, so the message
            // appears even when no row is selected.
            if (chkCheckBox.IsChecked == false)
            {
                MessageBox.Show("Please tick to agree our Licence Agreement.", "Activate", MessageBoxButton.OK);
                return;
            }
            if (item != null)
            {

                MessageBoxResult result = MessageBox.Show(string.Format("Do you want to activate {0} licence?", item.ProductType), "Licence Activation", MessageBoxButton.YesNo);
                if (result == MessageBoxResult.Yes)
                {
                    // Connectivity retry loop. Each failed check shows the try-again dialog.
                    // Cancelling leaves status false, so nothing is activated. An exception while
                    // rechecking also leaves status false, so the dialog appears again.
                    var status = lm.IsConnectedToInternet();
                    while(status == false)
                    {
                        var errorWindow = new TryAgainMessageBox();
                        errorWindow.ShowDialog();
                        if(!errorWindow.tryAgain)
                            break;
                        errorWindow.tryAgain = false;
                        try
                        {
                            status = lm.IsConnectedToInternet();
                        }
                        catch
                        { }
                        errorWindow = null;
                    }
                    if (status)
                        Activate(item);
                }
            }
        }

        /// <summary>
        /// Activates one pending licence on the server, downloads it, and then moves it from the
        /// pending list to the active grid. Any exception is reported as a failed registration.
        /// </summary>
        private void Activate(InActiveDataItem item)
        {
            bool isUpdated = false;
            bool alreadyActivated = false;
            try
            {
                Mouse.SetCursor(System.Windows.Input.Cursors.Wait);
                // A key already activated elsewhere is not sent again. alreadyActivated then
                // selects the "no longer available" message further down.
                if (!lm.IsActivatedCloud(item.ProductKey))
                {
                    // "Expense" is tested first on purpose. Labels from BuildProductType all begin
                    // with "BRIROTEC", so a Tax Expense label such as "BRIROTEC Tax Expense Advisers -
                    // Single Unrestricted" contains both words and must take this branch.
                    if (item.ProductType.Contains("Expense"))
                    {
                        // To activate TE, TE should be installed
                        if(!Common.IsTEInstalled())
                        {
                            System.Windows.MessageBox.Show("Registration is failed.\r\nCould not find Tax Expense on this machine. Please install it and try again.", "Activation", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                            Mouse.SetCursor(System.Windows.Input.Cursors.Arrow);
                            return;
                        }
                    }
                    else if (item.ProductType.Contains("BRIROTEC"))
                    {
                        // To activate BRIROTEC, BRIROTEC should be installed
                        if (!Common.IsBRIROTECInstalled())
                        {
                            System.Windows.MessageBox.Show("Registration is failed.\r\nCould not find BRIROTEC on this machine. Please install it and try again.", "Activation", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                            Mouse.SetCursor(System.Windows.Input.Cursors.Arrow);
                            return;
                        }
                    }

                    // The short-circuit && means GetLicence runs only after ActivateLicence
                    // returns true. Both must succeed before older licences are removed.
                    if (lm.ActivateLicence(item.ProductKey) && lm.GetLicence(item.ProductKey))
                    {
                        // Other downloaded licences of the same product type are deleted and
                        // listed as "Del", so only the new licence stays active.
                        DeleteExistingLicenceOnNewRegistration(item.ProductKey, item.ProductType);
                        isUpdated = true;
                    }
                }
                else
                {
                    alreadyActivated = true;
                }

                var activatedLicence = new InactiveLicence();
                activatedLicence.ProductKey = item.ProductKey;
                activatedLicence.ProductType = item.ProductType;
                activatedLicence.ExpiryDate = item.Expiry;

                if (isUpdated)
                {
                    // The row must be marked Activate before GetInactiveLicences runs, or the
                    // activated licence would still show as pending.
                    CreateDeactivateList(activatedLicence, "Activate");
                    GetInactiveLicences();
                    GetActiveLicences();
                }

                // If registration failed or the key was already used, the grids stay unchanged and
                // only a message is shown.
                if (!isUpdated)
                {
                    if (!alreadyActivated)
                    {
                        MessageBox.Show("Registration failed. Please try again.", "Activate", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                    else
                    {
                        MessageBox.Show("This licence is no longer available for use.", "Activate", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }

            }
            catch (Exception)
            {
                MessageBox.Show("Registration failed. Please try again.", "Activate", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                Mouse.SetCursor(System.Windows.Input.Cursors.None);
            }
        }

        /// <summary>
        /// Method called within Activate block after validating conditions.
        /// This method will delete if any old licence available during the new registration.
        /// </summary>
        private void DeleteExistingLicenceOnNewRegistration(string newLicence, string productType)
        {
            // Finds every downloaded licence, other than the new key, whose ProductType matches
            // the new licence's ProductType. Each one is recorded as "Del" and its file is
            // removed.
            string[] licenses = lm.GetAllDownloadedLicenses();
            IrisLicenseKey tempModifiedLicenceKey = lm.GetLicenceKey(newLicence);
            foreach (string licence in licenses)
            {
                if (licence != newLicence)
                {
                    IrisLicenseKey licenceKey = lm.GetLicenceKey(licence);
                    // When either key cannot be parsed, nothing is compared, so that licence is
                    // kept.
                    if (licenceKey != null && tempModifiedLicenceKey != null && licenceKey.ProductType == tempModifiedLicenceKey.ProductType)
                    {
                        var invalidLicence = new InactiveLicence();
                        invalidLicence.ProductKey = licenceKey.LicenceGuid;
                        invalidLicence.ProductType = licenceKey.ProductType;
                        invalidLicence.ExpiryDate = licenceKey.EndDate.ToShortDateString();
                        invalidLicence.Used = "";
                        invalidLicence.Avaialble = "";
                        // The row is written before the file is deleted. If the deletion fails,
                        // the licence is still listed as deleted in the pending grid.
                        CreateDeactivateList(invalidLicence, "Del");
                        try
                        {
                            // Keys whose type is exactly "TaxExpense" live in the Tax Expense
                            // folder, and all other keys in the manager's LicensePath. The file
                            // name is the licence GUID plus ".lic".
                            System.IO.File.Delete((licenceKey.ProductType == "TaxExpense" ? Common.GetLicencePath(Common.ProductType.TE) : lm.LicensePath) + "\\" + licenceKey.LicenceGuid + ".lic");
                        }
                        catch
                        {
                        }
                    }

                }
            }
        }

        /// <summary>
        /// Narrows keys downloaded by customer ID to those not yet known. It returns null rather
        /// than an empty array when nothing remains, and it also sets both update flags as side
        /// effects.
        /// </summary>
        private IrisLicenseKey[] GetNewKeys(IrisLicenseKey[] keys)
        {
            List<IrisLicenseKey> newKeys = new List<IrisLicenseKey>();

            string[] oldKeys = lm.GetAllDownloadedLicenses();
            UpdatesAvailableToExistingLicence = false;
            if (oldKeys != null)
            {
                foreach (IrisLicenseKey ilk in keys)
                {
                    // A key already downloaded is not new. Unless the product type is DRM, its
                    // restrictions and end date are pushed to the existing licence instead.
                    if (Array.IndexOf(oldKeys, ilk.LicenceGuid) == -1)
                        newKeys.Add(ilk);
                    else if (Common.GetProductType() != "DRM")
                        UpdatesAvailableToExistingLicence = lm.UpdateLicenceRestrictions(ilk.LicenceGuid, ilk.Restrictions, ilk.EndDate, "<LICENCE_RESTRICTION_KEY>");
                }
            }
            else
            {
                // A null downloaded-licence list means every downloaded key counts as new.
                foreach (IrisLicenseKey ilk in keys) newKeys.Add(ilk);
            }

            string inactiveLicenceFilePath = Environment.CurrentDirectory + "\\InactiveLicences.xml";

            LicenceUpdatesFound = false;


            if (File.Exists(inactiveLicenceFilePath))
            {
                try
                {
                    DataSet licences = new DataSet();
                    licences.ReadXml(inactiveLicenceFilePath);
                    foreach (DataRow licenceRow in licences.Tables[0].Rows)
                    {
                        // Keys already in InactiveLicences.xml are not new either. Their row's
                        // Expiry and ProductType are refreshed when they differ from the server's
                        // values, and LicenceUpdatesFound records that a refresh happened.
                        IrisLicenseKey ilk = newKeys.FirstOrDefault(e => e.LicenceGuid == licenceRow["ProductKey"].ToString());
                        if (ilk != null)
                        {
                            string productType = Common.BuildProductType(ilk);
                            if (licenceRow["Expiry"].ToString() != ilk.EndDate.ToShortDateString() || licenceRow["ProductType"].ToString() != productType)
                            {
                                licenceRow["Expiry"] = ilk.EndDate.ToShortDateString();
                                licenceRow["ProductType"] = productType;
                                LicenceUpdatesFound = true;
                            }
                            newKeys.Remove(ilk);
                        }
                        if (LicenceUpdatesFound)
                            licences.WriteXml(inactiveLicenceFilePath);
                    }
                }
                catch (Exception)
                { }
            }

            // Keys whose ProductId is "Quavito" are never returned, wherever they came from.
            foreach (IrisLicenseKey ilk in keys)
                if (ilk.ProductId == "Quavito")
                    newKeys.Remove(ilk);

            // Keys already activated on the server are dropped, since they cannot be activated
            // again.
            foreach (IrisLicenseKey ilk in keys)
                if (lm.IsActivatedCloud(ilk.LicenceGuid))
                    newKeys.Remove(ilk);

            IrisLicenseKey[] newkeysarray = null;
            // The list is copied into an array. An empty list leaves the result null, so callers
            // must test for null before Count().
            if (newKeys.Count() > 0)
            {
                newkeysarray = new IrisLicenseKey[newKeys.Count()];
                int count = 0;
                foreach (IrisLicenseKey ilk in newKeys)
                {
                    newkeysarray[count++] = ilk;
                }
            }

            return newkeysarray;
        }

        /// <summary>
        /// Deactivation here only removes the local licence file. It makes no server call, and
        /// success means the file existed and was deleted.
        /// </summary>
        private void DeactivateLicence(DataItem licenceRow)
        {
            bool deactivateSuccessful = false;

            QuavitoLicenceDetails register = new QuavitoLicenceDetails();
            InactiveLicence InactiveLicence = new InactiveLicence();
            InactiveLicence.ProductKey = licenceRow.ProductKey;
            InactiveLicence.ProductType = licenceRow.ProductType;
            InactiveLicence.ExpiryDate = licenceRow.ExpiryDate;
            try
            {
                Mouse.SetCursor(System.Windows.Input.Cursors.Wait);
                // The folder is chosen by whether the row's label contains "Expense", the same
                // test Activate uses.
                string licenceFile = licenceRow.ProductType.Contains("Expense") ? Path.Combine(Common.GetLicencePath(Common.ProductType.TE), licenceRow.ProductKey + ".lic") : Path.Combine(Common.GetLicencePath(Common.ProductType.BRIROTEC), licenceRow.ProductKey + ".lic");

                if (System.IO.File.Exists(licenceFile))
                {
                    try
                    {
                        File.Delete(licenceFile);
                        deactivateSuccessful = true;
                    }
                    catch
                    { }
                }

                if (deactivateSuccessful)
                {
                    // After a deletion, the active grid reloads without the file. The row is then
                    // listed as "Deactivated" and the pending grid is rebuilt.
                    ActiveLicenceGrid.Items.Clear();
                    GetActiveLicences();
                    CreateDeactivateList(InactiveLicence, "Deactivated");
                    GetInactiveLicences();
                    // GetCustID can derive the customer ID from downloaded licences. Saving the
                    // label to the config keeps that ID after the last licence file is gone.
                    UpdateCustId();
                }
                else
                    MessageBox.Show("Deactivation of the licence is failed. Please try again.", "Licence Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch
            {
                MessageBox.Show("Deactivation of the licence is failed. Please try again.", "Licence Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                Mouse.SetCursor(System.Windows.Input.Cursors.None);
            }
        }


        private void UpdateCustId()
        {
            // The config file must already exist, or Load throws. An existing CustId element is
            // never overwritten; one is added only when it is missing.
            var XmlConfig = XDocument.Load(ConfigXMLName);
            if (XmlConfig != null)
            {
                var eleCustId = XmlConfig.Element(RootElement).Element("CustId");
                if (eleCustId == null)
                {
                    XmlConfig.Element(RootElement).Add(new XElement("CustId", lblCustomerID.Content));
                    XmlConfig.Save(ConfigXMLName);
                }
            }
        }

        #region Invalid Licence

        /// <summary>
        /// This method is to create a XML File with details to be populated in InActiveLicenceGrid which is 
        /// deactivate licence grid.
        /// </summary>
        public void CreateDeactivateList(InactiveLicence licenceKey, string status)
        {
            // Inserts or updates the row for one licence, keyed by ProductKey, and rewrites the
            // whole file. Every grid move between active and pending goes through this method.
            string inactiveLicenceFilePath = Path.Combine(System.Environment.CurrentDirectory, "InactiveLicences.xml");
            DataSet invalidKeys = new DataSet();
            invalidKeys.DataSetName = "InactiveLicences";
            // The first call creates a table named "Licence" with ProductKey as the primary key
            // and six string columns. Later calls read the file and rely on the schema ReadXml
            // infers from it.
            if (!System.IO.File.Exists(inactiveLicenceFilePath))
            {

                DataTable InactiveLicences = new DataTable();
                DataColumn column = new DataColumn();
                InactiveLicences.TableName = "Licence";
                column.DataType = System.Type.GetType("System.String");
                column.ColumnName = "ProductKey";
                InactiveLicences.Columns.Add(column);
                InactiveLicences.PrimaryKey = new DataColumn[] { column };

                InactiveLicences.Columns.Add("ProductType");
                InactiveLicences.Columns.Add("Expiry");
                InactiveLicences.Columns.Add("Used");
                InactiveLicences.Columns.Add("Available");
                InactiveLicences.Columns.Add("Status");

                // Values are passed positionally in column order: key, type, expiry, used,
                // available, status.
                InactiveLicences.Rows.Add(licenceKey.ProductKey, licenceKey.ProductType, licenceKey.ExpiryDate, licenceKey.Used, licenceKey.Avaialble, status);
                invalidKeys.Tables.Add(InactiveLicences);
                invalidKeys.WriteXml(inactiveLicenceFilePath);
                return;
            }
            bool rowExist = false;


            invalidKeys.ReadXml(inactiveLicenceFilePath);
            // For an existing key, only ProductType and Status change. Expiry, Used and Available
            // keep the values from the first write.
            foreach (DataRow excludedRow in invalidKeys.Tables[0].Rows)
            {
                if (excludedRow["ProductKey"].ToString() == licenceKey.ProductKey)
                {
                    excludedRow["ProductType"] = licenceKey.ProductType;
                    excludedRow["Status"] = status;
                    rowExist = true;
                    break;
                }
            }

            if (!rowExist)
            {
                // New keys are appended, so repeated calls for one key never create duplicate
                // rows.
                invalidKeys.Tables[0].Rows.Add(licenceKey.ProductKey, licenceKey.ProductType, licenceKey.ExpiryDate, licenceKey.Used, licenceKey.Avaialble, status);
            }
            invalidKeys.WriteXml(inactiveLicenceFilePath);

        }
        #endregion
        private void Label_MouseLeftButtonDown_1(object sender, MouseButtonEventArgs e)
        {
            // Shown modally. Closing it does not tick the agreement box.
            LicenceAgreement windowLicenceAgreement = new LicenceAgreement();
            windowLicenceAgreement.ShowDialog();
            windowLicenceAgreement = null;
        }
        /// <summary>
        /// A non-empty CustId in the user config wins. Otherwise the customer ID comes from the
        /// readable downloaded licence with the latest EndDate; with no such licence the result is
        /// an empty string.
        /// </summary>
        public string GetCustID()
        {
            List<IrisLicenseKey> lics = new List<IrisLicenseKey>();
            XDocument config = XDocument.Load(ConfigXMLName);
            string CustID = "";
            if (config != null)
            {
                var custId = config.Element(RootElement).Element("CustId");
                if ((custId != null) && (config.Element(RootElement).Element("CustId").Value != ""))
                {
                    CustID = config.Element(RootElement).Element("CustId").Value;
                }
            }
            if (CustID.Length > 0)
                return CustID;
            else
            {
                string[] lines = lm.GetAllDownloadedLicenses();
                if (lines.Count() > 0)
                {
                    foreach (string line in lines)
                    {
                        IrisLicenseKey licenceKey = lm.GetLicenceKey(line.ToString());
                        if (licenceKey != null)
                            lics.Add(licenceKey);
                    }
                    // Ordering by EndDate descending picks the licence that ends last. With two
                    // licences, the one expiring later supplies the customer ID.
                    IrisLicenseKey licence = lics.OrderByDescending(o => o.EndDate).Take(1).FirstOrDefault();
                    if (licence != null)
                        CustID = licence.CustomerId;

                }
                else
                    CustID = "";
            }
            return CustID;
        }

        private void CheckLicences()
        {
            // An empty customer ID skips the download. connectOk then stays false and the method
            // ends silently.
            string custId = lblCustomerID.Content.ToString();
            bool connectOk = false;
            bool updatesFound = true;
            IrisLicenseKey[] keys = null;
            if (custId.Length > 0)
            {
                try
                {
                    this.Cursor = System.Windows.Input.Cursors.Wait;
                    keys = lm.DownloadLicencesByCustID(custId);
                    connectOk = true;
                    // An empty result from the server is treated as "no updates" and leads into
                    // the retry loop below.
                    if (keys.Count() == 0) updatesFound = false;
                }
                catch
                {
                    MessageBox.Show("The licence server could not be reached. Please check your internet connection and try again.", "Licence Updates", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                finally
                {
                    this.Cursor = System.Windows.Input.Cursors.Arrow;
                }
            }

            if (connectOk)
            {
                IrisLicenseKey[] newKeys = null;
                if (updatesFound)
                {
                    // New keys are written to the XML as Downloaded, so they appear in the pending
                    // grid. Rows whose expiry or label were refreshed are picked up by the reload
                    // that follows.
                    newKeys = GetNewKeys(keys);
                    if (newKeys != null && newKeys.Count() > 0)
                    {
                        try
                        {
                            Mouse.SetCursor(System.Windows.Input.Cursors.Wait);
                            AddToInactiveLicenceGrid(newKeys);
                        }
                        catch
                        { }
                        finally
                        {
                            Mouse.SetCursor(System.Windows.Input.Cursors.None);
                        }
                    }
                    else
                        updatesFound = false;
                    if (LicenceUpdatesFound)
                        GetInactiveLicences();
                }

                var window = Launcher.Model.BrowserFunctions.GetActiveWindow();
                // The loop repeats while nothing at all has changed. Each pass shows a dialog
                // owned by the active window; "try again" downloads and filters again, and any
                // other answer leaves the loop.
                while (!updatesFound && !LicenceUpdatesFound && !UpdatesAvailableToExistingLicence)
                {
                    var errorWindow = new TryAgainMessageBox();
                    errorWindow.lblmsg.Content = "There are currently no updates available to your licences.";
                    ShowDialog(errorWindow, window);
                    this.Cursor = System.Windows.Input.Cursors.Wait;
                    if (errorWindow.tryAgain)
                    {
                        errorWindow.tryAgain = false;
                        try
                        {
                            keys = lm.DownloadLicencesByCustID(custId);
                            newKeys = GetNewKeys(keys);
                            if (newKeys.Count() == 0)
                                updatesFound = false;
                            else
                                updatesFound = AddToInactiveLicenceGrid(newKeys);
                        }
                        catch
                        {
                        }
                    }
                    else
                    {
                        this.Cursor = System.Windows.Input.Cursors.Arrow;
                        break;
                    }
                    errorWindow = null;
                }
                //Need to check when there is no new licences and existing licences are getting updated
                if (UpdatesAvailableToExistingLicence)
                    GetActiveLicences();

                if (LicenceUpdatesFound)
                    GetInactiveLicences();

                // The cursor is reset here because the retry loop sets it to Wait on every
                // pass.
                this.Cursor = System.Windows.Input.Cursors.Arrow;
            }
        }

        /// <summary>
        /// Setting the Win32 owner keeps the dialog above the given window. A dialog closed without
        /// a result counts as false.
        /// </summary>
        private bool ShowDialog(Window dialog, IntPtr owner)
        {
            var helper = new System.Windows.Interop.WindowInteropHelper(dialog);
            if (helper != null)
                helper.Owner = owner;
            bool? result = dialog.ShowDialog();
            if (!result.HasValue)
                return false;
            return result.Value;
        }

        private void Button_Click_2(object sender, RoutedEventArgs e)
        {
            // The folder check comes first, then connectivity, so each problem gets its own
            // message and CheckLicences runs only when both pass.
            if (lm.LicensePath != "\\")
            {
                if (lm.IsConnectedToInternet())
                {
                    CheckLicences();
                    return;
                }
                MessageBox.Show("You don't seem to have an active internet connection. Please check your connection.", "Internet Connection");
                return;
            }
            MessageBox.Show("The licence file path is incorrect. Please check BRIROTEC.ini file.", "Licence Path", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        /// <summary>
        /// Stores each downloaded key as a "Downloaded" row and rebuilds the pending grid. A key
        /// that already has a row gets its status reset to Downloaded, and null entries in the
        /// input are skipped.
        /// </summary>
        bool AddToInactiveLicenceGrid(IrisLicenseKey[] licences)
        {
            int count = 0;
            var updatesFound = true;
            // The array has one slot per input key, including null ones, since its length comes
            // from licences.Count().
            InactiveLicence[] InactiveLicence = new InactiveLicence[licences.Count()];
            foreach (IrisLicenseKey line in licences)
            {
                if (line != null)
                {
                    InactiveLicence[count] = new InactiveLicence();
                    InactiveLicence[count].ProductKey = line.LicenceGuid;
                    InactiveLicence[count].ProductType = BuildProductType(line);
                    InactiveLicence[count].ExpiryDate = line.EndDate.ToShortDateString();
                    InactiveLicence[count].Used = "";
                    InactiveLicence[count].Avaialble = "";
                    count++;
                    updatesFound = true;
                }
            }
            if (updatesFound)
            {
                foreach (InactiveLicence key in InactiveLicence)
                {
                    // The grid is rebuilt after each write, so it reflects the file after every
                    // key.
                    CreateDeactivateList(key, "Downloaded");
                    GetInactiveLicences();
                }
            }
            return updatesFound;
        }

        /// <summary>
        /// After a manual entry, marks every XML row whose key is now a downloaded licence as
        /// "Activate", except rows with status "Kill". The file is rewritten only when at least one
        /// row changed.
        /// </summary>
        void RefreshOnManualRegistration()
        {
            string[] licences = lm.GetAllDownloadedLicenses();
            string inactiveLicenceFilePath = Path.Combine(System.Environment.CurrentDirectory, "InactiveLicences.xml");

            bool isAnyLicenceUpdated = false;
            DataSet invalidKeys = new DataSet();
            if (File.Exists(inactiveLicenceFilePath))
            {
                invalidKeys.ReadXml(inactiveLicenceFilePath);
                foreach (DataRow licenceRow in invalidKeys.Tables[0].Rows)
                {
                    if (Array.IndexOf(licences, licenceRow["ProductKey"].ToString()) >= 0 && licenceRow["Status"].ToString() != "Kill")
                    {
                        licenceRow["Status"] = "Activate";
                        isAnyLicenceUpdated = true;
                    }
                }
                if (isAnyLicenceUpdated)
                    invalidKeys.WriteXml(inactiveLicenceFilePath);
            }
        }

        /// <summary>
        /// Builds a label from restriction keys "i", "c" and "t", matched without regard to case,
        /// counting each only when its value is non-empty. With i and t set the result is "Tax
        /// Assistant, and Trusts"; with all three it is "Tax Assistant, Company, and Trusts"; with
        /// only c it is "Company".
        /// </summary>
        string GetProductType(LicenceRestriction[] restrict)
        {
            bool tax = false;
            bool company = false;
            bool trusts = false;

            string productType = "";
            foreach (LicenceRestriction restriction in restrict)
            {
                switch (restriction.RestrictionKey.ToLower())
                {
                    case "i":
                        if (restriction.RestrictionValue != "")
                            tax = true;
                        break;
                    case "c":
                        if (restriction.RestrictionValue != "")
                            company = true;
                        break;
                    case "t":
                        if (restriction.RestrictionValue != "")
                            trusts = true;
                        break;
                }
            }

            if (tax)
                productType = "Tax Assistant";
            if (company)
            {
                if (productType.Length > 0)
                    productType += ", ";
                productType += "Company";
            }
            if (trusts)
            {
                if (productType.Length > 0)
                    productType += ", and ";
                productType += "Trusts";
            }
            return productType;
        }

        private void Window_Closing_1(object sender, CancelEventArgs e)
        {
            // Finds the main window among the application's open windows. When none is open,
            // closing changes nothing else.
            var mainWindow = System.Windows.Application.Current.Windows.Cast<Window>().FirstOrDefault(window => window is MainWindow) as MainWindow;
            if (mainWindow != null)
            {
                // When the main window reports new licences, a 30-unit bottom margin makes room
                // for the visible canlic strip; otherwise the margin is removed and the strip
                // hidden.
                if (mainWindow.GetStatusOfNewLicences())
                {
                    mainWindow.BrowserBorder.Margin = new Thickness(0, 5, 0, 30);
                    mainWindow.canlic.Width = 20000;
                    mainWindow.canlic.Visibility = Visibility.Visible;
                }
                else
                {
                    mainWindow.BrowserBorder.Margin = new Thickness(0, 5, 0, 0);
                    mainWindow.canlic.Width = 20000;
                    mainWindow.canlic.Visibility = Visibility.Hidden;
                }
            }
        }

        /// <summary>
        /// Produces "{type} - {area} {profession}", where the area defaults to the key's Variant.
        /// For example, an Individual key with Clients 50 gives "BRIROTEC Tax Return - &lt;Variant&gt;
        /// Intermediate".
        /// </summary>
        string BuildProductType(IrisLicenseKey licKey)
        {
            string productType = string.Empty;
            string profession = string.Empty;
            string productArea = licKey.Variant;
            switch (licKey.ProductType)
            {
                // Tier names come from the exact client count. A count that matches no case,
                // including 999999 when there is no Clients restriction, gives "Unrestricted".
                case "CTReturn":
                    productType = "BRIROTEC CT Platform";
                    GetClientCount(licKey.Restrictions);
                    switch (GetClientCount(licKey.Restrictions))
                    {
                        case 10: profession = "Entry level "; break;
                        case 25: profession = "Intermediate"; break;
                        default: profession = "Unrestricted"; break;
                    }
                    break;
                case "Individual":
                    productType = "BRIROTEC Tax Return";
                    switch (GetClientCount(licKey.Restrictions))
                    {
                        case 25: profession = "Entry level "; break;
                        case 50: profession = "Intermediate"; break;
                        default: profession = "Unrestricted"; break;
                    }
                    break;
                case "Partnership":
                    productType = "BRIROTEC Partnership Return";
                    switch (GetClientCount(licKey.Restrictions))
                    {
                        case 10: profession = "Entry level "; break;
                        default: profession = "Unrestricted"; break;
                    }
                    break;
                case "Trust":
                    productType = "BRIROTEC Trust Return";
                    switch (GetClientCount(licKey.Restrictions))
                    {
                        case 10: profession = "Entry level "; break;
                        case 25: profession = "Intermediate"; break;
                        default: profession = "Unrestricted"; break;
                    }
                    break;
                // Every other product type is labelled as Tax Expense. The eight flag combinations
                // are tested in order and the first match wins. When none match, the label keeps
                // the Variant as area and an empty profession. For example, Employer, Unrestricted
                // and Single all true give "BRIROTEC Tax Expense Employers - Single Unrestricted".
                default:
                    productType = "BRIROTEC Tax Expense ";
                    if (GetRestrictionValue(licKey.Restrictions, "Advisor")
                        && GetRestrictionValue(licKey.Restrictions, "EntryLevel")
                        && GetRestrictionValue(licKey.Restrictions, "Network"))
                    {
                        productType += "Advisers";
                        productArea = "Network";
                        profession = "Entry level ";
                    }
                    else if (GetRestrictionValue(licKey.Restrictions, "Advisor")
                        && GetRestrictionValue(licKey.Restrictions, "EntryLevel")
                        && GetRestrictionValue(licKey.Restrictions, "Single"))
                    {
                        productType += "Advisers";
                        productArea = "Single";
                        profession = "Entry level ";
                    }
                    else if (GetRestrictionValue(licKey.Restrictions, "Advisor")
                        && GetRestrictionValue(licKey.Restrictions, "Unrestricted")
                        && GetRestrictionValue(licKey.Restrictions, "Network"))
                    {
                        productType += "Advisers";
                        productArea = "Network";
                        profession = "Unrestricted";
                    }
                    else if (GetRestrictionValue(licKey.Restrictions, "Advisor")
                        && GetRestrictionValue(licKey.Restrictions, "Unrestricted")
                        && GetRestrictionValue(licKey.Restrictions, "Single"))
                    {
                        productType += "Advisers";
                        productArea = "Single";
                        profession = "Unrestricted";
                    }
                    else if (GetRestrictionValue(licKey.Restrictions, "Employer")
                        && GetRestrictionValue(licKey.Restrictions, "EntryLevel")
                        && GetRestrictionValue(licKey.Restrictions, "Network"))
                    {
                        productType += "Employers";
                        productArea = "Network";
                        profession = "Entry level ";
                    }
                    else if (GetRestrictionValue(licKey.Restrictions, "Employer")
                        && GetRestrictionValue(licKey.Restrictions, "EntryLevel")
                        && GetRestrictionValue(licKey.Restrictions, "Single"))
                    {
                        productType += "Employers";
                        productArea = "Single";
                        profession = "Entry level ";
                    }
                    else if (GetRestrictionValue(licKey.Restrictions, "Employer")
                        && GetRestrictionValue(licKey.Restrictions, "Unrestricted")
                        && GetRestrictionValue(licKey.Restrictions, "Network"))
                    {
                        productType += "Employers";
                        productArea = "Network";
                        profession = "Unrestricted";
                    }
                    else if (GetRestrictionValue(licKey.Restrictions, "Employer")
                        && GetRestrictionValue(licKey.Restrictions, "Unrestricted")
                        && GetRestrictionValue(licKey.Restrictions, "Single"))
                    {
                        productType += "Employers";
                        productArea = "Single";
                        profession = "Unrestricted";
                    }
                    break;
            }
            return string.Format("{0} - {1} {2}", productType, productArea, profession);
        }

        int GetClientCount(LicenceRestriction[] restrictions)
        {
            // 999999 is returned when there is no "Clients" restriction, and it matches no tier in
            // BuildProductType.
            int value = 999999;
            foreach (LicenceRestriction restriction in restrictions)
            {
                // The key match is case-sensitive and stops at the first "Clients" entry.
                if (restriction.RestrictionKey.Equals("Clients"))
                {
                    // A non-numeric value makes TryParse set value to 0, which also falls to the
                    // "Unrestricted" tier.
                    Int32.TryParse(restriction.RestrictionValue, out value);
                    break;
                }
            }
            return value;
        }

        /// <summary>
        /// Returns false when the key is absent. Boolean.TryParse accepts "True" or "false" in any
        /// case, and any other text also gives false.
        /// </summary>
        bool GetRestrictionValue(LicenceRestriction[] restrictions, string key)
        {
            bool value = false;
            foreach (LicenceRestriction restriction in restrictions)
            {
                if (restriction.RestrictionKey.Equals(key))
                {
                    Boolean.TryParse(restriction.RestrictionValue, out value);
                    break;
                }
            }
            return value;
        }
    }
}
