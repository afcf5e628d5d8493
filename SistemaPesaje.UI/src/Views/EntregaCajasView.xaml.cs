/*
 * Records and prints empty-box movements. The view builds its view model from repository factories
 * on App, the current station id and a license check. It routes the view model's notifications to
 * message boxes, its registered movements to App's tara-change notification, and its generated
 * tickets to direct printing. Printing draws a fixed-width text ticket with System.Drawing on the
 * configured printer, or the system default when none is set. The layout depends on whether the
 * movement is a return from a client or a delivery to a provider, and raw bytes go to the printer
 * once the job ends.
 */
using System;
using System.Drawing.Printing;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using SistemaPesaje.Application.Interfaces;
using SistemaPesaje.Application.Reports.Dtos;
using SistemaPesaje.UI.Configuration;
using SistemaPesaje.UI.Context;
using SistemaPesaje.UI.Helpers;
using SistemaPesaje.ViewModels.Cajas;

namespace SistemaPesaje.UI.Views
{
    public partial class EntregaCajasView : UserControl
    {
        public EntregaCajasView()
        {
            InitializeComponent();
            // In the designer, construction stops here, before the App factories and
            // EstacionContext are touched, so DataContext stays null.
            if (System.ComponentModel.DesignerProperties.GetIsInDesignMode(this)) return;

            ICajaRepository cajaRepo = App.CreateCajaRepository();
            IProveedorRepository proveedorRepo = App.CreateProveedorRepository();
            IClienteRepository clienteRepo = App.CreateClienteRepository();

            // The license check is passed as a delegate, so App.LicenseStatus is read each time it
            // is invoked rather than fixed at construction.
            EntregaCajasViewModel vm = new(cajaRepo, proveedorRepo, clienteRepo, EstacionContext.Actual.EstacionId, () => App.LicenseStatus.CanCapture);
            vm.Notificar += msg => System.Windows.MessageBox.Show(msg, "Entrega de caja", MessageBoxButton.OK, MessageBoxImage.Information);
            vm.MovimientoRegistrado += App.NotifyTarasChanged;
            vm.TicketGenerado += ticket =>
            {
                // Tickets that arrive without a station name take the current station's name
                // before printing.
                if (string.IsNullOrWhiteSpace(ticket.Estacion))
                    ticket.Estacion = EstacionContext.Actual.Nombre;
                ImprimirTicketEntregaCaja(ticket);
            };
            DataContext = vm;
        }

        public Task RecargarCatalogosAsync()
        {
            // Returns an already completed task when there is no view model, for example in design
            // mode.
            return DataContext is not EntregaCajasViewModel vm ? Task.CompletedTask : vm.RecargarCatalogosAsync();
        }

        /// <summary>
        /// Marking the event handled keeps the default navigation from running as well as
        /// LinkLauncher.
        /// </summary>
        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e) { LinkLauncher.Open(e.Uri); e.Handled = true; }

