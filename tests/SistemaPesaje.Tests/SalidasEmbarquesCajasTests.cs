/*
 * Tests drive the rejects, shipment and box-delivery view models as a user would: they set
 * properties, fire commands through Pulsar and await Hasta with a condition on the view model's
 * asynchronous results before asserting. Results are read from the Notificar and TicketGenerado
 * events, so handlers are attached before the command that raises them. LoteAsync seeds the shared
 * starting state, and SalidasAsync, CargarLoteAsync and PesarAsync must run in that order for a
 * rejects capture. Failure cases drop a table through a raw Dapper connection so that the next
 * repository call fails.
 */
using System.Globalization;
using Dapper;
using SistemaPesaje.Application.Reports.Dtos;
using SistemaPesaje.Application.Services;
using SistemaPesaje.Data.Sqlite;
using SistemaPesaje.Data.Sqlite.Repositories;
using SistemaPesaje.Domain.Entities;
using SistemaPesaje.ViewModels.Cajas;
using SistemaPesaje.ViewModels.Embarques;
using SistemaPesaje.ViewModels.Salidas;
using Xunit;
using static SistemaPesaje.Tests.PesajeProveedoresCatalogosViewModelTests;

namespace SistemaPesaje.Tests;

/// <summary>
/// Rejects, shipments and box deliveries through their view models, built as the views
/// build them, over the SQLite demo repositories on a fresh demo database.
/// </summary>
public class SalidasEmbarquesCajasTests
{
    /// <summary>
    /// Suppliers P001 (Ana) and P002 (Beto); lot LT00001 of 1000 kg came in from P002 with 50 demo
    /// boxes (CajaId 1, 1.75 kg), which are the box stock.
    /// </summary>
    private static async Task<SqliteConnectionFactory> LoteAsync()
    {
        var f = await DemoDatabase.CreateAsync();
        var proveedores = new SqliteProveedorRepository(f);
        await proveedores.InsertarAsync(new Proveedor { CodigoProveedor = "P001", NombreCompleto = "Ana Lopez" });
        await proveedores.InsertarAsync(new Proveedor { CodigoProveedor = "P002", NombreCompleto = "Beto Ruiz" });
        // One pallet "1" of 1000 kg carrying 50 boxes of CajaId 1; the later checks of KgTotales
        // == 1000 and StockDisponible == 50 both rest on this entry.
        await new PesajeService(new SqlitePesajeRepository(f)).GuardarLoteAsync("LT00001", "P002", "Ataulfo", 1,
            [new PesajeDetalle { Pallet = "1", PesoKg = 1000m, CajasDetalle = { new() { CajaId = 1, Cantidad = 50 } } }]);
        return f;
    }

    private static async Task<SalidasViewModel> SalidasAsync(SqliteConnectionFactory f, int estacionId)
    {
        // estacionId is the station the capture is made from; the two-station test builds one view
        // model per station on the same database.
        var vm = new SalidasViewModel(new SqliteLoteRepository(f), new SalidasService(new SqliteSalidasRepository(f)),
            new SqliteTaraRepository(f), estacionId);
        // The constructor loads box types and pallet tares asynchronously, so PesarAsync's net
        // weight would lack its tare if the test went on before both were set.
        await Hasta(() => vm.TiposCaja.Count > 0 && vm.TarimaSeleccionada != null);
        return vm;
    }

    private static async Task CargarLoteAsync(SalidasViewModel vm)
    {
        vm.FolioLote = "LT00001";
        Pulsar(vm.BuscarCommand);
        // Waiting for KgTotales == 1000 as well as LoteCargado confirms that the loaded totals are
        // those of LT00001.
        await Hasta(() => vm.LoteCargado && vm.KgTotales == 1000m);
    }

