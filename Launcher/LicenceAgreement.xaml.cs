/*
 * A window that shows the licence agreement text from a file in the working directory, and closes
 * itself with a warning when that file is missing.
 */
namespace Launcher
{
    using System;
    using System.IO;
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for LicenceAgreement.xaml
    /// </summary>
    public partial class LicenceAgreement : Window
    {
        public LicenceAgreement()
        {
            this.InitializeComponent();
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void Grid_Loaded_1(object sender, RoutedEventArgs e)
        {
            // DRM reads lic.txt and every other product code reads Licence.txt.
            // Common.GetProductType reloads the system XML here and throws if it cannot be loaded.
            string agreementfile = Common.GetProductType() == "DRM" ? Environment.CurrentDirectory + "\\lic.txt" : Environment.CurrentDirectory + "\\Licence.txt";
            if (File.Exists(agreementfile))
            {
                txtAgreement.Text = File.ReadAllText(agreementfile);
            }
            else
            {
                MessageBox.Show("Failed to locate Licence Agreement file!", "Licence error", MessageBoxButton.OK, MessageBoxImage.Warning);
                this.Close();
            }
        }
    }
}
