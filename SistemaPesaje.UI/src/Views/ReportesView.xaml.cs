/*
 * Code-behind for a WPF reports view. The constructor binds it to a ReportesViewModel built from
 * App.ReportesRepo. Hyperlink clicks are handed to LinkLauncher. A single click handler serves
 * several export buttons: it picks the report from the button's Tag, checks that the view model
 * holds data for it, asks for a destination file and calls the matching export method. Every
 * outcome is shown in a message box.
 */
using SistemaPesaje.UI.Helpers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Microsoft.Win32;
using SistemaPesaje.ViewModels.Reportes;

namespace SistemaPesaje.UI.Views;

public partial class ReportesView : UserControl
{
    public Task RecargarFiltrosAsync()
    {
        // If the DataContext was cleared or replaced with another type, a completed task is
        // returned, so callers can always await without a null check.
        var vm = DataContext as ReportesViewModel;
        return vm is null ? Task.CompletedTask : vm.RecargarFiltrosAsync();
    }

    public ReportesView()
    {
        InitializeComponent();
        DataContext = new ReportesViewModel(App.ReportesRepo);
    }

    private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        LinkLauncher.Open(e.Uri);
        // Marking the routed event handled stops ancestor handlers from also processing the
        // navigation.
        e.Handled = true;
    }

    private async void ExportarExcelButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is not ReportesViewModel vm)
        {
            MessageBox.Show("Primero consulta información para exportar.", "Reportes", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var button = sender as FrameworkElement;
        // A missing sender or Tag falls back to "Proveedor". Matching is case-insensitive, so a
        // Tag of "cajas" selects the boxes report. An unrecognised Tag leaves every flag false and
        // also ends in the provider branch.
        var tipoReporte = button?.Tag?.ToString() ?? "Proveedor";
        var esSemanal = string.Equals(tipoReporte, "Semanal", StringComparison.OrdinalIgnoreCase);
        var esRezaga = string.Equals(tipoReporte, "Rezaga", StringComparison.OrdinalIgnoreCase);
        var esEmbarques = string.Equals(tipoReporte, "Embarques", StringComparison.OrdinalIgnoreCase);
        var esDetalleEmbarque = string.Equals(tipoReporte, "DetalleEmbarque", StringComparison.OrdinalIgnoreCase);
        var esCajas = string.Equals(tipoReporte, "Cajas", StringComparison.OrdinalIgnoreCase);

        // The checks run in the same order as the file-name and export chains below, so the
        // availability check, file name and export always refer to the same report.
        var hayDatos = esSemanal
            ? vm.TieneDatosSemanales
            : esRezaga
                ? vm.TieneDatosRezaga
                : esEmbarques
                    ? vm.TieneDatosEmbarques
                    : esDetalleEmbarque
                        ? vm.TieneDatosDetalleEmbarque
                        : esCajas
                            ? vm.TieneDatosSituacionCajas
                            : vm.TieneDatosProveedor;

        if (!hayDatos)
        {
            MessageBox.Show("Primero consulta información para exportar.", "Reportes", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The name is stamped only to the minute, so two exports of one report within the same
        // minute propose the same file name.
        var dialog = new SaveFileDialog
        {
            Title = "Exportar reportes a Excel",
            Filter = "Excel Workbook (*.xlsx)|*.xlsx",
            FileName = esSemanal
                ? $"ReporteSemanal_{DateTime.Now:yyyyMMdd_HHmm}.xlsx"
                : esRezaga
                    ? $"ReporteRezaga_{DateTime.Now:yyyyMMdd_HHmm}.xlsx"
                    : esEmbarques
                        ? $"ReporteEmbarques_{DateTime.Now:yyyyMMdd_HHmm}.xlsx"
                        : esDetalleEmbarque
                            ? $"DetalleEmbarque_{DateTime.Now:yyyyMMdd_HHmm}.xlsx"
                            : esCajas
                                ? $"ReporteCajas_{DateTime.Now:yyyyMMdd_HHmm}.xlsx"
                                : $"Reportes_{DateTime.Now:yyyyMMdd_HHmm}.xlsx",
            AddExtension = true,
            DefaultExt = ".xlsx"
        };

        // ShowDialog returns bool?, so both cancel (false) and null skip the export.
        if (dialog.ShowDialog() != true)
            return;

        // Because the handler is async void, this catch is the only place export failures reach
        // the user.
        try
        {
            if (esSemanal)
                await vm.ExportarExcelSemanalAsync(dialog.FileName);
            else if (esRezaga)
                await vm.ExportarExcelRezagaAsync(dialog.FileName);
            else if (esEmbarques)
                await vm.ExportarExcelEmbarquesAsync(dialog.FileName);
            else if (esDetalleEmbarque)
                await vm.ExportarExcelDetalleEmbarqueAsync(dialog.FileName);
            else if (esCajas)
                await vm.ExportarExcelSituacionCajasAsync(dialog.FileName);
            else
                await vm.ExportarExcelProveedorAsync(dialog.FileName);

            // Shown only after the awaited export finishes without throwing.
            MessageBox.Show("El archivo de Excel se generó correctamente.", "Reportes", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"No fue posible exportar el archivo.\n\n{ex.Message}", "Reportes", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