    /// <summary>
    /// Tare is the 13.50 kg demo pallet plus the 1.75 kg demo box: 20 boxes on 200 kg give 151.5
    /// kg net.
    /// </summary>
    private static async Task PesarAsync(SalidasViewModel vm, int cajas, decimal bascula, decimal netoEsperado)
    {
        // The count taken before the add lets the wait detect exactly one new pallet, and
        // CajasRecibidas going back to 0 shows the form was reset after it.
        var antes = vm.Intermedia.Count;
        vm.CajasRecibidas = cajas;
        vm.SetPesoDesdeBascula(bascula);
        Assert.Equal(netoEsperado, vm.PesoNeto);
        Pulsar(vm.AgregarCommand);
        // The second pallet traces the same way: 10 × 1.75 + 13.50 = 31 kg tare, and 100 − 31 = 69
        // kg net.
        await Hasta(() => vm.Intermedia.Count == antes + 1 && vm.CajasRecibidas == 0);
    }

    [Fact]
    public async Task Rezaga_DosTarimasConCajaDelCatalogo_GuardaYEmiteTicket_LoteDesconocidoSeAvisa()
    {
        var vm = await SalidasAsync(await LoteAsync(), 1);
        var avisos = new List<string>();
        SalidasTicketDto? ticket = null;
        vm.Notificar += avisos.Add;
        vm.TicketGenerado += t => ticket = t;
        // What the screen last read of the figures computed from Intermedia.
        var anunciado = new Dictionary<string, object>();
        // The handler and the final assertions take the same lock, so recording and reading the
        // dictionary never overlap.
        vm.PropertyChanged += (_, e) =>
        {
            lock (anunciado)
            {
                if (e.PropertyName == nameof(vm.ExportacionKgTexto)) anunciado[e.PropertyName] = vm.ExportacionKgTexto;
                if (e.PropertyName == nameof(vm.TotalIntermedia)) anunciado[e.PropertyName] = vm.TotalIntermedia;
            }
        };
        // Only the demo box of 1.75 kg is in the box catalog.
        Assert.Equal([1.75m], vm.TiposCaja.Select(x => x.Kg));

        vm.FolioLote = "LT99999";
        // An unknown folio must raise the notice and leave no lot loaded.
        Pulsar(vm.BuscarCommand);
        await Hasta(() => avisos.Contains("No se encontró el lote."));
        Assert.False(vm.LoteCargado);

        await CargarLoteAsync(vm);
        await PesarAsync(vm, 20, 200m, 151.5m);
        await PesarAsync(vm, 10, 100m, 69m);
        // Pallets are numbered P1, P2 in the order they were added.
        Assert.Equal(["P1", "P2"], vm.Intermedia.Select(x => x.Pallet));
        Pulsar(vm.GuardarCommand);
        await Hasta(() => ticket != null);

        // Totals add both pallets: 151.5 + 69 = 220.5 kg out, 20 + 10 = 30 boxes, and 48.5 + 31 =
        // 79.5 kg tare. TipoSalida 1 matches the Rezaga1Guardada checked next.
        Assert.Equal(("LT00001", "P002", (byte)1, 2, 220.5m, 30, 79.5m),
            (ticket!.Lote, ticket.ProveedorCodigo, ticket.TipoSalida, ticket.Tarimas, ticket.KgSalida, ticket.CajasTotal, ticket.TaraKgTotal));
        // After the save the capture is emptied and the saved kilos are shown as rejection 1.
        await Hasta(() => vm.Rezaga1Guardada == 220.5m && vm.Intermedia.Count == 0 && avisos.Any(x => x.StartsWith("Rezaga 1 guardada")));
        lock (anunciado)
        {
            // The last value announced for each computed figure must equal its current value, so
            // the screen is not left showing figures from before Intermedia was cleared.
            Assert.Equal(vm.ExportacionKgTexto, anunciado[nameof(vm.ExportacionKgTexto)]);
            Assert.Equal(vm.TotalIntermedia, anunciado[nameof(vm.TotalIntermedia)]);
        }
    }

    /// <summary>
    /// A folio edited after its lot was loaded unloads the lot until it is searched, so
    /// no pallet goes to an unchecked folio with the old lot's totals.
    /// </summary>
    [Fact]
    public async Task Rezaga_FolioEditadoTrasCargar_DescargaElLote()
    {
        var vm = await SalidasAsync(await LoteAsync(), 1);
        await CargarLoteAsync(vm);
        // The new folio is typed but not searched, so even with boxes and a weight entered the lot
        // stays unloaded and adding is blocked.
        vm.FolioLote = "LT00002";
        vm.CajasRecibidas = 20;
        vm.SetPesoDesdeBascula(200m);

        Assert.Equal((false, 0m), (vm.LoteCargado, vm.KgTotales));
        Assert.False(vm.AgregarCommand.CanExecute(null));
    }

