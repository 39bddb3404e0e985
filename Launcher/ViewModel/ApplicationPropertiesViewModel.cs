/*
 * Loads the launcher's user settings from BRIROTEC_userconfig.xml, exposes them as bindable properties
 * and writes them back on request. The constructor parses the file once. The folder list becomes
 * FolderListViewModel rows, and three optional boolean elements become properties, each with its
 * own default when the element is absent. Every folder row gets a delete command that finds the
 * row's position in the shared folder collection when it runs, and both adding and deleting set
 * FolderListChanged. SaveConfigFile rebuilds the whole document from the current property values
 * instead of editing the loaded one.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Xml.Linq;
using System.Windows.Forms;
using System.Linq;

namespace Launcher.ViewModel
{
    public class ApplicationPropertiesViewModel : ViewModelBase
    {
        /// <summary>
        /// The file name is relative, so both loading and saving resolve it against the process's
        /// current directory.
        /// </summary>
        const string ConfigXMLName = "BRIROTEC_userconfig.xml";
        const string RootElement = "config";

        ObservableCollection<FolderListViewModel> _folderList = new ObservableCollection<FolderListViewModel>();
        RelayCommand _addDirectoryCommand;
        /// <summary>
        /// Adding or deleting a folder sets this to true; nothing in this class clears it, so
        /// callers reset it through the property.
        /// </summary>
        bool _folderListChanged = false;
        bool _allowDashboardOpen = false;
        
        public ApplicationPropertiesViewModel()
        {
            try
            {
                // Several failures end up in the message box: a missing file, a root other than
                // config (Element returns null and the next access throws), or a value that
                // bool.Parse rejects. Properties not yet assigned then keep their field defaults.
                XDocument xdoc = XDocument.Load(ConfigXMLName);
                if (xdoc != null)
                {
                    _folderList = GetFolderList(xdoc);
                    if (xdoc.Element(RootElement).Elements("loadlinkinexternalbroswer").Any())
                    {
                        // bool.Parse accepts only "true" or "false", ignoring case and surrounding
                        // white space; any other value throws and stops the remaining settings
                        // from being read.
                        DisplayLinksInExternalBroswer = bool.Parse(xdoc.Element(RootElement).Element("loadlinkinexternalbroswer").Value);
                    }
                    else
                    {
                        DisplayLinksInExternalBroswer = false;
                    }
                    if (xdoc.Element(RootElement).Elements("allowdashboardopen").Any())
                    {
                        AllowDashboardOpen = bool.Parse(xdoc.Element(RootElement).Element("allowdashboardopen").Value);
                    }
                    else
                    {
                        AllowDashboardOpen = false;
                    }
                    if (xdoc.Element(RootElement).Elements("dashboardopenbydefault").Any())
                    {
                        DashboardOpenByDefault = bool.Parse(xdoc.Element(RootElement).Element("dashboardopenbydefault").Value);
                    }
                    else
                    {
                        // Unlike the other two flags, a missing element here means the dashboard
                        // opens by default.
                        DashboardOpenByDefault = true;
                    }

                    xdoc = null;
                }
            }
            catch (Exception e)
            {
                System.Windows.MessageBox.Show("Failed to initialise application properties\n"+e.Message
                             , "Start up error..."
                             , MessageBoxButton.OK
                             , MessageBoxImage.Error);  
            }
        }
        public string ProductIconPath { get; set; }

        public bool FolderListChanged
        {
            get { return _folderListChanged; }
            set { _folderListChanged = value;   }
        }

        public System.Windows.Input.ICommand AddNewDirectoryCommand
        {
            get
            {
                if (_addDirectoryCommand == null)
                    _addDirectoryCommand = new RelayCommand(param => this.AddNewDirectory());

                return _addDirectoryCommand;
            }
        }

        public ObservableCollection<FolderListViewModel> FolderList
        {
            get
            {
                return _folderList;
            }
        }

        /// <summary>
        /// Writes the full document to tmp.xml first and only then copies it over the config file,
        /// so a failure while building or saving leaves the existing config untouched; the
        /// temporary file is removed after the copy.
        /// </summary>
        public void SaveConfigFile()
        {
            string tempXMLFile = "tmp.xml";
            try
            {

                XDocument xdoc = new XDocument(
                new XDeclaration("1.0", "utf-8", "yes"),
                new XComment("Northwind application launcher configuration file"),
                new XElement(RootElement,
                    new XElement("loadlinkinexternalbroswer", DisplayLinksInExternalBroswer.ToString()),
                    new XElement("allowdashboardopen", AllowDashboardOpen.ToString()),
                    new XElement("dashboardopenbydefault", DashboardOpenByDefault.ToString()),
                    new XElement("MainScreenHeight", ""),
                    new XElement("MainScreenWidth", ""),
                    new XElement("MainScreenTop", ""),
                    new XElement("MainScreenLeft", ""),
                    new XElement("folderList",
                        from fld in _folderList
                        select new XElement("folder", fld.FolderPath)
                    )));

                xdoc.Save(tempXMLFile);
                File.Copy(tempXMLFile, ConfigXMLName, true);
                File.Delete(tempXMLFile);
            }    
            catch (Exception e)
            {
                System.Windows.MessageBox.Show("Failed to save application properties configuration file.\n" + e.Message
                              , "Save error..."
                              , MessageBoxButton.OK
                              , MessageBoxImage.Error);  
            } 
        }

        public bool DisplayLinksInExternalBroswer { get; set; }

        /// <summary>
        /// Only this setting raises PropertyChanged when set; the other two booleans are plain
        /// auto-properties, so bindings do not see changes made to them from code.
        /// </summary>
        public bool AllowDashboardOpen
        {
            get { return _allowDashboardOpen; }
            set { _allowDashboardOpen = value; OnPropertyChanged("AllowDashboardOpen"); }
        }

        public bool DashboardOpenByDefault { get; set; }


        /// <summary>
        /// IndexOf returns -1 when the row is no longer in the collection, and that index is
        /// ignored here, so running a stale delete command a second time does nothing.
        /// </summary>
        private void DeleteFolderFromList(int index)
        {
            if (index < 0)
                return;

            _folderList.RemoveAt(index);
            _folderListChanged = true;
        }

        private void AddNewDirectory()
        {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog())
            {
                dialog.ShowNewFolderButton = false;
                dialog.Description = "Select application root directory";
                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    FolderListViewModel folder = null;
                    // folder is declared before the command is built, so the lambda captures the
                    // variable and, when run, looks up this exact row by reference. Resolving the
                    // index at click time keeps it correct after earlier rows are removed: with
                    // rows A, B and C, deleting A and then clicking C's delete finds index 1, not
                    // 2.
                    folder = new FolderListViewModel(dialog.SelectedPath, new RelayCommand(param => DeleteFolderFromList(_folderList.IndexOf(folder))));
                    _folderList.Add(folder);
                    _folderListChanged = true;
                }
            }
        }

        /// <summary>
        /// Reads an optional hide element named with the product code under the root. An absent
        /// element is treated as "false", a value that bool.TryParse cannot read leaves hidden
        /// false, and a null document gives false, so only a readable true hides the product.
        /// </summary>
        private bool GetProductHiddenProperty(XDocument xdoc,string productCode)
        {
            bool hidden = false;

            if (xdoc != null)
            {
                string hideString = xdoc.Element(RootElement).Elements("hide"+productCode).Any() ?
                                                xdoc.Element(RootElement).Element("hide"+productCode).Value : "false";
                bool.TryParse(hideString,out hidden);
            }

            return hidden;
        }

        private ObservableCollection<FolderListViewModel> GetFolderList(XDocument xdoc)
        {
            ObservableCollection<FolderListViewModel> list = new ObservableCollection<FolderListViewModel>();
            
            if(xdoc != null)
            {
                // Descendants searches the whole document, so folder elements under any folderList
                // element at any depth are collected in document order; empty and duplicate paths
                // are kept as they are.
                List<string> folders = xdoc.Descendants("folderList")
                                            .SelectMany(lst => lst.Descendants("folder")
                                            , (lst, fld) => fld.Value).ToList();

                foreach (string fld in folders)
                {
                    FolderListViewModel folder = null;
                    // Captures the local list, which the constructor then stores as _folderList,
                    // so these delete commands and the ones made in AddNewDirectory act on the
                    // same collection.
                    folder = new FolderListViewModel(fld, new RelayCommand(param => DeleteFolderFromList(list.IndexOf(folder))));
                    list.Add(folder);
                }
            }

            return list;
        }

    }
}
