/*
 * Builds the list of installed product licences for display and lets the user activate a new key.
 * Both loading and activation read the Platform and TaxExpense database folders from BRIROTEC.ini in
 * the current directory and pass them to the licensing library. Loading keeps only licences whose
 * end date is less than 31 days past, turns each into a LicenseDetails row with a readable product
 * description, sorts the rows and replaces the whole read-only collection, then raises a change
 * notice. When the activation dialog returns OK, the same reload runs.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Input;
using Iris.Licensing.OnPremise;
using Iris.Licensing.OnPremise.IrisLicensingReference;
using Launcher.Model;
using Launcher.Properties;

namespace Launcher.ViewModel
{
    public class LicenceDetailsViewModel : ViewModelBase
    {
        private string _customerId = string.Empty;
        private ReadOnlyCollection<LicenseDetails> _licenceDetails;
        private RelayCommand _displayActivationForm;


        /// <summary>
        /// Loading runs in the constructor, so a failure shows a message box while the view model
        /// is being created and leaves AllLicenceDetails null.
        /// </summary>
        public LicenceDetailsViewModel()
        {
            LoadLicenceDetails();
        }

        public ReadOnlyCollection<LicenseDetails> AllLicenceDetails
        {
            get
            {
                return _licenceDetails;
            }
        }

        public string ProductIconPath
        {
            get 
            {
                return  Resources.ProductIconPath_BRIROTEC;
            }
        }

        public ICommand DisplayActivationDialog
        {
            get
            {
                if (_displayActivationForm == null)
                    _displayActivationForm = new RelayCommand(param => this.DisplayActivationForm());

                return _displayActivationForm;
            }
        }

        /// <summary>
        /// Evaluated on every read, so the answer reflects the connection at the moment a binding
        /// asks, not at construction.
        /// </summary>
        public bool AllowActivateNewKey
        {
            get
            {
                return BrowserFunctions.IsConnectedToInternet();
            }
        }

        private void DisplayActivationForm()
        {
            try
            {
                IniReader brirotecIni = new IniReader(System.Environment.CurrentDirectory + "\\BRIROTEC.ini");
                string platformDB = brirotecIni.ReadString("Platform", "DatabaseDir");
                string taxExpenseDB = brirotecIni.ReadString("TaxExpense", "DatabaseDir");

                using (LicensingForm licenceForm = new LicensingForm(taxExpenseDB, platformDB))
                {
                    // The list is rebuilt only when the form returns OK; cancelling keeps the
                    // current rows.
                    if (licenceForm.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        LoadLicenceDetails();
                    }

                }
            }
            catch (Exception e)
            {
                System.Windows.MessageBox.Show("The activation process failed :\n\n" + e.Message, "Activation error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void LoadLicenceDetails()
        {
            try
            {
                // The wait cursor covers the licence database reads; the finally block sets the
                // cursor again even when loading fails.
                System.Windows.Input.Mouse.SetCursor(System.Windows.Input.Cursors.Wait);

                List<LicenseDetails> licenceDetails = new List<LicenseDetails>();

                IniReader brirotecIni = new IniReader(System.Environment.CurrentDirectory + "\\BRIROTEC.ini");
                string platformDB = brirotecIni.ReadString("Platform", "DatabaseDir");
                string taxExpenseDB = brirotecIni.ReadString("TaxExpense", "DatabaseDir");

                LicenceManager licenceMgr = new LicenceManager(taxExpenseDB, platformDB);

                foreach (string licKey in licenceMgr.GetAllDownloadedLicenses())
                {
                    IrisLicenseKey irisLicKey = licenceMgr.GetLicenceKey(licKey);
                    LicenseDetails lic;

                    if (irisLicKey != null && irisLicKey != null)
                    {
                        // A licence stays listed until 31 days after its end date: an EndDate of 1
                        // March 00:00 is kept until 1 April 00:00 and dropped after that.
                        if (irisLicKey.EndDate.AddDays(31) > DateTime.Now)
                        {
                            lic = new LicenseDetails();

                            lic.ProductKey = irisLicKey.LicenceGuid;
                            lic.CustomerId = irisLicKey.CustomerId;
                            lic.EndDate = irisLicKey.EndDate;
                            lic.ProductType = BuildProductType(irisLicKey, licenceMgr);

                            licenceDetails.Add(lic);
                        }
                    }
                }

                // Sort with no comparer uses LicenseDetails' own ordering. Only a load that
                // completes replaces _licenceDetails, so after an exception the previous list
                // stays in place.
                licenceDetails.Sort();

                _licenceDetails = new ReadOnlyCollection<LicenseDetails>(licenceDetails);
                OnPropertyChanged("AllLicenceDetails");
            }
            catch (Exception e)
            {
                System.Windows.MessageBox.Show(e.Message, "Load licence details error", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
            finally
            {
                System.Windows.Input.Mouse.SetCursor(System.Windows.Input.Cursors.Arrow);
            }
        }

        /// <summary>
        /// Produces "name - variant level". For the four return products the level comes from the
        /// Clients restriction: an Individual key with variant V and Clients 50 gives "BRIROTEC Tax
        /// Return - V Intermediate". Counts that match no case, including a missing restriction,
        /// give Unrestricted. Every other product type is treated as a tax expense licence and
        /// classified by asking the manager.
        /// </summary>
        private string BuildProductType( IrisLicenseKey licKey, LicenceManager mgr) 
        {
	        string productName = string.Empty;
            string productLevel = string.Empty;
            string variant = string.Empty;

            variant = licKey.Variant;

            switch (licKey.ProductType) 
            {
		        case "CTReturn":
			        productName = "BRIROTEC CT Platform";
			        // The same client count maps to different levels per product: 25 is
			        // Intermediate for CTReturn and Trust but Entry level for Individual, and
			        // Partnership has no Intermediate level.
			        switch (GetClientCount(licKey.Restrictions)) {
				        case 10:
					        productLevel = "Entry level ";
					        break;
				        case 25:
					        productLevel = "Intermediate";
					        break;
				        default:
					        productLevel = "Unrestricted";
					        break;
			        }
			        break;

		        case "Individual":
			        productName = "BRIROTEC Tax Return";
			        switch (GetClientCount(licKey.Restrictions)) {
				        case 25:
					        productLevel = "Entry level ";
					        break;
				        case 50:
					        productLevel = "Intermediate";
					        break;
				        default:
					        productLevel = "Unrestricted";
					        break;
			        }
			        break;

		        case "Partnership":
			        productName = "BRIROTEC Partnership Return";
			        switch (GetClientCount(licKey.Restrictions)) {
				        case 10:
					        productLevel = "Entry level ";
					        break;
				        default:
					        productLevel = "Unrestricted";
					        break;
			        }
			        break;
	
		        case "Trust":
			        productName = "BRIROTEC Trust Return";
			        switch (GetClientCount(licKey.Restrictions)) {
				        case 10:
					        productLevel = "Entry level ";
					        break;
				        case 25:
					        productLevel = "Intermediate";
					        break;
				        default:
					        productLevel = "Unrestricted";
					        break;
			        }
			        break;

		        default:
			        productName = "BRIROTEC Tax Expense ";
			        // The checks run in a fixed order and the first match adds the Advisers or
			        // Employers suffix, replaces the key's variant with Network or Single and sets
			        // the level. If none matches, the name stays "BRIROTEC Tax Expense " with the key's
			        // own variant and an empty level.
			        if (mgr.IsTE_Adviser_EntryLevel_Network(licKey.LicenceGuid)) 
                    {
				        productName = productName  + "Advisers";
				        variant= "Network";
				        productLevel = "Entry level ";
			        }
			        else if (mgr.IsTE_Adviser_EntryLevel_SingleUser(licKey.LicenceGuid)) 
                    {
				        productName = productName  + "Advisers";
				        variant = "Single";
				        productLevel = "Entry level ";
			        }
			        else if (mgr.IsTE_Adviser_Unrestricted_Network(licKey.LicenceGuid)) 
                    {
				        productName= productName  + "Advisers";
				        variant= "Network";
				        productLevel = "Unrestricted";
			        }
			        else if (mgr.IsTE_Adviser_Unrestricted_SingleUser(licKey.LicenceGuid)) 
                    {
				        productName=productName  + "Advisers";
				        variant= "Single";
				        productLevel = "Unrestricted";
			        }
			        else if (mgr.IsTE_Employer_EntryLevel_Network(licKey.LicenceGuid)) 
                    {
				        productName=productName  + "Employers";
				        variant= "Network";
				        productLevel = "Entry level ";
			        }
			        else if (mgr.IsTE_Employer_EntryLevel_SingleUser(licKey.LicenceGuid)) 
                    {
				        productName=productName + "Employers";
				        variant= "Single";
				        productLevel = "Entry level ";
			        }
			        else if (mgr.IsTE_Employer_Unrestricted_Network(licKey.LicenceGuid)) 
                    {
				        productName=productName + "Employers";
				        variant= "Network";
				        productLevel = "Unrestricted";
			        }
			        else if (mgr.IsTE_Employer_Unrestricted_SingleUser(licKey.LicenceGuid)) 
                    {
				        productName=productName + "Employers";
				        variant= "Single";
				        productLevel = "Unrestricted";
                    }
                break;
            }
            return string.Format("{0} - {1} {2}", productName, variant, productLevel);
        }

        /// <summary>
        /// Returns the parsed value of the first restriction whose key is exactly "Clients",
        /// compared case-sensitively. With no such restriction the start value 999999 is returned,
        /// which matches no level case. A value that int.TryParse rejects yields 0, which also
        /// falls through to Unrestricted.
        /// </summary>
        private int GetClientCount(LicenceRestriction[] restrictions)
        {
            int currentCount = 999999;

            foreach (LicenceRestriction restriction in restrictions)
		    {
			    if (restriction.RestrictionKey.Equals("Clients"))
			    {
                    int.TryParse(restriction.RestrictionValue, out currentCount);
				    break;
			    }
		    }	
            
            return currentCount;
	    }


    }
}
