/*
 * A dialog that edits the customer ID kept in the user XML and, when the ID really changes,
 * removes data tied to the old ID. custId, productType and lm should be set before the window
 * loads, because loading copies custId into the text box and OK compares the new text against it.
 * OK always writes the entered text to the CustId element. It then clears licences only if the
 * value differs when trimmed and compared without regard to case. Afterwards IsCustIdChanged and
 * custId report the outcome.
 */
namespace Launcher
{
    using System;
    using System.IO;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Xml.Linq;
    using Iris.Licensing.OnPremise;
    using Iris.Licensing.OnPremise.IrisLicensingReference;

    /// <summary>
    /// Interaction logic for CustomerID.xaml
    /// </summary>
    public partial class CustomerID : Window
    {
        /// <summary>
        /// This is a relative name resolved against the working directory, and the file's root
        /// element must be config for the CustId update to work.
        /// </summary>
        private const string ConfigXMLName = "brirotec_userconfig.xml";
        private const string RootElement = "config";
        public string custId { get; set; }
        public string productType { get; set; }
        public bool newCustidRequired;
        public LicenceManager lm { get; set; }

        public bool IsCustIdChanged { get; set; }

        public CustomerID()
        {
            InitializeComponent();
            newCustidRequired = false;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Copying custId back from the text box makes the later comparison use exactly the text
        /// that was shown. Focusing and selecting all the text let typing replace the old ID
        /// straight away.
        /// </summary>
        private void Window_Loaded_1(object sender, RoutedEventArgs e)
        {
            txtCustomerID.Text = custId;
            custId = txtCustomerID.Text;
            txtCustomerID.Focus();
            txtCustomerID.SelectAll();
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            // Empty or whitespace-only input is rejected before anything is written, and the
            // dialog stays open.
            if (txtCustomerID.Text.ToString().Trim() == "")
            {
                MessageBox.Show("Please enter Customer ID.", "Customer ID", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // 7.1 Update CustID in brirotec_userconfig.xml
            XDocument doc = XDocument.Load(ConfigXMLName);

            if (doc != null)
            {
                XElement xmlcustId = doc.Element(RootElement).Element("CustId");
                if (xmlcustId != null)
                {
                    doc.Element(RootElement).Element("CustId").Value = txtCustomerID.Text;                    
                    doc.Save(ConfigXMLName);
                }
                else
                {
                    doc.Element(RootElement).Add(new XElement("CustId", txtCustomerID.Text));
                    doc.Save(ConfigXMLName);
                }
            }
            // 7.1 END

            IsCustIdChanged = false;

            // The comparison ignores case and surrounding spaces, so changing abc1 to ABC1 saves
            // the new text but keeps the licences. The XML has already been saved at this point,
            // so it is updated even when nothing is cleared.
            if (custId.ToLower().Trim() != txtCustomerID.Text.ToLower().Trim())
            {
                ClearLicences(custId);
            }

            custId = txtCustomerID.Text;

            this.Close();
        }

        /// <summary>
        /// Method to clear licenses and inactive licences file when Cust Id is changed
        /// </summary>
        private void ClearLicences(string oldCustomerId)
        {
            // Delete inactive licences file
            string file = Environment.CurrentDirectory + @"\InactiveLicences.xml";
            // InactiveLicences.xml in the working directory is deleted whatever the product type.
            if (File.Exists(file))
            {
                File.Delete(file);
            }

            IsCustIdChanged = true;

            // Downloaded licence files are removed only when productType is exactly BRIROTEC,
            // compared with case, and a manager was supplied.
            if (productType == "BRIROTEC")
            {
                if (lm != null)
                {
                    try
                    {
                        Mouse.SetCursor(Cursors.Wait);

                        // Delete downloaded licences
                        string[] downloadedLicences = lm.GetAllDownloadedLicenses();

                        IrisLicenseKey lickey;

                        foreach (string licence in downloadedLicences)
                        {
                            lickey = lm.GetLicenceKey(licence);
                            if (lickey != null)
                            {
                                // Only licences whose CustomerId equals the old ID, ignoring case
                                // and spaces, are deleted. Each GUID.lic file is looked for under
                                // LicensePath first, and under TELicencePath only if it is not
                                // found there.
                                if (lickey.CustomerId.ToLower().Trim() == oldCustomerId.ToLower().Trim())
                                {
                                    if (File.Exists(lm.LicensePath + "\\" + lickey.LicenceGuid + ".lic"))
                                    {
                                        File.Delete(lm.LicensePath + "\\" + lickey.LicenceGuid + ".lic");
                                    }
                                    else if (File.Exists(lm.TELicencePath + "\\" + lickey.LicenceGuid + ".lic"))
                                    {
                                        File.Delete(lm.TELicencePath + "\\" + lickey.LicenceGuid + ".lic");
                                    }
                                }
                            }
                        }
                    }
                    catch
                    { }
                    finally
                    {
                        // Any exception ends the loop silently and leaves the remaining licences
                        // in place; the cursor is restored either way.
                        Mouse.SetCursor(Cursors.Arrow);
                    }
                }
            }
        }
    }
}
