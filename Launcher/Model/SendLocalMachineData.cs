/*
 * Collects hardware, proxy and database-server details plus per-tax-year return and employee
 * counts from local databases, ini and config files, then uploads them to a data-collection
 * service as key/value pairs. StartBackgroundTask stores the config and installed-app list, then
 * starts a BackgroundWorker. Worker_DoWork builds a DataArgs on a pool thread and hands it over
 * through e.Result. Worker_RunWorkerCompleted attaches the app list, uploads, and clears the send
 * flag only when the upload returned without throwing. The product element of the system config
 * file picks one of two data sets: database counts for the on-premise product, or file-based
 * counts otherwise.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.Odbc;
using System.Data.OleDb;
using System.Data.Sql;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Windows;
using System.Xml.Linq;
using Iris.Licensing.OnPremise;
using Iris.Licensing.OnPremise.IrisLicensingReference;
using Microsoft.Win32;

namespace Launcher.Model
{
    /// <summary>
    /// One instance owns one BackgroundWorker. The config and app list given to StartBackgroundTask
    /// are shared between the start call and the completion handler through the fields below.
    /// </summary>
    public class SendLocalMachineData
    {
        /// <summary>
        /// Created with the object, and its handlers are wired in the constructor. It is disposed
        /// in Worker_RunWorkerCompleted after the first run.
        /// </summary>
        private BackgroundWorker _worker = new BackgroundWorker();
        /// <summary>
        /// Set by StartBackgroundTask and read only in the completion handler. It supplies the
        /// service URL and the send-flag update. While it is null, nothing is uploaded.
        /// </summary>
        private SystemConfig _config;
        /// <summary>
        /// Attached to the payload only at completion, not in DoWork, so the worker thread never
        /// reads it.
        /// </summary>
        private string[] _installedApps;

        public SendLocalMachineData()
        {
            _worker.DoWork += Worker_DoWork;
            _worker.RunWorkerCompleted += Worker_RunWorkerCompleted;
        }


        /// <summary>
        /// Runs after DoWork, on the thread that started the worker when that thread has a
        /// synchronization context, such as the WPF dispatcher. Any failure in building or
        /// uploading is swallowed. The only visible outcome is whether the send flag gets cleared.
        /// </summary>
        void Worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            bool successfullyStored = false;

            try
            {
                // A null Result means DoWork threw part way through. A missing URL means there is
                // nowhere to send the data. In both cases the flag stays set.
                if (e.Result != null && _config != null && !string.IsNullOrEmpty(_config.DataCollectorServiceURL))
                {
                    using (DataCollectorService service = new DataCollectorService(_config.DataCollectorServiceURL))
                    {
                        // The "as" cast gives null for any other result type, so only a real
                        // DataArgs is ever uploaded.
                        var d = e.Result as DataArgs;
                        if (d != null)
                        {
                            // The app list is merged in here, after the worker thread has
                            // finished, so DoWork never reads _installedApps.
                            d.OnPremiseProductsInstalled = _installedApps;
                            // successfullyStored becomes true only if UploadData returns without
                            // throwing. An exception skips that line and falls through to the
                            // catch.
                            service.UploadData(d);
                            successfullyStored = true;
                        }
                    }
                }
            }
            catch
            {
                successfullyStored = false;
            }

            // _config cannot be null here, because success is only reachable through the null
            // check above.
            if (successfullyStored)
            {
                //Set the send out machine info local flag to false
                _config.UpdateSendLocalData(false);
            }

            // This runs whether or not the upload succeeded, so the worker is released after one
            // pass either way.
            _worker.Dispose();
        }

        /// <summary>
        /// Runs on a thread-pool thread. Anything that throws here, such as a missing config file
        /// or element, leaves e.Result unset, and the completion handler then uploads nothing. Each
        /// helper catches its own errors and returns a default value, so only the XML lookup and
        /// the DataArgs setup can end the whole gather.
        /// </summary>
        void Worker_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                DataArgs dataToSend = new DataArgs();
                dataToSend.ComputerName = Environment.MachineName;
                dataToSend.DefaultBrowser = BrowserFunctions.GetDefaultBrowser();
                dataToSend.LauncherVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                dataToSend.PlatformOS = Environment.OSVersion.VersionString;
                dataToSend.MigrasyncInitialised = false;

                // The order of the pairs is fixed: screen, memory, three CPU keys, proxy, two SQL
                // keys, then the product-specific tax-year keys.
                List<DataKeyValuePair> pairs = new List<DataKeyValuePair>();
                pairs.Add(GetScreenResolutionKey());
                pairs.Add(GetMemoryDetailsKey());
                pairs.AddRange(GetProcessorDetailsKeys());
                pairs.Add(GetProxyDetailsKey());
                pairs.AddRange(GetSQLSeverDetailsKeys());
                // A relative path, so it resolves against the process's current directory.
                // GetCustID loads the same file again later.
                XDocument xdoc = XDocument.Load("brirotec_sysconfig.xml");
                //check product is  BRIROTEC Go (on-premise) or DRM software
                if (xdoc.Element("launcher").Element("product").Value.ToLower() == "brirotec")
                {//on-premise
                    pairs.AddRange(GetReturnForTaxYearData());
                }
                else
                {//DRM
                    pairs.AddRange(GetReturnForTaxYearDataForDRM());
                }
                dataToSend.DataList = pairs.ToArray();
                // Setting Result is the only hand-off to Worker_RunWorkerCompleted.
                // BackgroundWorker passes it through RunWorkerCompletedEventArgs.Result.
                e.Result = dataToSend;
            }
            catch
            {

            }
        }

        /// <summary>
        /// WPF SystemParameters gives sizes in device-independent units. At 100% scaling a
        /// 1920x1080 primary screen yields "1920 x 1080", while at higher DPI settings the numbers
        /// are scaled down.
        /// </summary>
        DataKeyValuePair GetScreenResolutionKey()
        {
            DataKeyValuePair retVal = new DataKeyValuePair();
            retVal.Key = "ScreenResolution";
            retVal.Value = SystemParameters.PrimaryScreenWidth.ToString() + " x " + SystemParameters.PrimaryScreenHeight.ToString();
            return retVal;
        }

        /// <summary>
        /// Adds the Capacity in bytes of every memory module reported by WMI, then converts the
        /// total to binary gigabytes. If the query fails, the value sent is an empty string.
        /// </summary>
        DataKeyValuePair GetMemoryDetailsKey()
        {
            DataKeyValuePair memory = new DataKeyValuePair();

            double buffer = 0;
            string retVal = string.Empty;
            try
            {
                ObjectQuery q = new ObjectQuery("select * from Win32_PhysicalMemory");
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(q))
                {
                    using (ManagementObjectCollection col = searcher.Get())
                    {
                        foreach (ManagementObject item in col)
                        {
                            buffer += Convert.ToDouble(item.GetPropertyValue("Capacity"));
                        }
                    }
                }

                // Dividing by 1024^3 converts bytes to GiB. For example, two 8589934592-byte
                // modules sum to 17179869184, which becomes "16.00 GigaBytes".
                retVal = Decimal.Divide((decimal)buffer, 1024 * 1024 * 1024).ToString("0.00") + " GigaBytes";
            }
            catch
            {

            }

            memory.Key = "SystemMemory";
            memory.Value = retVal;
            return memory;
        }

        /// <summary>
        /// Return processor data for database storage
        /// Name
        /// MaxClockSpeed
        /// Number of Cores (newer CPUs only)
        /// Returns:
        ///     Key-name
        ///     Key-MaxClockSpeed
        ///     Key-Cores
        /// </summary>
        List<DataKeyValuePair> GetProcessorDetailsKeys()
        {
            // Each of the three pairs gets one entry per processor packet. On machines with
            // several processors, the entries in a value are joined by the separator.
            DataKeyValuePair procName = new DataKeyValuePair();
            DataKeyValuePair procMaxClockSpeed = new DataKeyValuePair();
            DataKeyValuePair procNoOfCores = new DataKeyValuePair();
            List<DataKeyValuePair> retVal = new List<DataKeyValuePair>();

            string procNameBuffer = string.Empty;
            string procClockSpeedBuffer = string.Empty;
            string procNoOfCoresBuffer = string.Empty;
            string seperator = string.Empty;
            try
            {
                ObjectQuery q = new ObjectQuery("select * from Win32_Processor");
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(q))
                {
                    using (ManagementObjectCollection col = searcher.Get())
                    {
                        // The separator is chosen once from the collection count, so a
                        // single-processor machine gets no separator. With two processors, each
                        // value has a trailing " | ", as in "A | B | ".
                        if (col.Count > 1)
                        {
                            seperator = " | ";
                        }

                        foreach (ManagementObject item in col)
                        {
                            procNameBuffer += Convert.ToString(item.GetPropertyValue("Name")) + seperator;
                            // MaxClockSpeed is in MHz. For example, 3400 becomes "3.40GHz".
                            procClockSpeedBuffer += Decimal.Divide(Convert.ToDecimal(item.GetPropertyValue("MaxClockSpeed")), 1000).ToString("0.00") + "GHz" + seperator;

                            //New Cpus have this, but not the older have. We don't wont to pass this option if the the new property does not exist
                            try
                            {
                                // GetPropertyValue throws when the WMI class lacks the property.
                                // The inner catch keeps the name and clock entries already
                                // appended for that processor.
                                procNoOfCoresBuffer += Convert.ToString(item.GetPropertyValue("NumberOfCores")) + seperator;
                            }
                            catch
                            {
                                procNoOfCoresBuffer += "N/A";
                            }
                            item.Dispose();
                        }
                    }
                }

            }
            catch
            {

            }

            // The three pairs are always returned, even if WMI failed. Their values are then empty
            // strings.
            procName.Key = "CPUDisplayName";
            procName.Value = procNameBuffer;
            procMaxClockSpeed.Key = "CPUMaxClockSpeed";
            procMaxClockSpeed.Value = procClockSpeedBuffer;
            procNoOfCores.Key = "CPUCores";
            procNoOfCores.Value = procNoOfCoresBuffer;

            retVal.Add(procName);
            retVal.Add(procMaxClockSpeed);
            retVal.Add(procNoOfCores);
            return retVal;
        }

        /// <summary>
        /// Reads the per-user Internet Settings ProxyEnable value. "1" maps to "true" and any other
        /// value maps to "false". The default "Uknown" is kept if the key or the value is missing,
        /// because a missing value makes GetValue return null and ToString then throws into the
        /// catch.
        /// </summary>
        DataKeyValuePair GetProxyDetailsKey()
        {
            DataKeyValuePair proxyDetails = new DataKeyValuePair();
            string reVal = "Uknown";

            try
            {
                using (RegistryKey regkey = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings", false))
                {
                    if (regkey != null)
                    {
                        string regData = regkey.GetValue("ProxyEnable").ToString();

                        if (!string.IsNullOrEmpty(regData))
                        {
                            if (regData.Equals("1"))
                            {
                                reVal = "true";
                            }
                            else
                            {
                                reVal = "false";
                            }
                        }

                    }
                }
            }
            catch
            {
            }

            proxyDetails.Key = "UseProxy";
            proxyDetails.Value = reVal;
            return proxyDetails;

        }

        /// <summary>
        /// Returns two pairs: whether a SQL Server instance on this machine shows up in the network
        /// enumeration, and the version of that instance.
        /// </summary>
        List<DataKeyValuePair> GetSQLSeverDetailsKeys()
        {
            DataKeyValuePair sqlDetails = new DataKeyValuePair();
            DataKeyValuePair sqlDetails2 = new DataKeyValuePair();
            List<DataKeyValuePair> retVal = new List<DataKeyValuePair>();

            string isSQLInstalled = "false";
            string sqlServerVersion = "N/A";

            try
            {
                // GetDataSources browses the network for SQL Server instances, so this call can be
                // slow. Its rows include ServerName and Version columns.
                SqlDataSourceEnumerator instance = SqlDataSourceEnumerator.Instance;
                var table = instance.GetDataSources();

                foreach (DataRow inst in table.Rows)
                {
                    // Only the machine name is compared, without case, so named instances on the
                    // same host also match. When several instances match, the version of the last
                    // row wins.
                    if (Environment.MachineName.ToLower().Equals(inst["ServerName"].ToString().ToLower()))
                    {
                        // Note the value strings as written here: "True" on a match, while the
                        // default stays lowercase "false".
                        isSQLInstalled = "True";
                        sqlServerVersion = inst["Version"].ToString();
                    }
                }
            }
            catch
            {

            }

            sqlDetails.Key = "SQLServerInstalled";
            sqlDetails.Value = isSQLInstalled;
            sqlDetails2.Key = "SQLServerVersion";
            sqlDetails2.Value = sqlServerVersion;

            retVal.Add(sqlDetails);
            retVal.Add(sqlDetails2);

            return retVal;
        }

        /// <summary>
        /// This is the only entry point for the upload. RunWorkerAsync throws
        /// InvalidOperationException if the worker is still busy from an earlier call.
        /// </summary>
        public void StartBackgroundTask(SystemConfig config, string[] installedApps)
        {
            _config = config;
            _installedApps = installedApps;
            _worker.RunWorkerAsync();
        }

        /// <summary>
        /// Finds the install folder from the 64-bit-view registry key, then the plain key, and
        /// falls back to a fixed folder. It then reads DatabaseDir from the ini's [Platform]
        /// section and builds a Jet connection to Platform.mdb in that folder. The connection is
        /// returned unopened.
        /// </summary>
        private static OleDbConnection CreatePlatformDbConnection()
        {
            //******REGISTRYKEY*****************
            // get the installdir path from registry of software.
            string pathFromRegistry = "";
            // Registry.GetValue returns null when the key or the value is missing, which is what
            // the two null checks test for.
            string installPath = (string)Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Wow6432Node\\BRIROTEC Software", "InstallDir", null);
            if (installPath != null)
            {
                pathFromRegistry = installPath;
            }
            else
            {
                installPath = (string)Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\BRIROTEC Software", "InstallDir", null);
                if (installPath != null)
                {
                    // from the registry read the installed path
                    pathFromRegistry = installPath;
                }
            }
            //*****FINDING THE INSTALLED PATH******
            if (pathFromRegistry == "")
            {
                // for PC softwares the folder name will be c:\brirotec
                pathFromRegistry = "C:\\BRIROTEC";
            }
            string line;
            // Once the section header has been seen, the flag stays true until a DatabaseDir line
            // is found. So it matches the first DatabaseDir at or after the header, even if that
            // line sits in a later section.
            bool databasefound = false;
            string databasePath = "";
            //*********************************************************************
            // if the file exists in the PC's install directory then read the file.
            //*******STEP 1 : READING INI FILE********************
            // specify the path of the brirotec.ini file if it exists in the path.
            if (File.Exists(pathFromRegistry + "\\brirotec.ini"))
            {
                using (var sr = new StreamReader(pathFromRegistry + "\\brirotec.ini"))
                {
                    // after reading a line verify it is blank or not. if it is blank the while condition will fail and exits from the while loop
                    while ((line = sr.ReadLine()) != null)
                    {
                        // Before reading databaseDir knowing the platform section is also necessary.

                        if (line.Contains("[Platform]"))
                        {
                            databasefound = true;
                        }
                        if (line.Contains("DatabaseDir"))
                        {
                            // databse found is used because the line which contains the word databaseDir can also be found in all other sections like TaxReturn.
                            // we should save information from only database section so databaseFOund stores information about whether platform section is found or not.
                            if (databasefound)
                            {
                                // we successfully found databaseDir after finding the section call Platform under which this variable is there.
                                // to get the information about the only path we have to delete some thing from the left and some to the right
                                // to start at using the index of ( find = symbol.) and add 1 and substring the remaining.
                                databasePath = line.Substring(line.LastIndexOf('=') + 1, line.Length - line.LastIndexOf('=') - 1);
                                databasefound = false; // because the databasefound is found and this should false because if the databasedir is repeatedly got from different sections then it gets confused.
                                break;
                            }
                        }
                    }

                    sr.Close();
                }
            }

            //****STEP 2 : Getting the datbaseDir and placing it in scriplocation
            //specify the database path
            string scripLocation = databasePath + "\\Platform.mdb";
            OleDbConnection connection = new OleDbConnection("Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + scripLocation);
            //****DONE***************
            return connection;
        }

        /// <summary>
        /// Counts individual returns (client type 'I') filed for one year by joining Client to
        /// TaxReturn. The two-digit year is widened, so "YY" becomes the integer 20YY. Any failure,
        /// including a missing database, returns 0.
        /// </summary>
        public int GetIndReturnsForTaxYear(string taxYear)
        {
            OleDbConnection conn = CreatePlatformDbConnection();
            try
            {
                string script = "SELECT * FROM Client x INNER JOIN TaxReturn y ON  x.client_no = y.client_no WHERE y.year = ? and x.clienttype ='I'";

                OleDbCommand command = new OleDbCommand(script, conn);
                // OLE DB binds parameters by position to the '?' placeholders, so the "@year" name
                // is only a label.
                command.Parameters.AddWithValue("@year", Int32.Parse("20" + taxYear));

                OleDbDataAdapter adapt = new OleDbDataAdapter(command);

                DataTable table = new DataTable("TaxReturnsForYear");
                // DataAdapter.Fill opens the closed connection itself and closes it again
                // afterwards, which is why there is no Open call here.
                adapt.Fill(table);
                return table.Rows.Count;
            }
            catch { }
            return 0;
        }

        /// <summary>
        /// Same query shape as GetIndReturnsForTaxYear, filtered on client type 'P'.
        /// </summary>
        public int GetPshipReturnsForTaxYear(string taxYear)
        {
            OleDbConnection conn = CreatePlatformDbConnection();
            try
            {
                string script = "SELECT * FROM Client x INNER JOIN TaxReturn y ON  x.client_no = y.client_no WHERE y.year = ? and x.clienttype ='P'";

                OleDbCommand command = new OleDbCommand(script, conn);
                command.Parameters.AddWithValue("@year", Int32.Parse("20" + taxYear));

                OleDbDataAdapter adapt = new OleDbDataAdapter(command);

                DataTable table = new DataTable("TaxReturnsForYear");
                adapt.Fill(table);
                return table.Rows.Count;
            }
            catch { }
            return 0;
        }
        /// <summary>
        /// Counts corporation-tax periods lying wholly inside the tax year that starts on 1 April.
        /// For "YY", the range runs from 1 April 20YY to 31 March of the following year.
        /// </summary>
        public int GetCTReturnsForTaxYear(string taxYear)
        {
            OleDbConnection conn = CreatePlatformDbConnection();
            try
            {
                string script = "SELECT * FROM CTReturnPeriods where FromDate>=? and ToDate<=? ";

                OleDbCommand command = new OleDbCommand(script, conn);
                int year = Int32.Parse("20" + taxYear);
                // Both parameters are bound in placeholder order: the first '?' is FromDate and
                // the second is ToDate.
                command.Parameters.Add("@fromDate", OleDbType.Date).Value = new DateTime(year, 4, 1);
                command.Parameters.Add("@toDate", OleDbType.Date).Value = new DateTime(year + 1, 3, 31);

                OleDbDataAdapter adapt = new OleDbDataAdapter(command);

                DataTable table = new DataTable("TaxReturnsForYear");
                adapt.Fill(table);
                return table.Rows.Count;
            }
            catch { }
            return 0;
        }

        /// <summary>
        /// Same query shape as the individual count, filtered on client type 'T'.
        /// </summary>
        public int GetTrustReturnsForTaxYear(string taxYear)
        {
            OleDbConnection conn = CreatePlatformDbConnection();
            try
            {
                string script = "SELECT * FROM Client x INNER JOIN TaxReturn y ON  x.client_no = y.client_no WHERE y.year = ? and x.clienttype ='T'";

                OleDbCommand command = new OleDbCommand(script, conn);
                command.Parameters.AddWithValue("@year", Int32.Parse("20" + taxYear));

                OleDbDataAdapter adapt = new OleDbDataAdapter(command);

                DataTable table = new DataTable("TaxReturnsForYear");
                adapt.Fill(table);
                return table.Rows.Count;
            }
            catch { }
            return 0;
        }

        /// <summary>
        /// Builds the on-premise pair set: customer id and name, then five counts for each of the
        /// two recent tax years. Each Add has its own try, so one failing source drops only its own
        /// key and the rest still go out.
        /// </summary>
        public List<DataKeyValuePair> GetReturnForTaxYearData()
        {
            List<DataKeyValuePair> pairs = new List<DataKeyValuePair>();
            lock (this)
            {
                try
                {
                    // GetCustID loads XML config files and scans licence files. If it throws, the
                    // CustomerID key is left out entirely rather than sent empty.
                    pairs.Add(new DataKeyValuePair { Key = "CustomerID", Value = GetCustID().ToString() });
                }
                catch { }
            }

            try
            {
                pairs.Add(new DataKeyValuePair { Key = "CustomerName", Value = GetCustName() });
            }
            catch { }

            // Get2RecentTaxYears yields two-digit strings, and the keys add "20" in front of them.
            // For example, "YY" gives "IndReturnsTaxYear_20YY".
            foreach (string taxYears in Get2RecentTaxYears())
            {
                try
                {
                    pairs.Add(new DataKeyValuePair { Key = "IndReturnsTaxYear_20" + taxYears, Value = GetIndReturnsForTaxYear(taxYears).ToString() });
                }
                catch { }

                try
                {
                    pairs.Add(new DataKeyValuePair { Key = "CTReturnsTaxYear_20" + taxYears, Value = GetCTReturnsForTaxYear(taxYears).ToString() });
                }
                catch { }

                try
                {
                    pairs.Add(new DataKeyValuePair { Key = "TrustReturnsTaxYear_20" + taxYears, Value = GetTrustReturnsForTaxYear(taxYears).ToString() });
                }
                catch { }
                try
                {
                    pairs.Add(new DataKeyValuePair { Key = "PShipReturnsTaxYear_20" + taxYears, Value = GetPshipReturnsForTaxYear(taxYears).ToString() });
                }
                catch { }

                try
                {
                    // GetNumberOfEmplForTaxExpense does not catch its own errors. This try is what
                    // turns a missing company database into a missing key.
                    pairs.Add(new DataKeyValuePair { Key = "NumberOfEmplForTaxExpense_20" + taxYears, Value = GetNumberOfEmplForTaxExpense(taxYears).ToString() });
                }
                catch { }


            }
            return pairs;
        }

        /// <summary>
        /// Opens one company database and returns the number of distinct Employee values with a
        /// transaction in the tax year, from 1 April 20YY to 31 March of the next year. Errors
        /// propagate to the caller.
        /// </summary>
        private int GetEmployeeNamesByCompany(string companyPath, string taxYear)
        {

            using (OleDbConnection connect = new OleDbConnection(@"Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + companyPath + ";Persist Security Info=False"))
            {
                // The inner DISTINCT removes duplicates before COUNT, so an employee with many
                // transactions counts once. "transaction" is bracketed because it is a reserved word
                // in Jet SQL.
                string query = "SELECT COUNT(*) AS empcount FROM (SELECT DISTINCT Employee FROM [transaction] where Date  between ? and ?)";
                OleDbCommand cmd = new OleDbCommand(query, connect);
                int year = Int32.Parse("20" + taxYear);
                cmd.Parameters.Add("@fromDate", OleDbType.Date).Value = new DateTime(year, 4, 1);
                cmd.Parameters.Add("@toDate", OleDbType.Date).Value = new DateTime(year + 1, 3, 31);

                connect.Open();
                // Jet returns COUNT(*) as a 32-bit integer, so the direct cast holds.
                int iNoOfEmployees = (int)cmd.ExecuteScalar();

                return iNoOfEmployees;
            }
        }


        /// <summary>
        /// Lists every company from company.mdb in the directory given by the ini's [TaxExpense]
        /// section. It then counts how many companies had at least one employee transaction in the
        /// year, but returns 0 as soon as any company had none. For example, companies with 5, 2
        /// and 1 employees give 3, while 5, 0 and 2 give 0.
        /// </summary>
        public int GetNumberOfEmplForTaxExpense(string taxYear)
        {
            int iNumberOfEmplNonZero = 0;

            string psCompanyPath = CreateTaxExpensedbconnection();
            using (OleDbConnection connMenu = new OleDbConnection(@"Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + psCompanyPath + @"\company.mdb;Persist Security Info=False"))
            {

                string query = "SELECT CompanyNo, Company FROM Company";
                DataSet ds = new DataSet();

                connMenu.Open();
                OleDbDataAdapter da = new OleDbDataAdapter(query, connMenu);
                da.Fill(ds);
                foreach (DataRow compRow in ds.Tables[0].Rows)
                {

                    // Each company has its own database named from the CompanyNo column. For example,
                    // company 7 maps to "TE0007.mdb".
                    String sCompanyMdbPath = psCompanyPath + "\\" + String.Format("TE000{0}.mdb", compRow["CompanyNo"].ToString());
                    int i = GetEmployeeNamesByCompany(sCompanyMdbPath, taxYear);

                    if (i > 0)
                    {
                        iNumberOfEmplNonZero = iNumberOfEmplNonZero + 1;
                    }
                    else
                    {
                        // An early exit: the remaining companies are not examined, and the total so
                        // far is discarded.
                        return 0;
                    }
                }

                return iNumberOfEmplNonZero;
            }
        }

        /// <summary>
        /// Uses the same registry-then-default lookup and the same ini scan as
        /// CreatePlatformDbConnection, but keyed on the [TaxExpense] section. It returns the raw
        /// path rather than a connection, and returns "" when nothing is found.
        /// </summary>
        private string CreateTaxExpensedbconnection()
        {
            string pathFromRegistry = "";
            string installPath = (string)Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Wow6432Node\\BRIROTEC Software", "InstallDir", null);
            if (installPath != null)
            {
                pathFromRegistry = installPath;
            }
            else
            {
                installPath = (string)Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\BRIROTEC Software", "InstallDir", null);
                if (installPath != null)
                {
                    pathFromRegistry = installPath;
                }
            }
            if (pathFromRegistry == "")
            {
                pathFromRegistry = "C:\\BRIROTEC";
            }
            //*********************************************************************
            string line;
            bool databasefound = false;
            string databasePath = "";
            // if the file exists in the PC's install directory then read the file.
            if (File.Exists(pathFromRegistry + "\\brirotec.ini"))
            {
                using (var sr = new StreamReader(pathFromRegistry + "\\brirotec.ini"))
                {
                    // after reading a line verify it is blank or not. if it is blank the while condition will fail and exits from the while loop
                    while ((line = sr.ReadLine()) != null)
                    {
                        // Before reading databaseDir knowing the TaxExpense section is also necessary.

                        if (line.Contains("[TaxExpense]"))
                        {
                            databasefound = true;
                        }
                        if (line.Contains("DatabaseDir"))
                        {
                            // databse found is used because the line which contains the word databaseDir can also be found in all other sections like TaxReturn.
                            // we should save information from only database section so databaseFOund stores information about whether TaxExpense section is found or not.
                            if (databasefound)
                            {
                                // we successfully found databaseDir after finding the section call TaxExpense under which this variable is there.
                                // to get the information about the only path we have to delete some thing from the left and some to the right
                                // to start at using the index of ( find = symbol.) and add 1 and substring the remaining.
                                databasePath = line.Substring(line.LastIndexOf('=') + 1, line.Length - line.LastIndexOf('=') - 1);
                                databasefound = false; // because the databasefound is found and this should false because if the databasedir is repeatedly got from different sections then it gets confused.
                                break;
                            }
                        }
                    }

                    sr.Close();
                }
            }
            // The caller appends "\company.mdb" directly to this string, so an empty result points
            // to the root-relative "\company.mdb".
            return databasePath;
        }

        /// <summary>
        /// Returns the value of the first DatabaseDir line in the ini, from whichever section comes
        /// first in the file. GetCustID uses that folder as the licence directory for the
        /// on-premise product.
        /// </summary>
        private string GetLicencePath()
        {

            string pathFromRegistry = "";
            string installPath = (string)Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Wow6432Node\\BRIROTEC Software", "InstallDir", null);
            if (installPath != null)
            {
                pathFromRegistry = installPath;
            }
            else
            {
                installPath = (string)Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\BRIROTEC Software", "InstallDir", null);
                if (installPath != null)
                {
                    pathFromRegistry = installPath;
                }
            }
            if (pathFromRegistry == "")
            {
                pathFromRegistry = "C:\\BRIROTEC";
            }
            //*********************************************************************
            string line;
            string databasePath = "";
            // if the file exists in the PC's install directory then read the file.
            if (File.Exists(pathFromRegistry + "\\brirotec.ini"))
            {
                using (var sr = new StreamReader(pathFromRegistry + "\\brirotec.ini"))
                {
                    // after reading a line verify it is blank or not. if it is blank the while condition will fail and exits from the while loop
                    while ((line = sr.ReadLine()) != null)
                    {
                        if (line.Contains("DatabaseDir"))
                        {
                            // to get the information about the only path we have to delete some thing from the left and some to the right
                            // to start at using the index of ( find = symbol.) and add 1 and substring the remaining.
                            databasePath = line.Substring(line.LastIndexOf('=') + 1, line.Length - line.LastIndexOf('=') - 1);

                            break;

                        }
                    }

                    sr.Close();
                }
            }
            return databasePath;
        }

        /// <summary>
        /// Reads the name of firm number 1 from FirmDetails in Platform.mdb. It returns "" when the
        /// row is missing, the value is NULL, or anything throws.
        /// </summary>
        public string GetCustName()
        {
            using (OleDbConnection oleConn = CreatePlatformDbConnection())
            {
                try
                {
                    // Get the firm name from the database
                    string selectQuery = @"SELECT name FROM FirmDetails where number = 1";
                    OleDbCommand command = new OleDbCommand(selectQuery, oleConn);

                    oleConn.Open();
                    // ExecuteScalar returns null when there is no row, and DBNull for a NULL
                    // column. The string cast throws on DBNull, which then lands in the catch and
                    // gives "".
                    string custName = (string)command.ExecuteScalar();

                    if (custName == null)
                        return "";

                    return custName;
                }
                catch { }
                return "";
            }
        }


        /// <summary>
        /// The pair set for the other product: the customer id, then six counts per tax year read
        /// from per-year folders and files. Unlike the on-premise set, its keys carry the bare
        /// two-digit year, as in "IndReturnsTaxYear_YY".
        /// </summary>
        public List<DataKeyValuePair> GetReturnForTaxYearDataForDRM()
        {

            List<DataKeyValuePair> pairs = new List<DataKeyValuePair>();
            lock (this)
            {
                try
                {
                    pairs.Add(new DataKeyValuePair { Key = "CustomerID", Value = GetCustID() });
                }
                catch { }
            }

            foreach (string taxYears in Get2RecentTaxYears())
            {
                try
                {
                    // GetRecords looks for a folder named by the prefix plus the year, such as
                    // "TaxYY", under the current directory.
                    pairs.Add(new DataKeyValuePair { Key = "IndReturnsTaxYear_" + taxYears, Value = GetRecords("Tax", taxYears).ToString() });
                }
                catch { }
                try
                {
                    pairs.Add(new DataKeyValuePair { Key = "PShipReturnsTaxYear_" + taxYears, Value = GetRecords("Ptx", taxYears).ToString() });
                }
                catch { }
                try
                {
                    pairs.Add(new DataKeyValuePair { Key = "TrustReturnsTaxYear_" + taxYears, Value = GetRecords("Ttr", taxYears).ToString() });
                }
                catch { }
                try
                {
                    pairs.Add(new DataKeyValuePair { Key = "CTReturnsTaxYear_" + taxYears, Value = GetRecords("Ctr", taxYears).ToString() });
                }
                catch { }
                try
                {
                    pairs.Add(new DataKeyValuePair { Key = "RepaymentClaimsforTaxYear_" + taxYears, Value = GetRecords("R40", taxYears).ToString() });
                }
                catch { }
                try
                {
                    pairs.Add(new DataKeyValuePair { Key = "P11DReturnsTaxYear_" + taxYears, Value = GetP11DRecordCount(taxYears).ToString() });
                }
                catch { }
            }
            return pairs;
        }

        /// <summary>
        /// Returns the two most recent tax years as two-digit strings, newest first, where each tax
        /// year starts on 1 April. Before 1 April of year N it returns N-1 and N-2. From 1 April
        /// on, it returns N and N-1.
        /// </summary>
        public string[] Get2RecentTaxYears()
        {
            List<string> taxYear = new List<string>(2);
            try
            {
                DateTime todayDate = DateTime.Today;
                DateTime cond = new DateTime(todayDate.Year, 4, 1);
                if (DateTime.Compare(todayDate, cond) < 0)
                {
                    taxYear.Add((todayDate.Year - 1).ToString().Substring(2));
                    taxYear.Add((todayDate.Year - 2).ToString().Substring(2));
                }
                else
                {
                    // Substring(2) drops the century from a four-digit year, keeping the last two
                    // digits.
                    taxYear.Add(todayDate.Year.ToString().Substring(2));
                    taxYear.Add((todayDate.Year - 1).ToString().Substring(2));
                }
            }
            catch { }

            return taxYear.ToArray();
        }

        /// <summary>
        /// Counts the lines of CLIENTID.txr in the folder named by the prefix plus the year, under
        /// the current directory. A missing file or a read error gives 0.
        /// </summary>
        private int GetRecords(string FName, string year)
        {
            int rCount = 0;
            try
            {
                if (File.Exists(Environment.CurrentDirectory + @"\" + FName + year + @"\CLIENTID.txr"))
                {
                    using (var sr = new StreamReader(Environment.CurrentDirectory + @"\" + FName + year + @"\CLIENTID.txr"))
                    {
                        // Every line counts, including blank ones, so the result is a line count
                        // and not a check on the content.
                        while ((sr.ReadLine()) != null)
                        {
                            rCount++;
                        }
                    }
                }
            }
            catch { }
            return rCount;
        }

        /// <summary>
        /// Counts the employer rows in the P11DB table of the year's client database. For the year
        /// "YY", the path is P11YY\dClientP11DYY.mdb under the current directory. A missing file or
        /// a query error returns 0.
        /// </summary>
        public int GetP11DRecordCount(string taxYear)
        {
            try
            {
                OleDbConnection oConn;
                string FName = Environment.CurrentDirectory + @"\P11" + taxYear + @"\dClientP11D" + taxYear + ".mdb";
                if (File.Exists(FName))
                {

                    oConn = new OleDbConnection(@"Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + FName);
                    // Get the P11DBEmployer from the database
                    string selectQuery = @"SELECT EmployerName FROM P11DB";
                    OleDbCommand command = new OleDbCommand(selectQuery, oConn);
                    OleDbDataAdapter adapt = new OleDbDataAdapter(command);
                    DataTable table = new DataTable("P11DBEmployer");
                    adapt.Fill(table);
                    return table.Rows.Count;

                }
            }
            catch { }
            return 0;
        }
        /// <summary>
        /// Prefers a non-empty CustId from the user config file. Otherwise it loads every licence
        /// key for the current product and returns the CustomerId of the key with the latest
        /// EndDate, or "" if there are none. Errors from loading the XML or reading directories
        /// propagate to the caller.
        /// </summary>
        public string GetCustID()
        {
            LicenceManager manager = new LicenceManager();
            List<IrisLicenseKey> keysList = new List<IrisLicenseKey>();

            string LicenseConfigFile = "brirotec_userconfig.xml";
            String[] downloadedLicenses;
            String matchedCustID = "";

            // Both config files are loaded by relative path, so they resolve against the current
            // directory.
            XDocument xdoc = XDocument.Load(LicenseConfigFile);
            // if the license not mached then dont return the cust id by just passing the custid.If the CustId in brirotec.xml matches our license then take the cust id.
            if (xdoc != null)
            {
                XElement custEle = xdoc.Element("config").Element("CustId");
                // Element("config") is not null-checked. A file without that root element throws
                // here, before the licence-file scan.
                if (custEle != null && xdoc.Element("config").Element("CustId").Value != "")
                {
                    matchedCustID = xdoc.Element("config").Element("CustId").Value;
                }
            }
            // A configured id short-circuits the lookup, so no licence files are read at all.
            if (matchedCustID.Length > 0)
            {
                return matchedCustID;
            }

            //Get last custid

            xdoc = XDocument.Load("brirotec_sysconfig.xml");
            //check product is  BRIROTEC Go (on-premise) or DRM software
            if (xdoc.Element("launcher").Element("product").Value.ToLower() == "drm")
            {
                manager.LicensePath = Environment.CurrentDirectory + "\\Licence Files\\";
                // Directory.GetFiles throws DirectoryNotFoundException if the folder is missing.
                // The doubled backslash that follows the path is accepted as a single separator by
                // Windows.
                downloadedLicenses = Directory.GetFiles(manager.LicensePath + "\\", "*.lic");
                // This is the same array, not a copy, so the loop below overwrites the full file
                // paths in place with the shortened codes.
                String[] licenseCodes = downloadedLicenses;

                for (int cnt = 0; cnt < downloadedLicenses.Count(); cnt++)
                {
                    // Each full path is cut down to a fixed-width slice near its end, and that
                    // slice is used as the licence code. Names shorter than the slice make
                    // Substring throw, which ends the whole method.
                    licenseCodes[cnt] = downloadedLicenses[cnt].Substring(downloadedLicenses[cnt].Length - 23);
                    licenseCodes[cnt] = licenseCodes[cnt].Substring(0, 19);
                }

                //only proceed if there are licenses to use.
                if (downloadedLicenses.Count() > 0)
                {
                    //now read through the keys and add them to our processing list.
                    foreach (String element in licenseCodes)
                    {
                        // skip active.lic file
                        if (element.Contains("active"))
                            continue;

                        IrisLicenseKey l = null;
                        // GetLicenceKey returns null for codes it cannot resolve, and those codes
                        // are skipped.
                        l = manager.GetLicenceKey(element);
                        if (l != null)
                        {
                            keysList.Add(l);
                        }
                    }
                }
            }
            else
            { //on-premise
                // The on-premise product looks for licences in the first DatabaseDir folder named
                // in the ini, rather than in a folder under the current directory.
                manager.LicensePath = GetLicencePath();
                downloadedLicenses = manager.GetAllDownloadedLicenses();
                //only proceed if there are licenses to use.
                if (downloadedLicenses.Count() > 0)
                {
                    //now read through the keys and add them to our processing list.
                    foreach (String element in downloadedLicenses)
                    {
                        IrisLicenseKey l = null;
                        l = manager.GetLicenceKey(element);
                        if (l != null)
                        {
                            keysList.Add(l);
                        }
                    }
                }
            }
            // OrderByDescending followed by FirstOrDefault picks the key with the latest EndDate.
            // When two keys share that date, the first one in list order is kept, and an empty
            // list gives null.
            IrisLicenseKey takeKey = keysList.OrderByDescending(o => o.EndDate).Take(1).FirstOrDefault();
            if (takeKey != null)
            {
                matchedCustID = takeKey.CustomerId;
            }
            else
            {
                matchedCustID = "";
            }
            return matchedCustID;
        }
    }
}