    /// <summary>
    /// A pallet whose draft cannot be stored (here its table is gone) is reported and
    /// not kept in the capture, where the final save would leave it out.
    /// </summary>
    [Fact]
    public async Task Rezaga_FallaElBorrador_LaTarimaNoQuedaEnCaptura()
    {
        var f = await LoteAsync();
        var vm = await SalidasAsync(f, 1);
        var avisos = new List<string>();
        vm.Notificar += avisos.Add;
        await CargarLoteAsync(vm);
        // With the draft detail table gone, the draft write that adding a pallet performs fails.
        using (var cn = f.Create()) cn.Execute("DROP TABLE SalidasBorradorDetalle;");

        vm.CajasRecibidas = 20;
        vm.SetPesoDesdeBascula(200m);
        Pulsar(vm.AgregarCommand);
        await Hasta(() => avisos.Any(x => x.StartsWith("Error al guardar")));
        Assert.Empty(vm.Intermedia);
        Assert.Equal(0m, vm.TotalIntermedia);
    }

    [Fact]
    public async Task Rezaga_TarimasDeDosEstaciones_UnSoloTicketConAmbas()
    {
        var f = await LoteAsync();
        // A second station is created so that its id can be passed to the second view model.
        var estacion2 = await new EstacionService(new SqliteEstacionRepository(f)).InicializarAsync("E2", "Bascula 2", "Patio");
        var tickets = new List<SalidasTicketDto>();
        var avisos = new List<string>();
        // Each pass uses its own view model on its own station, weighs one pallet of the same lot
        // and saves it.
        foreach (var (estacionId, cajas, bascula, neto) in new[] { (1, 20, 200m, 151.5m), (estacion2.EstacionId, 10, 100m, 69m) })
        {
            var vm = await SalidasAsync(f, estacionId);
            vm.TicketGenerado += tickets.Add;
            vm.Notificar += avisos.Add;
            await CargarLoteAsync(vm);
            await PesarAsync(vm, cajas, bascula, neto);
            var antes = tickets.Count;
            Pulsar(vm.GuardarCommand);
            await Hasta(() => tickets.Count == antes + 1);
        }

        Assert.DoesNotContain(avisos, x => x.StartsWith("Error"));
        // The second save's ticket covers both stations' pallets (2 pallets, 220.5 kg, 30 boxes)
        // and names the station that saved last.
        Assert.Equal((2, 220.5m, 30, "Bascula 2"), (tickets[1].Tarimas, tickets[1].KgSalida, tickets[1].CajasTotal, tickets[1].Estacion));
        // Reading the ticket back from the database must list both pallets in capture order.
        var reimpreso = (await new SalidasService(new SqliteSalidasRepository(f)).ObtenerTicketAsync("LT00001", 1))!;
        Assert.Equal(["P1", "P2"], reimpreso.Detalle.Select(x => x.Pallet));
    }

