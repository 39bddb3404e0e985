/*
 * Code-behind for the welcome/help window, whose one action closes it and can record that the
 * welcome screen should not show again.
 */
using System.Windows;
using Launcher.ViewModel;

namespace Launcher
{
    public partial class HTMLBroswerScreen : Window
    {
        public HTMLBroswerScreen()
        {
            this.InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // The choice is saved only when the checkbox is visible and ticked and the DataContext
            // is an HtmlBroswerModelView whose SystemConfiguation is set; the window closes in
            // every case.
            if (chkNoDisplay.Visibility == Visibility.Visible)
            {
                if (chkNoDisplay.IsChecked.Value)
                {
                    HtmlBroswerModelView broswerModelView = this.DataContext as HtmlBroswerModelView;
                    if (broswerModelView != null)
                    {
                        broswerModelView.SystemConfiguation.UpdateDisplayWelcomeScreen(false);
                    }
                }
            }
            this.Close();
        }
    }
}