        private void ImprimirTicketEntregaCaja(CajaEntregaTicketDto ticket)
        {
            var impresoraConfigurada = App.Settings.Impresora?.Nombre;
            using var pd = new PrintDocument();
            pd.PrintController = new StandardPrintController();

            // A blank configured name leaves PrinterSettings on the system default printer.
            if (!string.IsNullOrWhiteSpace(impresoraConfigurada))
                pd.PrinterSettings.PrinterName = impresoraConfigurada;

            // IsValid is false when the name matches no installed printer; the warning shows the
            // name that was tried, and nothing is printed.
            if (!pd.PrinterSettings.IsValid)
            {
                System.Windows.MessageBox.Show(
                    $"La impresora configurada no es valida: '{pd.PrinterSettings.PrinterName}'",
                    "Impresion",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning
                );
                return;
            }

            // Margins are in hundredths of an inch, so 10 is a tenth of an inch on each side.
            pd.DefaultPageSettings.Margins = new System.Drawing.Printing.Margins(10, 10, 10, 10);

            pd.PrintPage += (_, e) =>
            {
                var g = e.Graphics;
                using var font = new System.Drawing.Font("Consolas", 10);
                using var titleFont = new System.Drawing.Font("Consolas", 12, System.Drawing.FontStyle.Bold);

                float x = e.MarginBounds.Left;
                float y = e.MarginBounds.Top;
                // Body lines step by the font height plus 2 units of spacing.
                float line = font.GetHeight(g) + 2;

                // Captures x and y, so each call draws at the current y and then moves y down one
                // line; null text is drawn as an empty line.
                void WriteLine(string text)
                {
                    g.DrawString(text ?? string.Empty, font, System.Drawing.Brushes.Black, x, y);
                    y += line;
                }

                // A case-insensitive match on "EntradaRetornoCliente" selects the return layout;
                // any other value, including null, gets the delivery layout.
                bool retorno = string.Equals(ticket.Movimiento, "EntradaRetornoCliente", StringComparison.OrdinalIgnoreCase);

                g.DrawString(
                    retorno ? "ENTRADA DE CAJA RECUPERADA" : "ENTREGA DE CAJA VACIA",
                    titleFont,
                    System.Drawing.Brushes.Black,
                    x,
                    y
                );
                // The title advances by its own bold font height plus 4, not by the body line
                // height.
                y += titleFont.GetHeight(g) + 4;

                if (App.LicenseStatus.IsTrial)
                {
                    WriteLine("VERSION DE PRUEBA");
                }

                WriteLine("----------------------------------------");
                WriteLine($"FOLIO    : {ticket.Folio}");
                WriteLine($"ESTACION : {ticket.Estacion}");
                WriteLine($"FECHA    : {ticket.Fecha:dd/MM/yyyy HH:mm}");

                if (retorno)
                {
                    // A "CLIENTE  : " label is 11 characters, so 28 more keeps the line at 39,
                    // inside the 40-character rule width.
                    WriteLine($"CLIENTE  : {RecortarTicket(ticket.ClienteNombre, 28)}");
                }
                else
                {
                    WriteLine($"PROV     : {ticket.CodigoProveedor}");
                    // The provider name sits alone on its line, so it may use the full 40
                    // characters.
                    WriteLine($"{RecortarTicket(ticket.ProveedorNombre, 40)}");
                }

                WriteLine("----------------------------------------");
                WriteLine($"CAJA     : {RecortarTicket(ticket.CajaNombre, 28)}");
                WriteLine($"TIPO     : {ticket.CategoriaCaja}");
                WriteLine(retorno
                    ? $"RECUPERADAS: {ticket.CajasEntregadas:N0}"
                    : $"ENTREGADAS: {ticket.CajasEntregadas:N0}");

                // Provider inventory is printed only for deliveries, not for client returns.
                if (!retorno)
                {
                    WriteLine($"INV. CAJA CON PROV: {ticket.InventarioConProveedor:N0}");
                }

                if (!string.IsNullOrWhiteSpace(ticket.Observaciones))
                {
                    WriteLine("----------------------------------------");
                    WriteLine("OBS:");
                    WriteLine(RecortarTicket(ticket.Observaciones, 40));
                }

                WriteLine("----------------------------------------");
                WriteLine("FIRMA: ________________________________");
                // Two near-blank lines add paper below the signature line.
                WriteLine(".                                       ");
                WriteLine(".                                       ");

                // The whole ticket fits on one page; content past the page bottom is not carried
                // over.
                e.HasMorePages = false;
            };
            // After the job ends, the byte sequence goes to the same printer by name; any
            // exception is discarded, so it never reaches the print error message.
            pd.EndPrint += (_, __) =>
            {
                try
                {
                    var cut = new byte[] { 0x1D, 0x56, 0x00 };
                    RawPrinterHelper.SendBytes(pd.PrinterSettings.PrinterName, cut);
                }
                catch
                {
                }
            };
            try
            {
                pd.Print();
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(
                    "Error al imprimir ticket de entrega de caja: " + ex.Message,
                    "Impresion",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );
            }
        }

        /// <summary>
        /// Null becomes empty, then the text is trimmed and cut to max characters; for example, a
        /// 45-character name with max 40 keeps its first 40.
        /// </summary>
        private static string RecortarTicket(string text, int max)
        {
            var value = (text ?? "").Trim();
            return value.Length <= max ? value : value[..max];
        }
    }
}
