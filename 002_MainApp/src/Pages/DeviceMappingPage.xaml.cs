/*
 * WPF page code-behind whose constructor only loads the page's XAML-defined content through
 * InitializeComponent.
 */
using System.Windows.Controls;

namespace MainApp.Pages
{
    public partial class DeviceMappingPage : Page
    {
        public DeviceMappingPage()
        {
            InitializeComponent();
        }
    }
}