    [Fact]
    public async Task Embarque_TarimaDeLoteConRezaga_SeGuardaConCajaDelCatalogoYTicket_ExcesoSeRechaza()
    {
        var f = await LoteAsync();
        var salidas = new SalidasService(new SqliteSalidasRepository(f));
        // A single 300 kg pallet P1 is saved as a rejection of LT00001 straight through the
        // service, which gives the shipment screen 300 kg available.
        await salidas.GuardarBorradorAsync("LT00001", 1, 1, "P1", 300m, 0m, 300m, 0, 0m);
        await salidas.GuardarDefinitivoDesdeBorradorAsync("LT00001", 1, 1);

        var vm = new EmbarquesViewModel(new EmbarquesService(new SqliteEmbarquesRepository(f)), new SqliteTaraRepository(f),
            new SqliteClienteRepository(f), 1);
        var avisos = new List<string>();
        EmbarqueTicketDto? ticket = null;
        vm.Notificar += avisos.Add;
        vm.TicketGenerado += t => ticket = t;
        // Waits for the constructor's load: next shipment folio, the catalog box and the available
        // rejection kilos.
        await Hasta(() => vm.LoteEnvio == "R00001" && vm.CajaSeleccionada != null && vm.KgRezagaDisponible == 300m);
        Assert.Equal((1, 1.75m), (vm.CajaSeleccionada!.Id, vm.CajaSeleccionada.Kg));

        // 10 boxes on a 13.50 kg pallet: 400 kg gross is 369 kg net, more than the lot's 300 kg.
        vm.LotesOrigenTexto = "LT00001";
        vm.CajasRecibidas = 10;
        vm.SetPesoDesdeBascula(400m);
        Pulsar(vm.AgregarCommand);
        await Hasta(() => avisos.Any(x => x.StartsWith("La tarima excede la rezaga disponible")));
        Assert.Empty(vm.Intermedia);

        // Same 10 boxes: 231 − 13.50 − 17.5 = 200 kg net, within the 300 kg available.
        vm.SetPesoDesdeBascula(231m);
        Pulsar(vm.AgregarCommand);
        await Hasta(() => vm.Intermedia.Count == 1 && vm.CajasRecibidas == 0);
        Pulsar(vm.GuardarCommand);
        // Saving issues the ticket for R00001 and moves the next folio on to R00002.
        await Hasta(() => ticket != null && vm.LoteEnvio == "R00002");

        Assert.Equal(("R00001", "CLI-DEMO - Cliente Demo", 1, 200m, 10), (ticket!.Lote, ticket.Destino, ticket.Tarimas, ticket.KgNetos, ticket.CajasTotal));
        // 300 − 200 = 100 kg of rejection remain for later shipments.
        Assert.Equal(100m, vm.KgRezagaDisponible);
        // The shipment must have produced exactly one SalidaEmbarque box movement, for the 10
        // catalog boxes.
        var caja = Assert.Single(await new SqliteCajaRepository(f).ObtenerMovimientosAsync("", null), x => x.TipoMovimiento == "SalidaEmbarque");
        Assert.Equal((1, "Caja demo", 10), (caja.CajaId, caja.CajaNombre, caja.Cantidad));
    }

    /// <summary>
    /// In a comma-decimal culture a manual gross weight typed with a point is not read as
    /// grouping; a comma and the screen's own grouped text still read as before.
    /// </summary>
    [Fact]
    public async Task Embarque_PesoManualEnCulturaDeComa_NoSeMultiplica()
    {
        var f = await LoteAsync();
        var vm = new EmbarquesViewModel(new EmbarquesService(new SqliteEmbarquesRepository(f)), new SqliteTaraRepository(f),
            new SqliteClienteRepository(f), 1);
        await Hasta(() => vm.LoteEnvio == "R00001");
        vm.DestinoSeleccionado = vm.Destinos.Single(x => x.Nombre == "Deshidratacion");
        var cultura = CultureInfo.CurrentCulture;
        // es-ES uses a comma as its decimal separator and a point for grouping, which is the case
        // under test.
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("es-ES");
        try
        {
            // "537.5" must read as 537.5 and not 5375, while "1.234,5" is still read as a grouped
            // 1234.5.
            var leidos = new[] { "537.5", "537,25", "1.234,5" }.Select(texto => { vm.PesoBrutoTexto = texto; return vm.PesoBrutoEnVivo; });
            // Select is deferred; ToList runs it here, inside the try while es-ES is current, and
            // reads each value right after its text is set.
            Assert.Equal([537.5m, 537.25m, 1234.5m], leidos.ToList());
        }
        finally
        {
            // Restores the culture so other tests are not affected by es-ES.
            CultureInfo.CurrentCulture = cultura;
        }
    }

    private static async Task<EntregaCajasViewModel> EntregaCajasAsync(SqliteConnectionFactory f)
    {
        var vm = new EntregaCajasViewModel(new SqliteCajaRepository(f), new SqliteProveedorRepository(f), new SqliteClienteRepository(f), 1);
        // Waits for the catalogs and the first generated folio before any test acts.
        await Hasta(() => vm.CajaSeleccionada != null && vm.ClienteSeleccionado != null && vm.FolioEntrega != "");
        return vm;
    }

