/*
 * Dashboard control that owns an `InicioViewModel`. On its first load, it points the view model at
 * `App.ReportesRepo` when the database is available, or at null otherwise, along with the last
 * database error.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using SistemaPesaje.UI.Helpers;
using SistemaPesaje.ViewModels.Inicio;

namespace SistemaPesaje.UI.Views
{
    public partial class DashboardView : UserControl
    {
        private readonly InicioViewModel _viewModel = new InicioViewModel();

        public DashboardView()
        {
            InitializeComponent();
            DataContext = _viewModel;
            Loaded += DashboardView_Loaded;
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            LinkLauncher.Open(e.Uri);
            e.Handled = true;
        }

        /// <summary>
        /// This is `async void`, so callers cannot await it. It can be called again to re-apply the
        /// current database state.
        /// </summary>
        public async void AplicarConfiguracionActual()
        {
            await _viewModel.ActualizarOrigenAsync(
                App.IsDatabaseAvailable ? App.ReportesRepo : null,
                App.IsDatabaseAvailable,
                App.LastDatabaseError);
        }

        private void DashboardView_Loaded(object sender, RoutedEventArgs e)
        {
            // Unhooking here means the automatic refresh runs only on the first `Loaded`.
            Loaded -= DashboardView_Loaded;
            AplicarConfiguracionActual();
        }
    }
}
