/*
 * Code-behind for the product header control, which only loads its XAML markup.
 */
using System.Windows.Controls;

namespace Launcher.View
{
    /// <summary>
    /// Interaction logic for ProductHeaderView.xaml
    /// </summary>
    public partial class ProductHeaderView : UserControl
    {
        public ProductHeaderView()
        {
            InitializeComponent();
        }
    }
}