    [Fact]
    public async Task EntregaCajas_AProveedorBajaStockYSubeSuSaldo_RetornoDeClienteSubeStockSinTocarElSaldo()
    {
        var vm = await EntregaCajasAsync(await LoteAsync());
        var tickets = new List<CajaEntregaTicketDto>();
        vm.TicketGenerado += tickets.Add;
        vm.ProveedorSeleccionado = vm.Proveedores.Single(x => x.CodigoProveedor == "P001");
        // The 50 demo boxes from LoteAsync are the stock, and the first delivery folio is CE00001.
        await Hasta(() => vm.StockDisponible == 50 && vm.FolioEntrega == "CE00001");

        vm.Cantidad = 12;
        Pulsar(vm.RegistrarEntregaCommand);
        // A delivery to the supplier takes stock from 50 to 50 − 12 = 38, raises that supplier's
        // pending count to 12 and advances the folio.
        await Hasta(() => tickets.Count == 1 && vm.StockDisponible == 38 && vm.PendienteProveedor == 12 && vm.FolioEntrega == "CE00002");
        Assert.Equal(("CE00001", "P001", 12, 12), (tickets[0].Folio, tickets[0].CodigoProveedor, tickets[0].CajasEntregadas, tickets[0].InventarioConProveedor));

        // A return from a client adds to stock (38 + 5 = 43) but must leave the supplier's pending
        // 12 unchanged.
        vm.TipoMovimientoSeleccionado = vm.TiposMovimiento.Single(x => x.Clave == "EntradaRetornoCliente");
        vm.Cantidad = 5;
        Pulsar(vm.RegistrarEntregaCommand);
        await Hasta(() => tickets.Count == 2 && vm.StockDisponible == 43 && vm.FolioEntrega == "CE00003");
        Assert.Equal(12, vm.PendienteProveedor);
        Assert.Equal(("CE00002", "EntradaRetornoCliente", "Cliente Demo", "Obvato", 5),
            (tickets[1].Folio, tickets[1].Movimiento, tickets[1].ClienteNombre, tickets[1].CategoriaCaja, tickets[1].CajasEntregadas));
    }

    /// <summary>
    /// A catalog reload that fails (here the clients table is gone) is reported through
    /// Notificar, as the constructor's first load is.
    /// </summary>
    [Fact]
    public async Task EntregaCajas_FallaAlCargarCatalogos_SeAvisa()
    {
        var f = await LoteAsync();
        var vm = await EntregaCajasAsync(f);
        var avisos = new List<string>();
        vm.Notificar += avisos.Add;
        // Dropping Clientes makes the catalog reload fail, and the notice must name the table.
        using (var cn = f.Create()) cn.Execute("DROP TABLE Clientes;");

        Pulsar(vm.RefrescarCommand);
        await Hasta(() => avisos.Any(x => x.Contains("Clientes")));
    }

    /// <summary>
    /// The demo's default supplier choice is "Sin proveedor asociado" when it has no supplier.
    /// </summary>
    [Fact]
    public async Task EntregaCajas_SinProveedorListaSusMovimientos_YFolioManualNoSeRepite()
    {
        // A bare demo database is used, with no suppliers inserted.
        var vm = await EntregaCajasAsync(await DemoDatabase.CreateAsync());
        Assert.Equal("", vm.ProveedorSeleccionado!.CodigoProveedor);
        vm.TipoMovimientoSeleccionado = vm.TiposMovimiento.Single(x => x.Clave == "EntradaRetornoCliente");
        vm.FolioManual = true;
        // A manually typed folio is used for this movement.
        vm.FolioEntrega = "CE00007";
        vm.Cantidad = 4;
        Pulsar(vm.RegistrarEntregaCommand);
        // In manual mode the folio field is cleared after registering, and the movement appears
        // under the no-supplier choice.
        await Hasta(() => vm.Movimientos.Count == 1 && vm.FolioEntrega == "");
        Assert.Equal(("CE00007", 4), (vm.Movimientos[0].FolioLote, vm.Movimientos[0].Cantidad));

        // Switching back to automatic must give CE00008, after the manually used CE00007, so that
        // folio is not issued twice.
        vm.FolioAutomatico = true;
        await Hasta(() => vm.FolioEntrega != "");
        Assert.Equal("CE00008", vm.FolioEntrega);
    }
}
