/*
 * Hosts the weighing screen: it builds a PesajeViewModel from repositories the App creates, turns
 * its events into message boxes and printed tickets, and feeds scale weights into it.
 * PesajeView_Loaded subscribes to App.Bascula.WeightReceived and PesajeView_Unloaded removes that
 * subscription, with _onWeightHandler as the shared state. Row buttons in the recent-lines grid
 * ask for a cause and a confirmation before the view model deletes or replaces a pallet.
 * ImprimirTicket lays out the ticket over as many pages as the pallet rows need.
 * AplicarConfiguracionActual rebuilds the view model only when the database connection string has
 * changed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Navigation;

using SistemaPesaje.Application.Services;
using SistemaPesaje.Application.Reports.Dtos;
using SistemaPesaje.UI.Configuration;
using SistemaPesaje.ViewModels.Pesaje;
using System.IO.Ports;
using SistemaPesaje.UI.Context;

namespace SistemaPesaje.UI.Views;

public partial class PesajeView : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Holds the scale subscription while the view is loaded; it is non-null exactly while
    /// subscribed, so PesajeView_Loaded and PesajeView_Unloaded can add and remove the same
    /// delegate.
    /// </summary>
    private Action<decimal>? _onWeightHandler;
    /// <summary>
    /// Connection string in use when the current view model was built, compared later by
    /// AplicarConfiguracionActual.
    /// </summary>
    private string _currentConnectionString = "";

    public PesajeView()
    {
        InitializeComponent();

        // The designer stops here, so it never touches App settings, repositories or the scale.
        if (DesignerProperties.GetIsInDesignMode(this))
            return;

        InicializarViewModel();
        CargarPuertosBascula();

        Loaded += PesajeView_Loaded;
        Unloaded += PesajeView_Unloaded;
    }

    /// <summary>
    /// Builds the repositories and view model, wires its events and makes it the DataContext. It
    /// runs again from AplicarConfiguracionActual, which replaces the whole view model.
    /// </summary>
    private void InicializarViewModel()
    {
        var proveedorRepo = App.CreateProveedorRepository();
        var pesajeRepo = App.CreatePesajeRepository();
        var pesajeService = new PesajeService(pesajeRepo);
        var taraRepo = App.CreateTaraRepository();
        var cajaRepo = App.CreateCajaRepository();
        var tipoMangoRepo = App.CreateTipoMangoRepository();
        int estacionId = EstacionContext.Actual.EstacionId;

        var vm = new PesajeViewModel(
            pesajeService,
            proveedorRepo,
            taraRepo,
            cajaRepo,
            tipoMangoRepo,
            estacionId,
            App.Settings.Captura?.PrefijoLote ?? "",
            () => App.LicenseStatus.CanCapture);

        vm.Notificar += msg => MessageBox.Show(msg, "Pesaje", MessageBoxButton.OK, MessageBoxImage.Information);
        vm.TicketGenerado += ticket =>
        {
            ticket.Estacion = EstacionContext.Actual.Nombre;
            // A new ticket prints PesajeCopias copies, or 2 when no printer section is configured.
            ImprimirTicket(ticket, App.Settings.Impresora?.PesajeCopias ?? 2);
        };

        // A reprint reloads the ticket by folio from the service instead of reusing the one
        // printed earlier; any exception is shown in full, inner exception included.
        vm.ReimpresionSolicitada += async folio =>
        {
            try
            {
                var ticket = await pesajeService.ObtenerTicketAsync(folio);
                if (ticket == null)
                {
                    MessageBox.Show($"No se encontró el lote '{folio}' para reimpresión.", "Reimprimir", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Stored tickets may have no station name, so the current station fills the gap.
                if (string.IsNullOrWhiteSpace(ticket.Estacion))
                    ticket.Estacion = EstacionContext.Actual.Nombre;

                // A reprint defaults to 1 copy, while a new ticket defaults to 2.
                ImprimirTicket(ticket, App.Settings.Impresora?.ReimpresionPesajeCopias ?? 1);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error al reimprimir:\n\n" + ex.ToString() + "\n\nInner:\n" + ex.InnerException,
                    "Reimprimir", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        };

        // Saved before DataContext is set, so AplicarConfiguracionActual compares against the
        // string this view model was built with.
        _currentConnectionString = App.Settings.Database.ConnectionString ?? "";
        DataContext = vm;
    }

    // ---------------------------
    // Handler para "Eliminar" (X) en la grilla de recientes
    // ---------------------------
    private async void EliminarLinea_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        try
        {
            if (DataContext is not PesajeViewModel vm) return;
            if (sender is not System.Windows.Controls.Button btn) return;

            // The clicked button's DataContext is the grid row, so the row's item is taken from
            // it.
            var item = btn.DataContext as PesajeItemVm;
            if (item is null) return;

            var causas = await vm.ObtenerCausasAsync();

            // Without active causes the dialog would have nothing to choose, so deletion stops
            // with a warning.
            if (causas == null || causas.Count == 0)
            {
                System.Windows.MessageBox.Show(
                    "No hay causas activas configuradas en la base de datos.",
                    "Eliminar",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
                return;
            }

            var dlg = new CausaBorradoDialog(causas)
            {
                Owner = System.Windows.Window.GetWindow(this)
            };

            var ok = dlg.ShowDialog() == true;

            // Cancelling the dialog or closing it without a selection aborts without deleting.
            if (!ok || dlg.CausaSeleccionada is null)
                return;

            var confirmar = System.Windows.MessageBox.Show(
                $"¿Deseas eliminar el pallet {item.Pallet} del lote {item.Lote}?\n\n" +
                $"Causa: {dlg.CausaSeleccionada.Nombre}",
                "Confirmar eliminación",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Question);

            if (confirmar != System.Windows.MessageBoxResult.Yes)
                return;

            // Only after both the cause dialog and the Yes/No confirmation does the view model
            // delete the line, using the chosen cause id.
            await vm.EliminarLineaAntesDeGuardarAsync(item, dlg.CausaSeleccionada.CausaId);

            System.Windows.MessageBox.Show(
                "La línea fue eliminada correctamente.",
                "Eliminar",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(
                "Error al eliminar la línea:\n" + ex.Message,
                "Eliminar",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Follows the same cause, dialog and confirmation flow as EliminarLinea_Click, but only
    /// prepares the pallet so the next weighing takes its place.
    /// </summary>
    private async void ReemplazarLinea_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        try
        {
            if (DataContext is not PesajeViewModel vm) return;
            if (sender is not System.Windows.Controls.Button btn) return;

            var item = btn.DataContext as PesajeItemVm;
            if (item is null) return;

            var causas = await vm.ObtenerCausasAsync();

            if (causas == null || causas.Count == 0)
            {
                MessageBox.Show(
                    "No hay causas activas configuradas en la base de datos.",
                    "Reemplazar",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            var dlg = new CausaBorradoDialog(causas)
            {
                Owner = Window.GetWindow(this)
            };

            var ok = dlg.ShowDialog() == true;
            if (!ok || dlg.CausaSeleccionada is null)
                return;

            var confirmar = MessageBox.Show(
                $"¿Deseas reemplazar el pallet {item.Pallet} del lote {item.Lote}?\n\n" +
                $"Causa: {dlg.CausaSeleccionada.Nombre}\n\n" +
                $"La siguiente pesada ocupará ese mismo pallet.",
                "Confirmar reemplazo",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (confirmar != MessageBoxResult.Yes)
                return;

            await vm.PrepararReemplazoAsync(item, dlg.CausaSeleccionada.CausaId);

            MessageBox.Show(
                $"El pallet {item.Pallet} quedó listo para reemplazo.",
                "Reemplazar",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "Error al preparar el reemplazo:\n" + ex.Message,
                "Reemplazar",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Imprime el ticket de pesaje utilizando la impresora configurada.
    /// </summary>
    private void ImprimirTicket(PesajeTicketDto t, int copias)
    {
       var printerName = App.Settings.Impresora?.Nombre;
        // A configured copy count of 0 or less still prints one copy.
        copias = Math.Max(1, copias);

        var doc = new System.Drawing.Printing.PrintDocument();

        // StandardPrintController prints without the status dialog that the default controller
        // shows.
        doc.PrintController =
            new System.Drawing.Printing.StandardPrintController();

        // A blank configured name leaves the system default printer in place.
        if (!string.IsNullOrWhiteSpace(printerName))
            doc.PrinterSettings.PrinterName = printerName;

        // An unknown printer name makes the settings invalid; nothing is printed, only a warning
        // naming the printer is shown.
        if (!doc.PrinterSettings.IsValid)
        {
            System.Windows.MessageBox.Show(
                "La impresora configurada no es válida: '" +
                doc.PrinterSettings.PrinterName + "'",
                "Impresión",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);
            return;
        }

        doc.DefaultPageSettings.Margins =
            new System.Drawing.Printing.Margins(10, 10, 10, 10);

        int idx = 0;               // pallets ya impresos
        bool primeraPagina = true; // controla header solo 1 vez

        // Every ticket field is reduced to a non-null value here, so page rendering needs no null
        // checks.
        var estacion = t?.Estacion ?? "";
        var lote = t?.Lote ?? "";
        var proveedorCodigo = t?.ProveedorCodigo ?? "";
        var tarimas = t?.Tarimas ?? 0;
        var cajasTotal = t?.CajasTotal ?? 0;
        var taraKgTotal = t?.TaraKgTotal ?? 0m;
        var kgNetos = t?.KgNetos ?? 0m;

        // Rows are copied with nulls replaced, then ordered by the first number in the pallet name
        // and then by the name itself. For example P2, P10, P1 print as P1, P2, P10, not in string
        // order.
        var detalle = (t?.Detalle ?? new List<PesajeTicketDetalleDto>())
            .Select(d => new PesajeTicketDetalleDto
            {
                Pallet = d?.Pallet ?? "",
                KgNeto = d?.KgNeto ?? 0m,
                Cajas = d?.Cajas ?? 0,
                TaraKg = d?.TaraKg ?? 0m
            })
            .OrderBy(d => ExtraerNumeroPallet(d.Pallet))
            .ThenBy(d => d.Pallet)
            .ToList();

        // Box types with zero received and zero initial and final inventory are left off the
        // ticket.
        var cajasInventario = (t?.CajasInventario ?? new List<CajaTicketResumenDto>())
            .Where(x => x.CajasRecibidas > 0 || x.InventarioInicialConProveedor > 0 || x.InventarioFinalConProveedor > 0)
            .ToList();

        // Runs once per page of each copy; e.HasMorePages decides whether it runs again for the
        // next page.
        doc.PrintPage += (s, e) =>
        {
            try
            {
                var g = e.Graphics;

                using var fontBody = new System.Drawing.Font("Consolas", 10);
                using var fontLote = new System.Drawing.Font("Consolas", 26, System.Drawing.FontStyle.Bold);

                float x = e.MarginBounds.Left;
                float y = e.MarginBounds.Top;
                float line = fontBody.GetHeight(g) + 2;

                void Write(string text)
                {
                    g.DrawString(text ?? string.Empty, fontBody, System.Drawing.Brushes.Black, x, y);
                    y += line;
                }

                // The lot number is drawn in the large font, so y advances by its measured height
                // plus 6 instead of one body line.
                void WriteLoteBig(string textoLote)
                {
                    Write("LOTE:");

                    string value = textoLote ?? string.Empty;

                    g.DrawString(
                        value,
                        fontLote,
                        System.Drawing.Brushes.Black,
                        x,
                        y);

                    var sizeLote = g.MeasureString(value, fontLote);
                    y += sizeLote.Height + 6;
                }

                // Header, totals and the box inventory are printed only on the first page of each
                // copy.
                if (primeraPagina)
                {
                    Write("CONTROL DE PESAJE");

                    // Trial licenses add an extra header line.
                    if (App.LicenseStatus.IsTrial)
                    {
                        Write("VERSION DE PRUEBA");
                    }

                    Write("----------------------------------------");
                    Write("ESTACION : " + estacion);
                    Write($"FECHA    : {DateTime.Now:dd/MM/yyyy HH:mm}");
                    WriteLoteBig(lote);
                    Write("PROV     : " + proveedorCodigo);
                    Write("----------------------------------------");
                    Write($"TARIMAS  : {tarimas}");
                    Write($"CAJAS    : {cajasTotal}");
                    Write("TARA KG  : " + taraKgTotal.ToString("N1"));
                    Write("KG NETO  : " + kgNetos.ToString("N1"));
                    Write("----------------------------------------");

                    if (cajasInventario.Count > 0)
                    {
                        Write("");
                        Write("INVENTARIO DE CAJAS:");

                        foreach (var caja in cajasInventario)
                        {
                            Write("CAJA     : " + RecortarTicket(caja.CajaNombre, 28));
                            Write($"INV. INICIAL CAJA: {caja.InventarioInicialConProveedor}");
                            Write($"CAJAS RECIBIDAS : {caja.CajasRecibidas}");
                            Write($"INV. FINAL PROV.: {caja.InventarioFinalConProveedor}");
                        }

                        Write("");
                    }

                    Write("----------------------------------------");
                    Write("DETALLE TARIMAS:");
                    Write("");
                    Write("PALLET   KG NETO   CAJAS   TARA");
                    Write("----------------------------------------");
                }
                // Estimates the body lines the inventory block took: blank line, title and closing
                // blank (3) plus four lines per box type. With 2 box types that is 11, so the
                // first page keeps 35 - 11 = 24 pallet rows.
                var extraInventarioLines = cajasInventario.Count > 0
    ? 3 + (cajasInventario.Count * 4)
    : 0;

// Never fewer than 5 rows; with 8 box types 35 - 35 = 0 is raised to 5. Later pages hold 45 rows.
var capacidadPrimeraPagina = Math.Max(5, 35 - extraInventarioLines);
var maxLinesThisPage = primeraPagina ? capacidadPrimeraPagina : 45;

                int printed = 0;
                while (idx < detalle.Count && printed < maxLinesThisPage)
                {
                    var d = detalle[idx];

                    string pallet = d.Pallet ?? "";
                    var kgNeto = d.KgNeto;
                    int cajas = d.Cajas;
                    var taraKg = d.TaraKg;

                    // Columns: pallet left-aligned in 6 characters, net kg in 8 with one decimal,
                    // boxes in 6, tare in 7 with one decimal.
                    Write($"{pallet,-6} {kgNeto,8:N1} {cajas,6} {taraKg,7:N1}");

                    idx++;
                    printed++;
                }

                // Si quedan pallets, otra hoja
                if (idx < detalle.Count)
                {
                    // Rows are left over, so the event is raised again for another page;
                    // primeraPagina is cleared so that page starts straight with rows.
                    e.HasMorePages = true;
                    primeraPagina = false;
                    return;
                }

                // Última página: firma/resumen final
                Write("----------------------------------------");
                // Signature lines go only on the last page, after every pallet row.
                Write("FIRMA: ________________________________");
                Write(".                                       ");
                Write(".                                       ");

                e.HasMorePages = false;
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(
                    "Error en PrintPage: " + ex,
                    "Impresión",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);

                // Any drawing error ends the job at the current page.
                e.HasMorePages = false;
            }
        };

        // After each print job ends, the bytes in cut are sent raw to the same printer; exceptions
        // there are ignored and never reach the caller.
        doc.EndPrint += (s, e) =>
        {
            try
            {
                byte[] cut = { 0x1D, 0x56, 0x00 };
                RawPrinterHelper.SendBytes(doc.PrinterSettings.PrinterName, cut);
            }
            catch { }
        };

        try
        {
            for (int i = 0; i < copias; i++)
            {
                // Without this reset, the second copy would start with idx at the end of the list
                // and no header, printing only the signature.
                idx = 0;
                primeraPagina = true;
                doc.Print();
            }
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(
                "Error al imprimir: " + ex,
                "Impresión",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Error);
        }
    }

    private void PesajeView_Loaded(object sender, RoutedEventArgs e)
    {
        CargarPuertosBascula();

        if (_onWeightHandler != null)
            return;

        // Created once and reused, so a second Loaded event does not subscribe twice.
        _onWeightHandler = w =>
        {
            // The weight is passed to the view model on the view's dispatcher thread, so the scale
            // event may be raised from another thread.
            Dispatcher.Invoke(() =>
            {
                if (DataContext is PesajeViewModel vm)
                    vm.SetPesoDesdeBascula(w);
            });
        };

        App.Bascula.WeightReceived += _onWeightHandler;
    }

    private void PesajeView_Unloaded(object sender, RoutedEventArgs e)
    {
        if (_onWeightHandler is null) return;
        App.Bascula.WeightReceived -= _onWeightHandler;
        // Cleared so the next Loaded creates and subscribes a new handler.
        _onWeightHandler = null;
    }

    private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        UI.Helpers.LinkLauncher.Open(e.Uri);
        e.Handled = true;
    }

    private void ConectarBascula_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var puertoSeleccionado = ObtenerPuertoSeleccionado();
            // The port chosen or typed in the combo box overrides the configured one; the result
            // message or the exception text is shown to the user.
            var mensaje = App.ConectarBasculaDesdeConfiguracion(puertoSeleccionado, true);
            MessageBox.Show(mensaje, "Báscula", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Báscula", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Trims the text and cuts it to at most max characters; null becomes an empty string.
    /// </summary>
    private static string RecortarTicket(string text, int max)
    {
        var value = (text ?? "").Trim();
        return value.Length <= max ? value : value[..max];
    }

    /// <summary>
    /// Returns the first run of digits in the pallet name as a number, e.g. "P12A" gives 12. Blank
    /// names, names without digits and digit runs too large for int give int.MaxValue, which sorts
    /// them last.
    /// </summary>
    private static int ExtraerNumeroPallet(string? pallet)
    {
        if (string.IsNullOrWhiteSpace(pallet))
            return int.MaxValue;

        pallet = pallet.Trim();

        int i = 0;
        while (i < pallet.Length && !char.IsDigit(pallet[i]))
            i++;

        if (i >= pallet.Length)
            return int.MaxValue;

        string digits = new string(pallet.Skip(i).TakeWhile(char.IsDigit).ToArray());

        return int.TryParse(digits, out var n) ? n : int.MaxValue;
    }

    private void RefrescarPuertosBascula_Click(object sender, RoutedEventArgs e)
    {
        CargarPuertosBascula();
    }

    /// <summary>
    /// Called from the constructor, on every Loaded and by the refresh button; the check for a null
    /// combo box covers calls before the control exists.
    /// </summary>
    private void CargarPuertosBascula()
    {
        if (BasculaPuertoComboBox is null)
            return;

        var puertos = App.ObtenerPuertosBascula();
        var puertoConfigurado = App.Settings.Bascula.Puerto?.Trim();

        BasculaPuertoComboBox.ItemsSource = puertos;

        if (!string.IsNullOrWhiteSpace(puertoConfigurado))
        {
            // The configured port is matched case-insensitively. If it is not among the detected
            // ports it is still shown as typed text, so ObtenerPuertoSeleccionado can return it.
            var encontrado = puertos.FirstOrDefault(p =>
                string.Equals(p, puertoConfigurado, StringComparison.OrdinalIgnoreCase));

            if (encontrado is not null)
                BasculaPuertoComboBox.SelectedItem = encontrado;
            else
                BasculaPuertoComboBox.Text = puertoConfigurado;

            // With a configured port the first-port default below is skipped.
            return;
        }

        if (puertos.Count > 0 && BasculaPuertoComboBox.SelectedItem is null)
            BasculaPuertoComboBox.SelectedIndex = 0;
    }

    /// <summary>
    /// Prefers the selected list item, then typed text, both trimmed; returns null when neither
    /// holds text.
    /// </summary>
    private string? ObtenerPuertoSeleccionado()
    {
        if (BasculaPuertoComboBox?.SelectedItem is string selected &&
            !string.IsNullOrWhiteSpace(selected))
        {
            return selected.Trim();
        }

        if (!string.IsNullOrWhiteSpace(BasculaPuertoComboBox?.Text))
            return BasculaPuertoComboBox.Text.Trim();

        return null;
    }

    public void AplicarConfiguracionActual()
    {
        var nuevaCadena = App.Settings.Database.ConnectionString ?? "";
        // Compared ordinally, so any character difference, including case, counts as a change.
        var cambioBaseDatos = !string.Equals(_currentConnectionString, nuevaCadena, StringComparison.Ordinal);

        if (cambioBaseDatos)
        {
            // A new database needs new repositories, so the whole view model and its event wiring
            // are rebuilt.
            InicializarViewModel();
        }
        else if (DataContext is PesajeViewModel vm)
        {
            // Same database: only the lot prefix is passed to the existing view model, which keeps
            // its state.
            vm.ActualizarConfiguracionAsync(App.Settings.Captura?.PrefijoLote ?? "");
        }

        CargarPuertosBascula();
    }
    //Taras
    public System.Threading.Tasks.Task RecargarTarasAsync()
    {
        if (DataContext is not PesajeViewModel vm)
            return System.Threading.Tasks.Task.CompletedTask;

        return vm.CargarTarasAsync();
    }

    public System.Threading.Tasks.Task RecargarProveedoresAsync()
    {
        if (DataContext is not PesajeViewModel vm)
            return System.Threading.Tasks.Task.CompletedTask;

        return vm.CargarProveedoresAsync();
    }
}
