/*
 * Builds the shipment screen. The constructor wires an EmbarquesViewModel to its service and
 * repositories, then answers the view model's events by showing messages, feeding scale weight and
 * printing tickets. ImprimirTicket draws a ticket with System.Drawing printing: it sorts pallet
 * lines by the number inside the pallet code and spreads them across PrintPage calls, and
 * FormatearOrigenesTicket wraps each pallet's origin lots. Loaded and Unloaded attach and detach
 * one scale weight handler that moves readings onto the UI thread. The other handlers fill and
 * read the scale port combo box, delete a line once a cause is chosen and confirmed, and reload
 * catalogs on request.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using SistemaPesaje.UI.Configuration;
using SistemaPesaje.UI.Helpers;
using SistemaPesaje.ViewModels.Embarques;

namespace SistemaPesaje.UI.Views
{
    public partial class EmbarquesView : UserControl
    {
        /// <summary>
        /// Holds the scale subscription made in Loaded. A non-null value means it is attached,
        /// which stops repeated Loaded events from subscribing twice and lets Unloaded remove the
        /// same delegate.
        /// </summary>
        private Action<decimal>? _onWeightHandler;
        public EmbarquesView()
        {
            InitializeComponent();

            // In the designer nothing after InitializeComponent runs, so no repositories, view
            // model or scale ports are created and DataContext stays unset.
            if (DesignerProperties.GetIsInDesignMode(this))
                return;

            var embarquesRepo = App.CreateEmbarquesRepository();
            var embarquesService = new SistemaPesaje.Application.Services.EmbarquesService(embarquesRepo);

            var tarasRepo = App.CreateTaraRepository();
            var clienteRepo = App.CreateClienteRepository();

            // The station id is read once here for the view model, while ticket station names are
            // read from the same context again at print time.
            var estacionId = UI.Context.EstacionContext.Actual.EstacionId;

            // puedeCapturar is passed as a delegate, so the license check is evaluated each time
            // the view model calls it rather than fixed at construction.
            var vm = new EmbarquesViewModel(
                embarquesService,
                tarasRepo,
                clienteRepo,
                estacionId,
                puedeCapturar: () => App.LicenseStatus.CanCapture);

            vm.Notificar += msg => MessageBox.Show(msg, "Embarques", MessageBoxButton.OK, MessageBoxImage.Information);
            // With the scale disconnected the view model gets 0. When connected nothing is done
            // here, because readings arrive through the WeightReceived handler attached in Loaded.
            vm.SolicitarPesoAutomatico += () =>
            {
                if (!App.Bascula.IsConnected)
                    vm.SetPesoDesdeBascula(0m);
            };

            vm.TicketGenerado += ticket =>
            {
                // A freshly generated ticket always gets the current station name, replacing
                // whatever it carried.
                ticket.Estacion = UI.Context.EstacionContext.Actual.Nombre;

                // Copy counts come from printer settings, defaulting to 2 for new tickets and 1
                // for reprints; ImprimirTicket raises anything below 1 to 1.
                var copias = App.Settings.Impresora?.EmbarquesCopias ?? 2;
                ImprimirTicket(ticket, copias);
            };

            vm.ReimpresionSolicitada += async folio =>
            {
                try
                {
                    // Any exception from the folio lookup is caught below and shown, since nothing
                    // can observe it from this async event handler.
                    var ticket = await embarquesService.ObtenerTicketAsync(folio);

                    if (ticket is null)
                    {
                        MessageBox.Show(
                            $"No se encontro el embarque '{folio}' para reimpresion.",
                            "Reimprimir",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                        return;
                    }

                    // Unlike a new ticket, a stored station name is kept and only filled in when
                    // blank.
                    if (string.IsNullOrWhiteSpace(ticket.Estacion))
                        ticket.Estacion = UI.Context.EstacionContext.Actual.Nombre;

                    var copias = App.Settings.Impresora?.ReimpresionEmbarquesCopias ?? 1;
                    ImprimirTicket(ticket, copias);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(
                        "Error al reimprimir: " + ex.Message,
                        "Reimprimir",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
            };

            // DataContext is set before Loaded can run, because EmbarquesView_Loaded casts it to
            // the view model.
            DataContext = vm;
            CargarPuertosBascula();
            Loaded += EmbarquesView_Loaded;
            Unloaded += EmbarquesView_Unloaded;
        }

        /// <summary>
        /// Prints copias separate jobs of ticket t. All ticket values are copied into locals, with
        /// defaults for nulls, before printing starts, so PrintPage works from a null-safe
        /// snapshot; a null t prints empty fields and no pallets.
        /// </summary>
        private void ImprimirTicket(SistemaPesaje.Application.Reports.Dtos.EmbarqueTicketDto t, int copias)
        {
            var printerName = App.Settings.Impresora?.Nombre;
            copias = Math.Max(1, copias);

            try
            {
                var doc = new PrintDocument();
                doc.PrintController = new StandardPrintController();
                // Without a configured name the document keeps the default printer, and the
                // validity check below covers both cases.
                if (!string.IsNullOrWhiteSpace(printerName))
                    doc.PrinterSettings.PrinterName = printerName;

                if (!doc.PrinterSettings.IsValid)
                {
                    MessageBox.Show(
                        $"La impresora configurada no es válida: '{doc.PrinterSettings.PrinterName}'",
                        "Impresion",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                doc.DefaultPageSettings.Margins = new System.Drawing.Printing.Margins(10, 10, 10, 10);

                // Null detail lists and null entries become empty values. Pallets are ordered by
                // the first number in the code, then by the full code as text, and codes without
                // digits go last. Example: P10, X, P2 sort as P2, P10, X.
                var detalle = (t?.Detalle ?? new List<SistemaPesaje.Application.Reports.Dtos.EmbarqueTicketDetalleDto>())
                    .Select(d => new SistemaPesaje.Application.Reports.Dtos.EmbarqueTicketDetalleDto
                    {
                        Pallet = d?.Pallet ?? "",
                        LotesOrigenTexto = d?.LotesOrigenTexto ?? "",
                        KgNeto = d?.KgNeto ?? 0m,
                        Cajas = d?.Cajas ?? 0,
                        TaraKg = d?.TaraKg ?? 0m
                    })
                    .OrderBy(d => ParsePallet(d.Pallet))
                    .ThenBy(d => d.Pallet)
                    .ToList();

                string Estacion = t?.Estacion ?? "";
                string Lote = t?.Lote ?? "";
                string Cliente = t?.Destino ?? "";
                int Tarimas = t?.Tarimas ?? 0;
                int CajasTotal = t?.CajasTotal ?? 0;
                decimal TaraKgTotal = t?.TaraKgTotal ?? 0m;
                decimal KgNetos = t?.KgNetos ?? 0m;

                // The PrintPage lambda captures detalleIndex and pagina, so they persist between
                // pages of one job; the copies loop resets them before each Print so every copy
                // starts at the first pallet on page 1.
                int detalleIndex = 0;
                int pagina = 0;

                doc.PrintPage += (_, e) =>
                {
                    // Fonts are created and disposed on every page, and x and y restart at the
                    // top-left margin each time.
                    var g = e.Graphics!;
                    using var font = new Font("Consolas", 10f);
                    using var fontLote = new Font("Consolas", 24f, System.Drawing.FontStyle.Bold);

                    float x = e.MarginBounds.Left;
                    float y = e.MarginBounds.Top;
                    // line is the vertical step for ordinary text: the font height plus 2 units.
                    float line = font.GetHeight(g) + 2;

                    void Line(string text)
                    {
                        g.DrawString(text ?? string.Empty, font, Brushes.Black, x, y);
                        y += line;
                    }

                    // Writes the label on a normal line, then the lot in the large bold font,
                    // moving y down by its measured height plus 6 so the next line clears it.
                    void LoteGigante(string textoLote)
                    {
                        Line("LOTE ENVIO:");
                        var texto = textoLote ?? string.Empty;
                        g.DrawString(texto, fontLote, Brushes.Black, x, y);
                        var size = g.MeasureString(texto, fontLote);
                        y += size.Height + 6f;
                    }

                    // Counts pages within the current copy. Page 1 carries the full header with
                    // totals, and later pages carry a short header with the page number.
                    pagina++;

                    if (pagina == 1)
                    {
                        Line("CONTROL DE EMBARQUE");
                        if (App.LicenseStatus.IsTrial)
                            Line("VERSION DE PRUEBA");

                        Line("----------------------------------------");
                        Line($"ESTACION : {Estacion}");
                        Line($"FECHA    : {DateTime.Now:dd/MM/yyyy HH:mm}");
                        LoteGigante(Lote);
                        Line($"CLIENTE  : {Cliente}");
                        Line("----------------------------------------");
                        Line($"TARIMAS  : {Tarimas}");
                        Line($"CAJAS    : {CajasTotal}");
                        Line($"TARA KG  : {TaraKgTotal:N1}");
                        Line($"KG NETO  : {KgNetos:N1}");
                        Line("----------------------------------------");
                        Line("DETALLE TARIMAS:");
                        Line("");
                    }
                    else
                    {
                        Line("CONTROL DE EMBARQUE (CONT.)");
                        Line("----------------------------------------");
                        Line("LOTE ENVIO: " + Lote);
                        Line("CLIENTE   : " + Cliente);
                        Line($"PAGINA    : {pagina}");
                        Line("----------------------------------------");
                    }

                    // The column header repeats on every page.
                    Line("PALLET   KG NETO   CAJAS   TARA");
                    Line("----------------------------------------");

                    // The first page holds fewer pallets because its header is longer. Each pallet
                    // also takes extra lines for the pallet line, its origin lines and a blank
                    // line, so the actual height varies: a pallet whose lines would pass the bottom
                    // margin waits for the next page, unless the page has none yet.
                    int maxLineasPorPagina = pagina == 1 ? 14 : 17;
                    // Counts pallets, not text lines, so a page ends at the 14 or 17 pallet cap or
                    // at the margin check, whichever comes first.
                    int escritasEnPagina = 0;

                    while (detalleIndex < detalle.Count && escritasEnPagina < maxLineasPorPagina)
                    {
                        var lineasOrigen = FormatearOrigenesTicket(detalle[detalleIndex].LotesOrigenTexto).ToList();
                        // A pallet needs its own line, its origin lines and a blank line, which is
                        // Count + 2 steps. Example: two origin lines need 4 * line of room below
                        // y.
                        if (escritasEnPagina > 0 && y + (lineasOrigen.Count + 2) * line > e.MarginBounds.Bottom)
                            break;

                        // The index advances only after the fit check, so a pallet that was pushed
                        // back prints first on the next page.
                        var d = detalle[detalleIndex++];
                        escritasEnPagina++;

                        // Columns are padded to widths 6, 8, 6 and 7 for the monospaced font; a
                        // pallet code longer than 6 characters shifts the other columns right.
                        Line($"{(d.Pallet ?? ""),-6} {d.KgNeto,8:N1} {d.Cajas,6} {d.TaraKg,7:N1}");

                        foreach (var linea in lineasOrigen)
                            Line(linea);

                        Line("");
                    }

                    // Leaving pallets unprinted makes the printer raise another PrintPage. That
                    // page continues from detalleIndex with the short "(CONT.)" header, and the
                    // signature block appears only on the last page; a signature block that would
                    // pass the bottom margin also moves to a page of its own.
                    if (detalleIndex < detalle.Count || (escritasEnPagina > 0 && y + 6 * line > e.MarginBounds.Bottom))
                    {
                        e.HasMorePages = true;
                        return;
                    }

                    // The six lines written here match the 6 * line room tested above, and
                    // reaching this point ends the current copy's job.
                    Line("----------------------------------------");
                    Line("FIRMA: ________________________________");
                    Line(".                                       ");
                    Line(".                                       ");
                    Line("");
                    Line("");
                    e.HasMorePages = false;
                };

                // EndPrint runs at the end of each Print call, so every copy is followed by its
                // own raw byte send to the same printer by name. Exceptions from the send are
                // swallowed and never reach the error dialog below.
                doc.EndPrint += (_, __) =>
                {
                    try
                    {
                        byte[] cut = new byte[] { 0x1D, 0x56, 0x00 };
                        RawPrinterHelper.SendBytes(doc.PrinterSettings.PrinterName, cut, "Corte Ticket Embarque");
                    }
                    catch { }
                };

                // Each copy is a separate Print call on the same document, reusing its PrintPage
                // and EndPrint handlers.
                for (int i = 0; i < copias; i++)
                {
                    detalleIndex = 0;
                    pagina = 0;
                    doc.Print();
                }
            }
            catch (Exception ex)
            {
                // The message shows the whole exception text, not only its Message.
                MessageBox.Show(
                    "Error al imprimir: " + ex,
                    "Impresion",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Ports are reloaded on every Loaded, but the weight subscription is made only once, until
        /// Unloaded clears it.
        /// </summary>
        private void EmbarquesView_Loaded(object sender, RoutedEventArgs e)
        {
            CargarPuertosBascula();

            if (_onWeightHandler != null)
                return;

            var vm = (EmbarquesViewModel)DataContext;
            // Dispatcher.Invoke applies each reading on the UI thread, whatever thread raises
            // WeightReceived.
            _onWeightHandler = w =>
                Dispatcher.Invoke(() => vm.SetPesoDesdeBascula(w));
            App.Bascula.WeightReceived += _onWeightHandler;
        }

        private void EmbarquesView_Unloaded(object sender, RoutedEventArgs e)
        {
            if (_onWeightHandler != null)
            {
                // Detaching stops App.Bascula from holding this handler and its view model while
                // the view is unloaded; a later Loaded attaches a fresh one.
                App.Bascula.WeightReceived -= _onWeightHandler;
                _onWeightHandler = null;
            }
        }

        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            LinkLauncher.Open(e.Uri);
            // Marking the event handled stops the default navigation after the link has been
            // opened.
            e.Handled = true;
        }

        private void ConectarBascula_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Passes the port chosen or typed in the combo box, or null when both are blank.
                // Either the returned message or the exception message is shown.
                var mensaje = App.ConectarBasculaDesdeConfiguracion(ObtenerPuertoSeleccionado(), true);

                MessageBox.Show(mensaje, "Báscula", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Báscula", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void RefrescarPuertosBascula_Click(object sender, RoutedEventArgs e)
            => CargarPuertosBascula();

        /// <summary>
        /// Fills the port list and picks a selection. A configured port that matches an entry
        /// case-insensitively is selected, and one not in the list is shown as typed text. With no
        /// configured port, the first entry is chosen only if nothing is selected yet.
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
                var encontrado = puertos.FirstOrDefault(p =>
                    string.Equals(p, puertoConfigurado, StringComparison.OrdinalIgnoreCase));

                if (encontrado is not null)
                {
                    BasculaPuertoComboBox.SelectedItem = encontrado;
                    return;
                }

                // Shows the saved port as text even when it is not listed, so
                // ObtenerPuertoSeleccionado can still return it.
                BasculaPuertoComboBox.Text = puertoConfigurado;
                return;
            }

            if (puertos.Count > 0 && BasculaPuertoComboBox.SelectedItem is null)
                BasculaPuertoComboBox.SelectedIndex = 0;
        }

        /// <summary>
        /// A selected item takes precedence over typed text. Both are trimmed, and blank values
        /// give null.
        /// </summary>
        private string? ObtenerPuertoSeleccionado()
        {
            if (BasculaPuertoComboBox?.SelectedItem is string selected &&
                !string.IsNullOrWhiteSpace(selected))
            {
                return selected.Trim();
            }

            if (!string.IsNullOrWhiteSpace(BasculaPuertoComboBox?.Text))
                return BasculaPuertoComboBox!.Text.Trim();

            return null;
        }

        /// <summary>
        /// Loads active causes and warns and stops if there are none. Otherwise the user picks a
        /// cause in a dialog owned by this window and confirms pallet and cause, then the view
        /// model deletes the line with that cause id. Cancelling at any step leaves the line, and
        /// errors are shown because an async void handler cannot pass them on.
        /// </summary>
        private async void EliminarLinea_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (DataContext is not EmbarquesViewModel vm)
                    return;

                // The button's DataContext is the row item it sits in.
                if (sender is not FrameworkElement fe ||
                    fe.DataContext is not EmbarqueItemVm item)
                {
                    return;
                }

                var causas = await vm.ObtenerCausasAsync();

                if (causas is null || causas.Count == 0)
                {
                    MessageBox.Show(
                        "No hay causas activas configuradas en la base de datos.",
                        "Eliminar",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                var dialog = new CausaBorradoDialog(causas)
                {
                    Owner = Window.GetWindow(this)
                };

                var ok = dialog.ShowDialog();

                // Closing the dialog without a result or without a chosen cause cancels quietly.
                if (ok != true || dialog.CausaSeleccionada is null)
                    return;

                var confirmar = MessageBox.Show(
                    $"¿Deseas eliminar el pallet {item.Pallet} " +
                    $"del embarque {item.LoteEnvio}?\n\n" +
                    $"Causa: {dialog.CausaSeleccionada.Nombre}",
                    "Confirmar eliminación",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                if (confirmar != MessageBoxResult.Yes)
                    return;

                await vm.EliminarLineaAntesDeGuardarAsync(
                    item,
                    dialog.CausaSeleccionada.CausaId);

                MessageBox.Show(
                    "La línea fue eliminada correctamente.",
                    "Eliminar",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Error al eliminar la línea:\n" + ex.Message,
                    "Eliminar",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Loads taras, then destinations, one after the other, then refreshes the port list;
        /// without a view model nothing happens.
        /// </summary>
        public async Task RecargarCatalogosAsync()
        {
            if (DataContext is not EmbarquesViewModel vm)
                return;

            await vm.CargarTarasAsync();
            await vm.CargarDestinosAsync();
            CargarPuertosBascula();
        }

        /// <summary>
        /// Returns the view model's task so callers can await it, or an already completed task
        /// before DataContext is set.
        /// </summary>
        public Task RecargarTarasAsync()
        {
            if (DataContext is not EmbarquesViewModel vm)
                return Task.CompletedTask;
            return vm.CargarTarasAsync();
        }

        /// <summary>
        /// Returns, as a number, the first run of digits after any leading non-digits. Example:
        /// "P-012A3" gives 12. Blank codes, codes without digits and runs too large for int give
        /// int.MaxValue, so they sort after numbered pallets.
        /// </summary>
        private static int ParsePallet(string pallet)
        {
            if (string.IsNullOrWhiteSpace(pallet))
                return int.MaxValue;

            pallet = pallet.Trim();

            int i = 0;
            while (i < pallet.Length && !char.IsDigit(pallet[i]))
                i++;

            if (i >= pallet.Length)
                return int.MaxValue;

            var digitos = new string(pallet.Skip(i).TakeWhile(char.IsDigit).ToArray());
            return int.TryParse(digitos, out var n) ? n : int.MaxValue;
        }

        /// <summary>
        /// Turns a comma-separated list of origin lots into lines of at most 34 characters. The
        /// first line starts with "ORG: " and later ones with five spaces, and every lot but the
        /// last keeps its trailing comma. Example: lots A,B give the single line "ORG: A, B".
        /// </summary>
        private static IEnumerable<string> FormatearOrigenesTicket(string? origenes)
        {
            var valor = (origenes ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(valor))
                yield break;

            var lotes = valor
                .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                .Where(l => !string.IsNullOrWhiteSpace(l))
                .ToList();

            if (lotes.Count == 0)
                yield break;

            const int maxPorLinea = 34;
            var prefijo = "ORG: ";
            var corrido = prefijo;

            for (int i = 0; i < lotes.Count; i++)
            {
                var textoLote = i < lotes.Count - 1 ? $"{lotes[i]}," : lotes[i];
                var separador = corrido.Length == prefijo.Length ? "" : " ";
                var candidato = corrido + separador + textoLote;

                // A lot that would push the line past the limit starts a new indented line, unless
                // the line holds only its prefix. A single lot longer than the limit is still
                // emitted whole.
                if (candidato.Length > maxPorLinea && corrido.Length > prefijo.Length)
                {
                    yield return corrido;
                    // Continuation lines keep the same five-character width as "ORG: ", so the
                    // separator and break tests still compare against a length of 5.
                    prefijo = "     ";
                    corrido = prefijo + textoLote;
                    continue;
                }

                corrido = candidato;
            }

            // A non-empty lot list always leaves corrido longer than its prefix, so the last line
            // is always emitted here.
            if (!string.IsNullOrWhiteSpace(corrido))
                yield return corrido;
        }
    }
}
