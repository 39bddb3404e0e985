/*
 * Code-behind for the application properties window, which only builds the layout declared in its
 * XAML and keeps no state or event handling of its own.
 */
namespace Launcher
{
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for ApplicationPropertiesWindow.xaml
    /// </summary>
    public partial class ApplicationPropertiesWindow : Window
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ApplicationPropertiesWindow"/> class.
        /// </summary>
        public ApplicationPropertiesWindow()
        {
            this.InitializeComponent();
        }
    }
}
