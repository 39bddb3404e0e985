/*
 * Shows a retry prompt. After it closes, the caller reads tryAgain, which is true only if Try
 * again was pressed, so closing by the title bar counts as cancel.
 */
using System.Windows;


namespace Launcher
{
    /// <summary>
    /// Interaction logic for TryAgainMessageBox.xaml
    /// </summary>
    public partial class TryAgainMessageBox : Window
    {
        public bool tryAgain;
        public TryAgainMessageBox()
        {
            InitializeComponent();
        }
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.tryAgain = false;
            this.Close();
        }

        private void btnTryAgain_Click(object sender, RoutedEventArgs e)
        {
            this.Cursor = System.Windows.Input.Cursors.Wait;
            this.tryAgain = true;
            this.Close();
            
        }
    }
}
