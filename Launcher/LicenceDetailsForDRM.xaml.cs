/*
 * Shows a customer's licence keys in two grids and changes their state through a LicenceManager.
 * Active keys come from the manager's valid licence list, and inactive or downloaded keys come
 * from InactiveLicences.xml in the current directory. Activation, deactivation, download and
 * manual entry each change licence state through the manager, then record the key's status in that
 * XML file via CreateDeactivateList and rebuild both grids. The field lm is first set by
 * GetActiveLicences on load, and the later handlers use it, so they depend on the window having
 * loaded. On close, the main window's licence notice is shown or hidden.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.IO;
using System.Xml.Linq;
using System.Data;
using System.Net.NetworkInformation;
using Iris.Licensing.OnPremise;
using Iris.Licensing.OnPremise.IrisLicensingReference;


namespace Launcher
{
    /// <summary>
    /// Interaction logic for LicenceDetailsForDRM.xaml
    /// </summary>
    public partial class LicenceDetailsForDRM : Window
    {
        /// <summary>
        /// Loaded by a relative path, so the config file is resolved against the process's current
        /// directory, the same folder where the XML and identity files are built with
        /// Environment.CurrentDirectory.
        /// </summary>
        private const string ConfigXMLName = "brirotec_userconfig.xml";
        private const string SysConfigXMLName = "brirotec_sysconfig.xml";
        private const string RootElement = "config";

        /// <summary>
        /// Replaced on every GetActiveLicences call. Activate, DeactivateLicence,
        /// ActivateNewLicences and RefreshOnManualRegistration use this instance rather than
        /// building their own, so it must have been set by Window_Loaded_1 first.
        /// </summary>
        private LicenceManager lm;

        /// <summary>
        /// Passed to GetValidDRMLicences when active keys and the customer ID are read on load, and
        /// to the manual entry form, so it needs a value before the window is shown.
        /// </summary>
        public string LicenceFilePath { get; set; }
        public LicenceDetailsForDRM()
        {           
            this.InitializeComponent();
        }

        /// <summary>
        /// Closing raises Window_Closing_1, which refreshes the main window's licence notice.
        /// </summary>
        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Rebuilds the lower grid from InactiveLicences.xml, listing every row whose status is
        /// anything but "Activate", so rows saved as "Deactivated" or "Downloaded" appear with an
        /// Activate link. If the file is missing the grid is left empty, and a read error stops the
        /// listing with the rows added so far.
        /// </summary>
        private void GetInactiveLicences()
        {
           
            string deactiveLicencepath = System.IO.Path.Combine(System.Environment.CurrentDirectory, "InactiveLicences.xml");

            InActiveDataItem inaciveDataItem = new InActiveDataItem();
            // Cleared before the file check, so a missing file leaves an empty grid rather than
            // stale rows.
            InActiveLicenceGrid.Items.Clear();
            if (System.IO.File.Exists(deactiveLicencepath))
            {
                try
                {
                    DataSet dsInacticeList = new DataSet();
                    dsInacticeList.ReadXml(deactiveLicencepath);

                    // Tables[0] is the single Licence table that CreateDeactivateList writes.
                    foreach (DataRow dRow in dsInacticeList.Tables[0].Rows)
                    {
                        if (dRow["status"].ToString() != "Activate")
                        {

                            inaciveDataItem = new InActiveDataItem();
                            inaciveDataItem.ProductKey = dRow["ProductKey"].ToString();
                            inaciveDataItem.ProductType = dRow["ProductType"].ToString();
                            inaciveDataItem.Expiry = dRow["Expiry"].ToString();
                            // For example, Used "TA 3, CT 1" and Available "TA 2, CT 4" display as
                            // "TA 3, CT 1 used; TA 2, CT 4 available".
                            inaciveDataItem.Consumption = dRow["Used"].ToString() + " used; " + dRow["Available"] + " available";
                            // This property supplies the hyperlink text for the inactive grid, and
                            // a click on it goes to Activate_Hyperlink_Click.
                            inaciveDataItem.Deactivate = "Activate";
                            InActiveLicenceGrid.Items.Add(inaciveDataItem);
                        }
                    }
                }
                catch
                {
                }
            }
        }
        /// <summary>
        /// Returns a new manager on each call. When Common.GetProductType() reports "DRM", the
        /// single DRM licence path is set through LicensePath. Otherwise the TE and BRIROTEC licence
        /// paths go to the two-argument constructor.
        /// </summary>
        private LicenceManager licMgr()
        {
            LicenceManager lmanager = null;
            if (Common.GetProductType() == "DRM")
            {
                lmanager = new LicenceManager();
                lmanager.LicensePath = Common.GetLicencePath(Common.ProductType.DRM);
            }
            else
            {
                string brirotecLicencePath = Common.GetLicencePath(Common.ProductType.BRIROTEC);
                string teLicencePath = Common.GetLicencePath(Common.ProductType.TE);
                lmanager = new LicenceManager(teLicencePath, brirotecLicencePath);

            }
            return lmanager;
        }
        /// <summary>
        /// Resets lm and refills the upper grid. Each valid key string is resolved to an
        /// IrisLicenseKey, and keys that resolve to null are skipped. Each row gets the short date
        /// of the key's end date in the current culture, a product type from its restrictions, and
        /// a "Deactivate" link.
        /// </summary>
        private void GetActiveLicences()
        {
            DataItem inaciveDataItem = new DataItem();
            lm = licMgr();
            IrisLicenseKey licenceKey = new IrisLicenseKey();
            string[] licences = lm.GetValidDRMLicences(LicenceFilePath);
            ActiveLicenceGrid.Items.Clear();
            foreach (string key in licences)
            {
                licenceKey = lm.GetLicenceKey(key);

                if (licenceKey != null)
                {
                    inaciveDataItem = new DataItem();
                    inaciveDataItem.ProductKey = key;
                    inaciveDataItem.ExpiryDate = licenceKey.EndDate.ToShortDateString();
                    inaciveDataItem.Activate = "Deactivate";
                    inaciveDataItem.ProductType = GetProductType(licenceKey.Restrictions);
                    ActiveLicenceGrid.Items.Add(inaciveDataItem);
                    inaciveDataItem = null;
                }
                licenceKey = null;
            }
       }

        /// <summary>
        /// The form is disposed when the using block ends. After it closes, the steps run in a
        /// fixed order: GetActiveLicences reloads lm and the upper grid,
        /// RefreshOnManualRegistration marks any now-valid keys as "Activate" in the XML, and
        /// GetInactiveLicences then reads those updated statuses so that manually entered keys drop
        /// out of the lower grid.
        /// </summary>
        private void btnManualEntry_Click(object sender, RoutedEventArgs e)
        {
           
            using (FActivateDrummohr manualForm = new FActivateDrummohr())
            {
                manualForm.ShowActivateForm(LicenceFilePath);

                GetActiveLicences();
                RefreshOnManualRegistration();
                GetInactiveLicences();
                // identity.dat is overwritten with identityu.dat or identityl.dat, depending on
                // whether the manager reports the new licensing scheme. If the chosen source file
                // is absent, identity.dat is left as it is.
                string identityPath = System.IO.Path.Combine(System.Environment.CurrentDirectory, "identity.dat");

                LicenceManager dlManager = licMgr();
                if (dlManager.UsesNewLicencing())
                {
                    string identityPath_U = System.IO.Path.Combine(System.Environment.CurrentDirectory, "identityu.dat");
                    if (File.Exists(identityPath_U))
                    {
                        System.IO.File.Copy(identityPath_U, identityPath, true);
                    }
                }else
                {
                    string identityPath_L = System.IO.Path.Combine(System.Environment.CurrentDirectory, "identityl.dat");
                    if (File.Exists(identityPath_L))
                    {
                        System.IO.File.Copy(identityPath_L, identityPath, true);
                    }
                }

            }
        }

        /// <summary>
        /// GetActiveLicences runs first here and also sets lm, which the other handlers use
        /// afterwards.
        /// </summary>
        private void Window_Loaded_1(object sender, RoutedEventArgs e)
        {            
            GetActiveLicences();
            GetInactiveLicences();
          
            lblCustomerID.Content = GetCustID();
        }

        /// <summary>
        /// Opens the customer ID dialog with the current label text, then shows whatever custId the
        /// dialog holds once it closes. The new ID is only displayed here. CheckLicences reads it
        /// from the label, and it reaches the config file only through UpdateCustId, which does not
        /// overwrite an existing entry.
        /// </summary>
        private void lblEdit_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            CustomerID customerForm = new CustomerID();
            customerForm.custId = lblCustomerID.Content.ToString();
            customerForm.ShowDialog();
            lblCustomerID.Content = customerForm.custId;
            customerForm = null;
        }

        /// <summary>
        /// Acts on the grid's selected row and does nothing when no row is selected. Deactivation
        /// runs only after the user answers Yes.
        /// </summary>
        private void DG_Hyperlink_Click(object sender, RoutedEventArgs e)
        {
           
            DataItem licenceRow =(DataItem)ActiveLicenceGrid.SelectedItem;
            if (licenceRow != null)
            {
                if (MessageBox.Show(string.Format("Do you want to deactivate {0} licence?", licenceRow.ProductType), "Licence Deactivation", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    this.DeactivateLicence(licenceRow);
                }
            }
            
        }

        /// <summary>
        /// The agreement checkbox is tested before the selection, so an unticked box always shows
        /// the prompt and stops, even when no row is selected.
        /// </summary>
        private void Activate_Hyperlink_Click(object sender, RoutedEventArgs e)
        {
            InActiveDataItem item = (InActiveDataItem)InActiveLicenceGrid.SelectedItem;
            if (chkCheckBox.IsChecked == false)
            {
                MessageBox.Show("Please tick to agree your Licence Agreement.", "Activate", MessageBoxButton.OK);
                return;
            }
            if (item != null)
            {
                if (MessageBox.Show(string.Format("Do you want to activate {0} licence?", item.ProductType), "Licence Deactivation", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    Activate(item);
                }
            }
        }

        /// <summary>
        /// Rebuilds the three product flags from the display string made by GetProductType. For
        /// example, "Tax Assistant, Company, and Trusts" splits into "Tax Assistant", " Company"
        /// and " and Trusts", and removing "and" and trimming each part sets all three flags. A
        /// string without a comma is compared as a whole.
        /// </summary>
        private void Activate(InActiveDataItem item)
        {
           
            bool bHasTaxAssitant = false;
            bool bHasCompany = false;
            bool bHasTrusts = false;

            bool activated = false;
            if (item.ProductType.IndexOf(",") > 0)
            {
                string[] prodTypeList = item.ProductType.Split(',');
                string stype;
                foreach (string prodType in prodTypeList)
                {
                    stype = prodType.Replace("and", "").Trim();
                    bHasTaxAssitant = bHasTaxAssitant || stype == "Tax Assistant";
                    bHasCompany = bHasCompany || stype == "Company";
                    bHasTrusts = bHasTrusts || stype == "Trusts";
                }
            }
            else
            {
                bHasTaxAssitant = bHasTaxAssitant || item.ProductType == "Tax Assistant";
                bHasCompany = bHasCompany || item.ProductType == "Company";
                bHasTrusts = bHasTrusts || item.ProductType == "Trusts";
            }
            try
            {
                Mouse.SetCursor(Cursors.Wait);
                // A non-null result counts as success. The key is then saved as "Activate" so
                // GetInactiveLicences hides it, and the upper grid is reloaded. A null result
                // changes nothing and shows no message, while an exception shows the failure
                // message.
                DrummohrLicenceDetails licDetails = lm.ActivateDrummohrLicence(item.ProductKey, bHasTaxAssitant, bHasCompany, bHasTrusts);
                if (licDetails != null)
                {
                    activated = true;
                }

                InactiveLicence inactiveItem = new InactiveLicence();
                inactiveItem.ProductKey = item.ProductKey;              

                if (activated)
                {
                    CreateDeactivateList(inactiveItem, "Activate");
                    GetInactiveLicences();
                    GetActiveLicences();
                }
            }
            catch (Exception)
            {
                MessageBox.Show("Registration failed. Please try again.", "Activate", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
            finally
            {
                Mouse.SetCursor(Cursors.None);
            }
        }

        /// <summary>
        /// Filters downloaded keys down to the ones not yet known. It drops any whose LicenceGuid
        /// is already a valid licence under the DRM licence path, and any whose GUID appears in
        /// InactiveLicences.xml with any status. For example, if A, B and C are downloaded, A is
        /// active and C is listed as Deactivated, it returns just B. It returns null, not an empty
        /// array, when nothing is left.
        /// </summary>
        private IrisLicenseKey[] GetNewKeys(IrisLicenseKey[] keys)
        {
            string m_licencepath = Common.GetLicencePath(Common.ProductType.DRM);
            LicenceManager lmanager = licMgr();

            List<IrisLicenseKey> newkeys = new List<IrisLicenseKey>();
            string[] activekeys = lmanager.GetValidDRMLicences(m_licencepath);
            // A null list from the manager is treated as no active keys, so every downloaded key
            // is kept at this stage.
            if (activekeys != null)
            {
               
                foreach (IrisLicenseKey key in keys)
                {
                    if (Array.IndexOf(activekeys, key.LicenceGuid) == -1)
                    {
                        newkeys.Add(key);
                    }
                }
              
            }
            else
            {
                foreach (IrisLicenseKey key in keys)
                {
                    newkeys.Add(key);
                }
            }

            string inactivepath = Environment.CurrentDirectory + "\\InactiveLicences.xml";
            if (System.IO.File.Exists(inactivepath))
            {
                try
                {
                    DataSet dsInactiveKeys = new DataSet();
                    dsInactiveKeys.ReadXml(inactivepath);

                    // If the file cannot be read, the error is ignored and every key that passed
                    // the active-key check is kept.
                    foreach (DataRow inactiveRow in dsInactiveKeys.Tables[0].Rows)
                    {
                        IrisLicenseKey toBeRemovedKey = newkeys.FirstOrDefault(ikey => ikey.LicenceGuid == inactiveRow["ProductKey"].ToString());
                        if (toBeRemovedKey != null)
                        {
                            newkeys.Remove(toBeRemovedKey);
                        }
                    }
                }
                catch (Exception)
                {

                }

            }

            // Stays null when the list is empty, and CheckLicences checks for null before it
            // activates anything.
            IrisLicenseKey[] newlicences = null;
            if (newkeys.Count() > 0)
            {
                newlicences = new IrisLicenseKey[newkeys.Count()];
                int i = 0;
                foreach (IrisLicenseKey key in newkeys)
                {
                    newlicences[i++] = key;
                }
            }
            return newlicences;
        }

        /// <summary>
        /// Asks the manager to remove the key, which also fills licenceInfo with per-product
        /// counts. While the result is false, or after an exception, TryAgainMessageBox repeats the
        /// call until it succeeds or the user declines, and errors during a retry count as failure.
        /// Only on success are the usage strings built, the upper grid reloaded, the key saved as
        /// "Deactivated" and the customer ID stored.
        /// </summary>
        private void DeactivateLicence(DataItem licenceRow)
        {
            Mouse.SetCursor(Cursors.Wait);
            bool processOK = false;
            DrummohrLicenceDetails licenceInfo = new DrummohrLicenceDetails();
            // The row's display values are copied before removal, because the upper grid is
            // rebuilt afterwards and the key is saved to the XML with these values.
            InactiveLicence inactiveItem = new InactiveLicence();
            inactiveItem.ProductKey = licenceRow.ProductKey;
            inactiveItem.ProductType = licenceRow.ProductType;
            inactiveItem.ExpiryDate = licenceRow.ExpiryDate;
            try
            {
                processOK = (lm.RemoveDrummohrLicenceFromGrid(licenceRow.ProductKey, out licenceInfo));

                while (!processOK)
                {
                    TryAgainMessageBox messageBox = new TryAgainMessageBox();
                    messageBox.ShowDialog();
                    if (messageBox.tryAgain == true)
                    {
                        messageBox.tryAgain = false;
                        try
                        {
                            processOK = (lm.RemoveDrummohrLicenceFromGrid(licenceRow.ProductKey, out licenceInfo));
                        }
                        catch
                        {
                        }
                    }
                    else
                    {
                        break;
                    }
                    messageBox = null;
                }
            }
            catch (Exception)
            {

                while (!processOK)
                {
                    TryAgainMessageBox messageBox = new TryAgainMessageBox();
                    messageBox.ShowDialog();
                    if (messageBox.tryAgain == true)
                    {
                        messageBox.tryAgain = false;
                        try
                        {
                            processOK = (lm.RemoveDrummohrLicenceFromGrid(licenceRow.ProductKey, out licenceInfo));
                        }
                        catch
                        {
                        }
                    }
                    else
                    {
                        break;
                    }
                    messageBox = null;


                }

            }
            finally
            {
                Mouse.SetCursor(Cursors.None);
            }

            if (processOK)
            {
                if (licenceInfo != null)
                {
                    // Usage is listed only for products whose total is above zero, with used =
                    // total minus available. For example, TA total 5 with 2 available and Trusts
                    // total 3 with 3 available give Used "TA 3, TR 0" and Available "TA 2, TR 3".
                    // If every total is zero, both strings stay empty.
                    inactiveItem.Used = "";
                    inactiveItem.Avaialble = "";
                    if (licenceInfo.TATotalLicences > 0)
                    {
                        inactiveItem.Used = "TA " + (licenceInfo.TATotalLicences - licenceInfo.TALicencesAvailable);
                        inactiveItem.Avaialble = "TA " + licenceInfo.TALicencesAvailable;
                    }
                    if (licenceInfo.CompanyTotalLicences > 0)
                    {
                        if (inactiveItem.Used.Length > 0) { inactiveItem.Used += ", "; }
                        if (inactiveItem.Avaialble.Length > 0) { inactiveItem.Avaialble += ", "; }
                        inactiveItem.Used += "CT " + (licenceInfo.CompanyTotalLicences - licenceInfo.CompanyLicencesAvailable);
                        inactiveItem.Avaialble += "CT " + licenceInfo.CompanyLicencesAvailable;
                    }
                    if (licenceInfo.TrustsTotalLicences > 0)
                    {
                        if (inactiveItem.Used.Length > 0) { inactiveItem.Used += ", "; }
                        if (inactiveItem.Avaialble.Length > 0) { inactiveItem.Avaialble += ", "; }
                        inactiveItem.Used += "TR " + (licenceInfo.TrustsTotalLicences - licenceInfo.TrustsLicencesAvailable);
                        inactiveItem.Avaialble += "TR " + licenceInfo.TrustsLicencesAvailable;
                    }
                }
                ActiveLicenceGrid.Items.Clear();
                GetActiveLicences();

                // Saved as "Deactivated" after the upper grid is reloaded, so the following
                // GetInactiveLicences lists the key with an Activate link.
                CreateDeactivateList(inactiveItem, "Deactivated");
                GetInactiveLicences();
                // Stores the displayed customer ID only when the config has no CustId element yet.
                UpdateCustId();
            }

            this.Cursor = Cursors.Arrow;

        }

        /// <summary>
        /// Expects brirotec_userconfig.xml to exist with a config root element. An existing CustId
        /// element is never changed here, not even when it is empty.
        /// </summary>
        private void UpdateCustId()
        {
            XDocument configDoc = XDocument.Load(LicenceDetailsForDRM.ConfigXMLName);
            if (configDoc != null)
            {
                XElement custIDNode = configDoc.Element(RootElement).Element("CustId");
                if (custIDNode == null)
                {
                    configDoc.Element(RootElement).Add(new XElement("CustId", lblCustomerID.Content));
                    configDoc.Save(LicenceDetailsForDRM.ConfigXMLName);
                }
            }
        }

        /// <summary>
        /// Adds or updates a row keyed by ProductKey in InactiveLicences.xml. On the first call it
        /// creates the file with a dataset named InactiveLicences and one Licence table, whose
        /// columns match the order of the Rows.Add values. On later calls it reads the file and
        /// changes only the Status of a row with the same key, keeping its other columns, or
        /// appends a new row if there is none. Either way the whole file is written back. The
        /// statuses used are "Activate", "Deactivated" and "Downloaded".
        /// </summary>
        public void CreateDeactivateList(InactiveLicence licenceKey, string status)
        {
            string inActivePath = System.IO.Path.Combine(System.Environment.CurrentDirectory, "InactiveLicences.xml");

            DataSet newDataSet = new DataSet();
            newDataSet.DataSetName = "InactiveLicences";
            if (!System.IO.File.Exists(inActivePath))
            {
                
                DataTable userTable = new DataTable();
                DataColumn idCol = new DataColumn();
                userTable.TableName = "Licence";

                idCol.DataType = System.Type.GetType("System.String");
                idCol.ColumnName = "ProductKey";
                userTable.Columns.Add(idCol);
                userTable.PrimaryKey = new DataColumn[] { idCol };
                userTable.Columns.Add("ProductType");
                userTable.Columns.Add("Expiry");
                userTable.Columns.Add("Used");
                userTable.Columns.Add("Available");
                userTable.Columns.Add("Status");

                userTable.Rows.Add(licenceKey.ProductKey, licenceKey.ProductType, licenceKey.ExpiryDate, licenceKey.Used, licenceKey.Avaialble,status);
                newDataSet.Tables.Add(userTable);
                newDataSet.WriteXml(inActivePath);
                return;
            }

            bool isExists = false;
            newDataSet.ReadXml(inActivePath);
            // The search over rows, not the primary key, keeps product keys unique when the file
            // already exists.
            foreach (DataRow myRow in newDataSet.Tables[0].Rows)
            {
                if (myRow["ProductKey"].ToString() == licenceKey.ProductKey)
                {
                    myRow["Status"] = status;
                    isExists = true;
                    break;
                }
            }
            if (!isExists)
            {
                newDataSet.Tables[0].Rows.Add(licenceKey.ProductKey, licenceKey.ProductType, licenceKey.ExpiryDate, licenceKey.Used, licenceKey.Avaialble, status);
            }

            newDataSet.WriteXml(inActivePath);


        }

        /// <summary>
        /// Only shows the agreement. Ticking chkCheckBox is left to the user.
        /// </summary>
        private void Label_MouseLeftButtonDown_1(object sender, MouseButtonEventArgs e)
        {
           
            LicenceAgreement agreementForm = new LicenceAgreement();
            agreementForm.ShowDialog();
            agreementForm = null;
        }

        /// <summary>
        /// Prefers a non-empty CustId from the config, so an ID saved before any key is active
        /// still shows. Otherwise it takes the CustomerId of the valid key with the latest EndDate.
        /// It returns an empty string when neither source gives a value.
        /// </summary>
        public string GetCustID()
        {
            LicenceManager lmanager = licMgr();
            List<IrisLicenseKey> keys = new List<IrisLicenseKey>();

            string custID = "";

            //one from config file - incase not yet activated
            XDocument configDoc = XDocument.Load(ConfigXMLName);
            if (configDoc != null)
            {
                XElement custIDNode = configDoc.Element(RootElement).Element("CustId");

                if (custIDNode != null)
                {
                    if (configDoc.Element(RootElement).Element("CustId").Value != "")
                    {
                        custID = configDoc.Element(RootElement).Element("CustId").Value;
                    }
                }
            }

            if (custID.Length > 0) { return custID; }

            string[] licences = lmanager.GetValidDRMLicences(LicenceFilePath);
            if (licences.Count() > 0)
            {

                foreach (string key in licences)
                {
                    IrisLicenseKey licenceKey = lmanager.GetLicenceKey(key);
                    if (licenceKey != null)
                    {
                        keys.Add(licenceKey);
                    }
                }

                // This yields null when no valid key resolved, and the customer ID then stays
                // empty.
                IrisLicenseKey drlicenceKey = keys.OrderByDescending(o => o.EndDate).Take(1).FirstOrDefault();

                if (drlicenceKey != null)
                {
                    custID = drlicenceKey.CustomerId;
                }
            }
            else
            {
                custID = "";
            }
            return custID;
        }

        /// <summary>
        /// Downloads licences for the customer ID shown in the label, and does nothing when the
        /// label is empty. A failure starts a TryAgainMessageBox retry loop. If the download
        /// succeeds but returns no keys, or if GetNewKeys filters all of them out, the "no updates"
        /// message appears. Otherwise the new keys go to ActivateNewLicences, and a false result or
        /// an exception shows the failure message.
        /// </summary>
        private void CheckLicences()
        {
            LicenceManager lmanager = licMgr();
            string custID = lblCustomerID.Content.ToString();
            bool processOK = false;
            bool hasNewLicence = true;
            IrisLicenseKey[] licences =null;
            if (custID.Length >0)
            {
                try
                {
                    this.Cursor = Cursors.Wait;
                  licences= lmanager.DownloadLicencesByCustID(custID);
                    processOK = true;
                    if(licences.Count()==0){
                    
                        hasNewLicence=false;
                    }
                }
                catch (Exception)
                {
                    while (!processOK)
                    {
                        TryAgainMessageBox messageBox = new TryAgainMessageBox();
                        messageBox.ShowDialog();

                        // The wait cursor is set again after each dialog, and the finally block
                        // restores the arrow.
                        this.Cursor = Cursors.Wait;

                        if (messageBox.tryAgain == true)
                        {
                            messageBox.tryAgain = false;
                            try
                            {
                                licences = lmanager.DownloadLicencesByCustID(custID);
                                processOK = true;
                                if (licences.Count() == 0)
                                {
                                    hasNewLicence = false;
                                }
                            }
                            catch
                            {
                            }
                        }
                        else
                        {
                            break;
                        }
                        messageBox = null;


                    }
                    
                }
                finally
                {
                    this.Cursor = Cursors.Arrow;
                }
            }

            if (processOK && !hasNewLicence)
            {
                MessageBox.Show("There are currently no updates available to your licences.", "Licences", MessageBoxButton.OK);
            }

            bool isSuccessNewLics = false;
            if (processOK)
            {
                if (hasNewLicence)
                {
                   
                    // Only keys not already active and not already in InactiveLicences.xml are
                    // passed on.
                    IrisLicenseKey[] newLicences = GetNewKeys(licences);
                    
                    if (newLicences != null && newLicences.Count()>0)
                    {
                        
                        try
                        {                               
                            Mouse.SetCursor(Cursors.Wait);
                            isSuccessNewLics = ActivateNewLicences(newLicences);
                        }
                        catch
                        {
                            isSuccessNewLics = false;
                        }
                        finally
                        {                              
                            Mouse.SetCursor(Cursors.Arrow);
                        }
                    }
                    else
                    {
                        isSuccessNewLics = true;
                        MessageBox.Show("There are currently no updates available to your licences.", "Licences", MessageBoxButton.OK);
                    }
                    if (!isSuccessNewLics)
                    {
                        MessageBox.Show("One or more licences are failed to download. Please try again.", "Licences", MessageBoxButton.OK);
                    }
                }
            }
            
        }

        /// <summary>
        /// Checks the connection through the manager first, so no download is tried while offline.
        /// </summary>
        private void Button_Click_2(object sender, RoutedEventArgs e)
        {
            LicenceManager lmanager = licMgr();
            bool isConnected = lmanager.IsConnectedToInternet();

            if (isConnected)
            {
                CheckLicences();
            }
            else
            {
                MessageBox.Show("You don't seem to have an active internet connection. Please check your connection.", "Internet Connection");
            }
        }

        /// <summary>
        /// Activates nothing. It fetches each key's details from the web service, calling once more
        /// if the first call returns null, and builds a row with product type, short-date expiry
        /// and usage strings. Rows are saved as "Downloaded" so they appear in the lower grid ready
        /// for activation. It is all or nothing: if any key still has no details, nothing is
        /// written and false is returned.
        /// </summary>
        private bool ActivateNewLicences(IrisLicenseKey[] licences)
        {
            int i = 0;
            bool activationOk = true;
            InactiveLicence[] inactiveItems = new InactiveLicence[licences.Count()];

            foreach (IrisLicenseKey licKey in licences)
            {
                if (licKey != null)
                {
                    DrummohrLicenceDetails licDetails = lm.LoadDrummohrLicenceDetailsFromWebSeviceForNew(licKey.LicenceGuid);

                    if (licDetails == null)
                    {
                        licDetails = lm.LoadDrummohrLicenceDetailsFromWebSeviceForNew(licKey.LicenceGuid);
                    }
                    inactiveItems[i] = new InactiveLicence();
                    inactiveItems[i].ProductKey = licKey.LicenceGuid;
                    inactiveItems[i].ProductType = GetProductType(licKey.Restrictions);
                    inactiveItems[i].ExpiryDate = licKey.EndDate.ToShortDateString();

                    if (licDetails != null)
                    {
                        // "N/A" remains when no product has a total above zero. For example, TA
                        // total 4 with 1 available and Company total 2 with 2 available give Used
                        // "TA 3, CT 0" and Available "TA 1, CT 2".
                        inactiveItems[i].Used = "N/A";
                        inactiveItems[i].Avaialble = "N/A";
                        if (licDetails.TATotalLicences > 0)
                        {
                            inactiveItems[i].Used = "TA " + (licDetails.TATotalLicences - licDetails.TALicencesAvailable);
                            inactiveItems[i].Avaialble = "TA " + licDetails.TALicencesAvailable;
                        }
                        if (licDetails.CompanyTotalLicences > 0)
                        {
                            if (inactiveItems[i].Used.Length > 0) { inactiveItems[i].Used += ", "; }
                            if (inactiveItems[i].Avaialble.Length > 0) { inactiveItems[i].Avaialble += ", "; }
                            inactiveItems[i].Used += "CT " + (licDetails.CompanyTotalLicences - licDetails.CompanyLicencesAvailable);
                            inactiveItems[i].Avaialble += "CT " + licDetails.CompanyLicencesAvailable;
                        }
                        if (licDetails.TrustsTotalLicences > 0)
                        {
                            if (inactiveItems[i].Used.Length > 0) { inactiveItems[i].Used += ", "; }
                            if (inactiveItems[i].Avaialble.Length > 0) { inactiveItems[i].Avaialble += ", "; }
                            inactiveItems[i].Used += "TR " + (licDetails.TrustsTotalLicences - licDetails.TrustsLicencesAvailable);
                            inactiveItems[i].Avaialble += "TR " + licDetails.TrustsLicencesAvailable;
                        }
                    }
                    else
                    {
                        activationOk = false;
                    }
                    i++;
                }
              
            }
            // Rows are written only when every key's details arrived, and the lower grid is
            // rebuilt after each write.
            if (activationOk)
            {
                foreach (InactiveLicence item in inactiveItems)
                {
                    CreateDeactivateList(item, "Downloaded");
                    GetInactiveLicences();
                }
            }
            return activationOk;

        }

        /// <summary>
        /// Marks as "Activate" every InactiveLicences.xml row whose key is now in the valid licence
        /// list, so a manually entered key stops being listed as inactive. The file is written only
        /// when at least one row changed, and lm is used, so the window must have loaded first.
        /// </summary>
        private void RefreshOnManualRegistration()
        {
            
            string[] licences = lm.GetValidDRMLicences(LicenceFilePath);

            string deactiveLicencepath = System.IO.Path.Combine(System.Environment.CurrentDirectory, "InactiveLicences.xml");

            bool isUpdated=false;
            DataSet dsInacticeList = new DataSet();
            if (System.IO.File.Exists(deactiveLicencepath))
            {                
                    dsInacticeList.ReadXml(deactiveLicencepath);

                    foreach (DataRow dRow in dsInacticeList.Tables[0].Rows)
                    {
                        if (Array.IndexOf(licences, dRow["ProductKey"].ToString()) >= 0)
                        {
                            dRow["Status"] = "Activate";
                            isUpdated = true;
                        }
                    }                
            }
            if (isUpdated)
            {
                dsInacticeList.WriteXml(deactiveLicencepath);
            }

        }

        /// <summary>
        /// Turns restrictions "i", "c" and "t", matched case-insensitively, into the display
        /// string. A value counts as enabled unless it is "0" or "False", and other keys are
        /// ignored. For example, i and c give "Tax Assistant, Company", all three give "Tax
        /// Assistant, Company, and Trusts", c and t give "Company, and Trusts", and none gives "".
        /// Activate parses this string back, so the two must stay in step.
        /// </summary>
        private string GetProductType(LicenceRestriction[] restrict)
        {
            bool HasTaxAssist = false;
            bool HasCompany = false;
            bool HasTrust = false;
            string PRODTYPE = "";

            foreach(LicenceRestriction re in restrict)
            {
            switch (re.RestrictionKey.ToLower())
                {
                    case "i":
                        if (re.RestrictionValue != "0" && re.RestrictionValue != "False")
                        {
                            HasTaxAssist = true;
                        }
                        break;
                    case "c":
                        if (re.RestrictionValue != "0" && re.RestrictionValue != "False")
                        {
                            HasCompany = true;
                        }
                        break;
                    case "t":
                        if (re.RestrictionValue != "0" && re.RestrictionValue != "False")
                        {
                            HasTrust = true;
                        }
                        break;
                }
            }
            if (HasTaxAssist)
            {
                PRODTYPE = "Tax Assistant";
            }
            if (HasCompany)
            {
                if (PRODTYPE.Length > 0)
                {
                    PRODTYPE += ", ";
                }
                PRODTYPE += "Company";
            }
            if (HasTrust)
            {
                if (PRODTYPE.Length > 0)
                {
                    PRODTYPE += ", and ";
                }
                PRODTYPE += "Trusts";
            }
    
            return PRODTYPE;
        }

        /// <summary>
        /// Finds the first open MainWindow and does nothing if there is none. When
        /// GetStatusOfNewLicences is true, canlic is shown and BrowserBorder keeps a 30-unit bottom
        /// margin for it. Otherwise canlic is collapsed and the margin is removed.
        /// </summary>
        private void Window_Closing_1(object sender, CancelEventArgs e)
        {
          
            //Need refresh main window's item (Licence details button)
            MainWindow mnWindow = Application.Current.Windows.Cast<Window>().FirstOrDefault(window => window is MainWindow) as MainWindow;
            if (mnWindow != null)
            {
                if (mnWindow.GetStatusOfNewLicences())
                {
                    mnWindow.BrowserBorder.Margin = new Thickness(0, 5, 0, 30);
                    mnWindow.canlic.Width = 20000;
                    mnWindow.canlic.Visibility = Visibility.Visible;
                }
                else
                {
                    mnWindow.BrowserBorder.Margin = new Thickness(0, 5, 0, 0);
                    mnWindow.canlic.Width = 20000;
                    mnWindow.canlic.Visibility = Visibility.Collapsed;
                }

            }

        }
     
    }
}
