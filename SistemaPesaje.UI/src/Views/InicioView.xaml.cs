/*
 * Shows the start page and opens its hyperlinks through LinkLauncher, marking each navigation
 * handled.
 */
using System.Windows.Controls;
using System.Windows.Navigation;
using SistemaPesaje.UI.Helpers;

namespace SistemaPesaje.UI.Views
{
    public partial class InicioView : UserControl
    {
        public InicioView()
        {
            InitializeComponent();
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e) { LinkLauncher.Open(e.Uri); e.Handled = true; }
    }
}
