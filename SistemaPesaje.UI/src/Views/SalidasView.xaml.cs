/*
 * Code-behind for the Salidas screen. It builds a SalidasViewModel from repositories and a
 * service, turns the view model's events into message boxes and printed tickets, and passes scale
 * readings into it. The scale weight event is subscribed on Loaded and removed on Unloaded through
 * one stored handler, so repeated loads do not subscribe twice. Tickets are drawn with
 * System.Drawing printing, split across pages and printed once per configured copy. Each copy is
 * followed by a raw byte command sent to the same printer. A combo box lists scale ports,
 * preferring the configured one, and its selection or typed text is used when connecting the
 * scale.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO.Ports;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using SistemaPesaje.Application.Reports.Dtos;
using SistemaPesaje.Application.Services;
using SistemaPesaje.ViewModels.Salidas;
using SistemaPesaje.UI.Configuration;

namespace SistemaPesaje.UI.Views
{
    public partial class SalidasView : UserControl
    {
        /// <summary>
        /// Holds the subscribed scale handler. Null means nothing is subscribed, which lets Loaded
        /// and Unloaded subscribe and unsubscribe once each.
        /// </summary>
        private Action<decimal>? _onWeightHandler;

        public SalidasView()
        {
            InitializeComponent();

            // When rendered by the XAML designer, all repository, service and event wiring is
            // skipped and DataContext stays unset.
            if (System.ComponentModel.DesignerProperties.GetIsInDesignMode(this))
                return;

            var lotes = App.CreateLoteRepository();
            var salidas = App.CreateSalidasRepository();
            var salService = new SistemaPesaje.Application.Services.SalidasService(salidas);
            var taras = App.CreateTaraRepository();

            // The station id is read once here, so a later EstacionContext.Set does not reach this
            // view model.
            int estacionId = SistemaPesaje.UI.Context.EstacionContext.Actual.EstacionId;

            var vm = new SalidasViewModel(
                lotes,
                salService,
                taras,
                estacionId,
                () => App.LicenseStatus.CanCapture);

            vm.Notificar += msg => System.Windows.MessageBox.Show(msg, "Salidas", MessageBoxButton.OK, MessageBoxImage.Information);

            vm.TicketGenerado += t =>
            {
                // The current station name is set on the ticket before printing. The copy count
                // falls back to 1 when there is no Impresora section.
                t.Estacion = SistemaPesaje.UI.Context.EstacionContext.Actual.Nombre;
                ImprimirTicket(t, App.Settings.Impresora?.RezagaCopias ?? 1);
            };

            // An async event handler is not awaited by anything, so every exception is caught
            // inside and shown to the user.
            vm.ReimpresionSolicitada += async key =>
            {
                try
                {
                    var (salidaId, etapa) = key;
                    var ticket = await salService.ObtenerTicketAsync(salidaId, etapa);
                    if (ticket == null)
                    {
                        MessageBox.Show("No se encontró ticket para reimpresión.", "Reimprimir", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                    // A stored ticket that has no station name takes the current station's name.
                    if (string.IsNullOrWhiteSpace(ticket.Estacion))
                        ticket.Estacion = SistemaPesaje.UI.Context.EstacionContext.Actual.Nombre;

                    // Reprints use their own copy setting, separate from first prints.
                    ImprimirTicket(ticket, App.Settings.Impresora?.ReimpresionRezagaCopias ?? 1);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(
                        "Error al reimprimir:\n" + ex.Message,
                        "Reimprimir",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
            };

            DataContext = vm;

            // Ports are loaded here and again on every Loaded, so the list is refreshed each time
            // the view is shown.
            CargarPuertosBascula();
            Loaded += SalidasView_Loaded;
            Unloaded += SalidasView_Unloaded;
        }

        private void SalidasView_Loaded(object sender, RoutedEventArgs e)
        {
            CargarPuertosBascula();

            // Prevents a second subscription when Loaded fires again without an Unloaded in
            // between.
            if (_onWeightHandler is not null)
                return;

            var vm = (SalidasViewModel)DataContext;

            // Dispatcher.Invoke runs the update on the view's UI thread and blocks the raising
            // thread until it completes.
            _onWeightHandler = w => Dispatcher.Invoke(() => vm.SetPesoDesdeBascula(w));
            App.Bascula.WeightReceived += _onWeightHandler;
        }

        private void SalidasView_Unloaded(object sender, RoutedEventArgs e)
        {
            if (_onWeightHandler is null)
                return;

            // The exact delegate instance stored at subscription must be removed for the
            // unsubscribe to take effect.
            App.Bascula.WeightReceived -= _onWeightHandler;
            _onWeightHandler = null;
        }

        /// <summary>
        /// Fetches the active deletion causes, lets the user pick one, asks for confirmation and
        /// then deletes the clicked row's item. Each type guard returns silently. Being async void,
        /// it must catch every failure here, since none can reach a caller.
        /// </summary>
        private async void EliminarLinea_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (DataContext is not SalidasViewModel vm)
                    return;

                if (sender is not Button btn)
                    return;

                if (btn.DataContext is not SalidaItemVm item)
                    return;

                var causas = await vm.ObtenerCausasAsync();
                if (causas == null || causas.Count == 0)
                {
                    MessageBox.Show(
                        "No hay causas activas configuradas en la base de datos.",
                        "Eliminar",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                // Setting Owner keeps the modal dialog tied to the window that hosts this view.
                var dlg = new CausaBorradoDialog(causas)
                {
                    Owner = Window.GetWindow(this)
                };

                var ok = dlg.ShowDialog();
                // A cancelled dialog, or one closed with no cause selected, ends without deleting
                // anything.
                if (ok != true || dlg.CausaSeleccionada is null)
                    return;

                var confirm = MessageBox.Show(
     $"¿Deseas eliminar {item.Pallet} ({item.TipoSalida}) del lote {item.Lote}?\n\nCausa: {dlg.CausaSeleccionada.Nombre}",
     "Confirmar eliminación",
     MessageBoxButton.YesNo,
     MessageBoxImage.Question);

                if (confirm != MessageBoxResult.Yes)
                    return;

                await vm.EliminarLineaAntesDeGuardarAsync(item, dlg.CausaSeleccionada.CausaId);

                MessageBox.Show(
                    "La línea fue eliminada correctamente.",
                    "Eliminar",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Error al eliminar:\n" + ex.Message,
                    "Eliminar",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Prints the ticket copias times, with values below 1 raised to 1. It uses the configured
        /// printer, or the system default when no name is set. PrintPage is driven by paging state
        /// captured from this method.
        /// </summary>
        private void ImprimirTicket(SalidasTicketDto t, int copias)
        {
            var printerName = App.Settings.Impresora?.Nombre;
            copias = Math.Max(1, copias);

            var doc = new PrintDocument();
            // StandardPrintController prints without the status dialog that the default controller
            // shows.
            doc.PrintController = new StandardPrintController();

            if (!string.IsNullOrWhiteSpace(printerName))
                doc.PrinterSettings.PrinterName = printerName;

            // An unknown printer name makes IsValid false; the user is warned and nothing is
            // printed.
            if (!doc.PrinterSettings.IsValid)
            {
                MessageBox.Show(
                    "La impresora configurada no es válida: '" + doc.PrinterSettings.PrinterName + "'",
                    "Impresión",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return;
            }

            doc.DefaultPageSettings.Margins = new Margins(10, 10, 10, 10);

            // Rows are sorted by the first number in the pallet name, then by the name itself. For
            // example, "P10", "P2" and "X" get keys 10, 2 and int.MaxValue, giving the order P2,
            // P10, X. A null Detalle prints an empty table.
            var detalle = (t.Detalle ?? new List<SalidasTicketDetalleDto>())
                .OrderBy(d => ObtenerOrdenPallet(d.Pallet))
                .ThenBy(d => d.Pallet)
                .ToList();

            // These variables are captured by the PrintPage lambda and carry the paging position
            // from one page callback to the next.
            int detalleIndex = 0;
            bool primeraPagina = true;

            doc.PrintPage += (s, e) =>
            {
                var g = e.Graphics!;
                using var font = new Font("Consolas", 10);
                using var fontLote = new Font("Consolas", 26, System.Drawing.FontStyle.Bold);

                float x = e.MarginBounds.Left;
                float y = e.MarginBounds.Top;
                // Each text line advances by the font height plus 2 units of spacing.
                float line = font.GetHeight(g) + 2;

                float bottom = e.MarginBounds.Bottom;

                void WriteLine(string text)
                {
                    g.DrawString(text, font, Brushes.Black, x, y);
                    y += line;
                }

                // The lot is drawn in the large bold font, and y advances by that text's measured
                // height plus 6 rather than by the fixed line step.
                void WriteBigLote(string lote)
                {
                    WriteLine("LOTE:");
                    g.DrawString(lote, fontLote, Brushes.Black, x, y);

                    var size = g.MeasureString(lote, fontLote);
                    y += size.Height + 6;
                }

                if (primeraPagina)
                {
                    WriteLine("TICKET DE SALIDAS");
                    if (App.LicenseStatus.IsTrial)
                        WriteLine("VERSION DE PRUEBA");

                    WriteLine("----------------------------------------");
                    WriteLine("ESTACION : " + t.Estacion);
                    // The date shown is the moment of printing, so a reprint shows the reprint
                    // time.
                    WriteLine($"FECHA    : {DateTime.Now:dd/MM/yyyy HH:mm}");

                    WriteBigLote(t.Lote);

                    WriteLine("PROV     : " + t.ProveedorCodigo);
                    WriteLine("TIPO     : " + t.TipoSalidaTexto);
                    WriteLine("----------------------------------------");
                    WriteLine($"TARIMAS  : {t.Tarimas}");
                    WriteLine($"CAJAS    : {t.CajasTotal}");
                    WriteLine($"TARA KG  : {t.TaraKgTotal:N1}");
                    WriteLine($"KG SAL   : {t.KgSalida:N1}");
                    WriteLine("----------------------------------------");
                    WriteLine("DETALLE:");
                    WriteLine("");
                    WriteLine("PALLET   KG NETO   CAJAS   TARA   PROM");
                    WriteLine("----------------------------------------");
                }
                else
                {
                    // Continuation pages repeat only the lot, the type and the column header.
                    WriteLine("LOTE: " + t.Lote + "   (CONTINUACION)");
                    WriteLine("TIPO: " + t.TipoSalidaTexto);
                    WriteLine("PALLET   KG NETO   CAJAS   TARA   PROM");
                    WriteLine("----------------------------------------");
                }

                // Hard caps on rows per page: 28 on the first page, which carries the long header,
                // and 38 on later pages.
                int bodyLimit = primeraPagina ? 28 : 38;

                // If every remaining row fits in the space left, five lines are reserved for the
                // closing block. For example, with 12 lines free and 10 rows left, rows stop 5
                // lines early, so 7 print and 3 move to the next page.
                int remanente = detalle.Count - detalleIndex;
                float reserva = 0;
                var lineasDisponibles = (bottom - y) / line;
                if (remanente <= lineasDisponibles)
                    reserva = line * 5;

                int lineasEscritas = 0;
                while (detalleIndex < detalle.Count)
                {
                    if (lineasEscritas >= bodyLimit)
                        break;

                    if (y + line > bottom - reserva)
                        break;

                    var d = detalle[detalleIndex];
                    // Gives the average kg per box; zero boxes gives 0 instead of dividing by
                    // zero.
                    var prom = d.Cajas > 0 ? d.KgNeto / d.Cajas : 0m;

                    WriteLine(
                        $"{d.Pallet,-6} {d.KgNeto,8:N1} {d.Cajas,6} {d.TaraKg,7:N1} {prom,7:N2}");

                    detalleIndex++;
                    lineasEscritas++;
                }

                // If rows remain, a marker such as "-- CONTINUA (28/45) --" is written and another
                // page is requested, which will use the continuation header.
                if (detalleIndex < detalle.Count)
                {
                    WriteLine("");
                    WriteLine($"-- CONTINUA ({detalleIndex}/{detalle.Count}) --");
                    e.HasMorePages = true;
                    primeraPagina = false;
                    return;
                }

                WriteLine("----------------------------------------");
                WriteLine("FIRMA: ________________________________");
                WriteLine(".                                       ");
                WriteLine(".                                       ");

                e.HasMorePages = false;
            };

            // EndPrint fires after each Print call, so the bytes in cutCmd are sent once per copy
            // as a separate raw job. Any exception is swallowed so the ticket itself is not
            // reported as failed.
            doc.EndPrint += (s, e) =>
            {
                try
                {
                    var cutCmd = new byte[] { 0x1D, 0x56, 0x00 };
                    RawPrinterHelper.SendBytes(doc.PrinterSettings.PrinterName, cutCmd);
                }
                catch
                {
                }
            };

            try
            {
                for (int i = 0; i < copias; i++)
                {
                    // Paging state is reset so each copy starts at row 0 with the full first-page
                    // header.
                    detalleIndex = 0;
                    primeraPagina = true;
                    doc.Print();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error al imprimir: " + ex.Message, "Impresión", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            Helpers.LinkLauncher.Open(e.Uri);
            // Marks the event handled so WPF does not navigate on its own.
            e.Handled = true;
        }

        private void ConectarBascula_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The selected or typed port is passed; the returned text is shown as information
                // and any exception is shown as a warning.
                var msg = App.ConectarBasculaDesdeConfiguracion(ObtenerPuertoSeleccionado(), true);
                MessageBox.Show(msg, "Báscula", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Báscula", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void RefrescarPuertosBascula_Click(object sender, RoutedEventArgs e)
        {
            CargarPuertosBascula();
        }

        /// <summary>
        /// Fills the port list and selects the configured port, matched case-insensitively. A
        /// configured port that is not in the list is put in as text instead. With no configured
        /// port, the first port is chosen only if nothing is selected yet.
        /// </summary>
        private void CargarPuertosBascula()
        {
            // Returns without doing anything if the combo box is not available.
            if (BasculaPuertoComboBox is null)
                return;

            var puertos = App.ObtenerPuertosBascula();
            var puertoConfigurado = App.Settings.Bascula.Puerto?.Trim();

            BasculaPuertoComboBox.ItemsSource = puertos;

            if (!string.IsNullOrWhiteSpace(puertoConfigurado))
            {
                var existente = puertos.FirstOrDefault(p => string.Equals(p, puertoConfigurado, StringComparison.OrdinalIgnoreCase));
                if (existente is not null)
                    BasculaPuertoComboBox.SelectedItem = existente;
                else
                    BasculaPuertoComboBox.Text = puertoConfigurado;
            }
            else if (puertos.Count > 0 && BasculaPuertoComboBox.SelectedItem is null)
            {
                BasculaPuertoComboBox.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// The selected item takes precedence over typed text. Both are trimmed, and a blank value
        /// yields null.
        /// </summary>
        private string? ObtenerPuertoSeleccionado()
        {
            if (BasculaPuertoComboBox?.SelectedItem is string seleccionado && !string.IsNullOrWhiteSpace(seleccionado))
                return seleccionado.Trim();

            if (!string.IsNullOrWhiteSpace(BasculaPuertoComboBox?.Text))
                return BasculaPuertoComboBox.Text.Trim();

            return null;
        }

        /// <summary>
        /// Returns the first run of digits in the trimmed name as a number, so "PAL-07B" gives 7.
        /// Blank names, names with no digits and digit runs too large for int return int.MaxValue
        /// so they sort last.
        /// </summary>
        private static int ObtenerOrdenPallet(string? pallet)
        {
            if (string.IsNullOrWhiteSpace(pallet))
                return int.MaxValue;

            pallet = pallet.Trim();

            int start = 0;
            while (start < pallet.Length && !char.IsDigit(pallet[start]))
                start++;

            if (start >= pallet.Length)
                return int.MaxValue;

            var numeroTexto = new string(
                pallet.Skip(start).TakeWhile(char.IsDigit).ToArray());

            return int.TryParse(numeroTexto, out var valor) ? valor : int.MaxValue;
        }

        public Task RecargarTarasAsync()
        {
            // DataContext is unset in design mode, and then there is nothing to reload.
            if (DataContext is not SalidasViewModel vm)
                return Task.CompletedTask;

            return vm.CargarTarasAsync();
        }
    }
}
