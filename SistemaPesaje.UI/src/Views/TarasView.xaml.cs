/*
 * Builds the catalog view model from five repositories and connects its events to the UI. Notices
 * become information boxes, and confirmation requests become Yes/No boxes whose answer is returned
 * as a bool. Catalog updates are forwarded to App.NotifyTarasChanged. In design mode this wiring
 * is skipped and DataContext stays unset.
 */
using System.Windows;
using System.Windows.Controls;
using SistemaPesaje.ViewModels.Taras;
using SistemaPesaje.UI.Context;


namespace SistemaPesaje.UI.Views
{
    public partial class TarasView : UserControl
    {
        public TarasView()
        {
            InitializeComponent();

            if (System.ComponentModel.DesignerProperties.GetIsInDesignMode(this))
                return;

            var taraRepo = App.CreateTaraRepository();
            var cajaRepo = App.CreateCajaRepository();
            var tipoRepo = App.CreateTipoMangoRepository();
            var clienteRepo = App.CreateClienteRepository();
            var causaRepo = App.CreateCausaBorradoRepository();

            var vm = new TarasViewModel(taraRepo, cajaRepo, tipoRepo, clienteRepo, causaRepo);

            vm.Notificar += msg => MessageBox.Show(msg, "Catalogos", MessageBoxButton.OK, MessageBoxImage.Information);
            vm.Confirmar += msg =>
                MessageBox.Show(msg, "Confirmar eliminacion", MessageBoxButton.YesNo, MessageBoxImage.Warning)
                == MessageBoxResult.Yes;

             vm.CatalogoActualizado += App.NotifyTarasChanged;
            DataContext = vm;
        }
        /// <summary>
        /// Opens the clicked link through LinkLauncher and marks the event handled so WPF does not
        /// navigate itself.
        /// </summary>
        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            SistemaPesaje.UI.Helpers.LinkLauncher.Open(e.Uri);
            e.Handled = true;
        }
    }
}
