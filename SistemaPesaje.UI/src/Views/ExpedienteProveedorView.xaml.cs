/*
 * Hosts the supplier-file report screen. ExpedienteProveedorViewModel is built on App.ReportesRepo
 * at construction, and again when settings are reapplied while the database is available. Each
 * rebuild first detaches this view's handlers from the previous instance, then attaches them to
 * the new one and sets it as DataContext. The view model's messages appear as information boxes,
 * and its PDF export request opens a save dialog before calling the view model's export and
 * reporting success or failure.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Microsoft.Win32;
using SistemaPesaje.UI.Helpers;
using SistemaPesaje.ViewModels.Expediente;

namespace SistemaPesaje.UI.Views
{
    public partial class ExpedienteProveedorView : UserControl
    {
        private ExpedienteProveedorViewModel? _viewModel;

        public ExpedienteProveedorView()
        {
            InitializeComponent();
            InicializarViewModel();
        }

        public void AplicarConfiguracionActual()
        {
            // Without a database the current view model is kept rather than rebuilt.
            if (!App.IsDatabaseAvailable)
                return;

            InicializarViewModel();
        }

        public Task RecargarFiltrosAsync()
        {
            return _viewModel is null
                ? Task.CompletedTask
                : _viewModel.CargarProveedoresAsync();
        }

        private void InicializarViewModel()
        {
            // Detaching stops a replaced view model from still opening dialogs through this view.
            if (_viewModel is not null)
            {
                _viewModel.Notificar -= MostrarMensaje;
                _viewModel.ExportarPdfSolicitado -= ExportarPdfSolicitado;
            }

            _viewModel = new ExpedienteProveedorViewModel(App.ReportesRepo);
            _viewModel.Notificar += MostrarMensaje;
            _viewModel.ExportarPdfSolicitado += ExportarPdfSolicitado;
            DataContext = _viewModel;
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            LinkLauncher.Open(e.Uri);
            e.Handled = true;
        }

        private static void MostrarMensaje(string mensaje)
        {
            MessageBox.Show(
                mensaje,
                "Expediente de proveedor",
                MessageBoxButton.OK,
                MessageBoxImage.Information
            );
        }

        /// <summary>
        /// Async void because it handles an event; ExportarPdfAsync catches export errors itself,
        /// so none escape here.
        /// </summary>
        private async void ExportarPdfSolicitado()
        {
            if (_viewModel is not null)
                await ExportarPdfAsync(_viewModel);
        }

        private static async Task ExportarPdfAsync(ExpedienteProveedorViewModel vm)
        {
            SaveFileDialog d = new()
            {
                Title = "Exportar expediente a PDF",
                Filter = "PDF (*.pdf)|*.pdf",
                FileName = $"ExpedienteProveedor_{DateTime.Now:yyyyMMdd_HHmm}.pdf",
                AddExtension = true,
                DefaultExt = ".pdf"
            };

            // ShowDialog returns a nullable bool; cancelling or closing the dialog returns without
            // exporting.
            if (d.ShowDialog() != true)
                return;

            try
            {
                await vm.ExportarPdfAsync(d.FileName);
                // The success message shows only after the export finishes without throwing.
                MessageBox.Show(
                    "El expediente se genero correctamente.",
                    "Expediente de proveedor",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information
                );
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "No fue posible exportar el expediente.\n\n" + ex.Message,
                    "Expediente de proveedor",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );
            }
        }
    }
}
