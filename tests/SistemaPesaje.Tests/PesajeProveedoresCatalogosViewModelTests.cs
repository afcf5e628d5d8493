/*
 * Drives the weighing, supplier and catalog view models the way their views would, on a fresh demo
 * SQLite database each time. Commands start async work that cannot be awaited, so Hasta polls a
 * condition and Pulsar checks CanExecute before Execute, like a button. The weighing tests follow
 * one lot from captured pallets through the station draft to the saved ticket. The others cover
 * automatic supplier codes with confirmation before deletion, saving and retiring in each catalog,
 * decimal parsing by culture, the simulated scale and Excel export.
 */
using System.Globalization;
using System.Windows.Input;
using ClosedXML.Excel;
using Dapper;
using SistemaPesaje.Application.Reports.Dtos;
using SistemaPesaje.Application.Services;
using SistemaPesaje.Data.Sqlite;
using SistemaPesaje.Data.Sqlite.Repositories;
using SistemaPesaje.Domain.Entities;
using SistemaPesaje.ViewModels.Base;
using SistemaPesaje.ViewModels.Pesaje;
using SistemaPesaje.ViewModels.Proveedores;
using SistemaPesaje.ViewModels.Reportes;
using SistemaPesaje.ViewModels.Taras;
using Xunit;

namespace SistemaPesaje.Tests;

/// <summary>
/// Incoming weighing, suppliers and catalogs through their view models, built as the
/// views build them, over the SQLite demo repositories on a fresh demo database.
/// </summary>
public class PesajeProveedoresCatalogosViewModelTests
{
    /// <summary>
    /// The commands run async lambdas the caller cannot await, so the test waits for their effect.
    /// </summary>
    internal static async Task Hasta(Func<bool> condicion)
    {
        // Polls up to 200 times at 25 ms, about 5 s in all, then fails if the condition still does
        // not hold.
        for (var i = 0; i < 200 && !condicion(); i++) await Task.Delay(25);
        Assert.True(condicion());
    }

    /// <summary>
    /// Like a button: the command runs only when it is enabled.
    /// </summary>
    internal static void Pulsar(ICommand comando)
    {
        // A disabled command fails the test instead of being skipped.
        Assert.True(comando.CanExecute(null));
        comando.Execute(null);
    }

    /// <summary>
    /// Supplier P001 holds 30 demo boxes (CajaId 1, 1.75 kg) lent to it; the station is the demo
    /// one (1) with lot prefix "LT", as PesajeView creates the view model.
    /// </summary>
    private static async Task<(PesajeViewModel Vm, PesajeService Servicio, SqliteConnectionFactory F)> CrearPesajeAsync(Func<bool> puedeCapturar)
    {
        var f = await DemoDatabase.CreateAsync();
        var proveedores = new SqliteProveedorRepository(f);
        await proveedores.InsertarAsync(new Proveedor { CodigoProveedor = "P001", NombreCompleto = "Juan Perez" });
        // Thirty boxes of type 1 are lent to P001 before the view model loads.
        await new SqliteCajaRepository(f).RegistrarEntregaAsync("CE00001", "P001", 1, 30, 1, "");

        var servicio = new PesajeService(new SqlitePesajeRepository(f));
        // Station 1, lot prefix LT, and puedeCapturar, which the commands read again each time
        // they check whether they can run.
        var vm = new PesajeViewModel(servicio, proveedores, new SqliteTaraRepository(f), new SqliteCajaRepository(f),
            new SqliteTipoMangoRepository(f), 1, "LT", puedeCapturar);
        // Construction loads the lists in the background, so the test waits until supplier, box,
        // pallet and Ataulfo are picked by default.
        await Hasta(() => vm.ProveedorSeleccionado != null && vm.CajaSeleccionada != null
                          && vm.TarimaSeleccionada != null && vm.TipoMangoSeleccionado == "Ataulfo");
        vm.LoteAutomatico = true;
        // Turning on automatic numbering assigns the first lot folio, LT00001.
        await Hasta(() => vm.Lote == "LT00001");
        return (vm, servicio, f);
    }

    /// <summary>
    /// Tare is the 13.50 kg pallet plus 1.75 kg a box: 40 boxes on 537.50 kg give 454 kg net.
    /// </summary>
    private static async Task CapturarAsync(PesajeViewModel vm, int cajas, decimal bascula, decimal netoEsperado)
    {
        var antes = vm.Intermedia.Count;
        vm.CajasRecibidas = cajas;
        vm.SetPesoDesdeBascula(bascula);
        // The net weight is computed as soon as the scale reading arrives, before the line is
        // added.
        Assert.Equal(netoEsperado, vm.PesoNeto);
        Pulsar(vm.AgregarCommand);
        // Each added pallet appears as one more line in Intermedia.
        await Hasta(() => vm.Intermedia.Count == antes + 1);
    }

    [Fact]
    public async Task PesajeEntrada_DosTarimasUnaRetiradaConCausa_GuardaLoteYEmiteTicket()
    {
        var (vm, servicio, _) = await CrearPesajeAsync(() => true);
        PesajeTicketDto? ticket = null;
        vm.TicketGenerado += t => ticket = t;

        await CapturarAsync(vm, 40, 537.50m, 454m);
        // 400 - 13.50 - 20 × 1.75 = 351.5 kg net.
        await CapturarAsync(vm, 20, 400m, 351.5m);
        // Pallets are named in capture order.
        Assert.Equal(["P1", "P2"], vm.Intermedia.Select(x => x.Pallet));

        var causa = (await vm.ObtenerCausasAsync()).First();
        // Removing a line with a cause before saving returns true and also rewrites the station
        // draft, which keeps only P2.
        Assert.True(await vm.EliminarLineaAntesDeGuardarAsync(vm.Intermedia[0], causa.CausaId));
        Assert.Equal(["P2"], (await servicio.ObtenerUltimoBorradorAsync(1))!.Detalles.Select(x => x.Pallet));

        Pulsar(vm.GuardarCommand);
        await Hasta(() => ticket != null);

        // The ticket holds only the remaining pallet: 1 pallet, 351.5 kg, 20 boxes.
        Assert.Equal(("LT00001", "P001", 1, 351.5m, 20), (ticket!.Lote, ticket.ProveedorCodigo, ticket.Tarimas, ticket.KgNetos, ticket.CajasTotal));
        Assert.Equal(("P2", 351.5m), (ticket.Detalle.Single().Pallet, ticket.Detalle.Single().KgNeto));
        var cajas = ticket.CajasInventario.Single();
        // P001 had 30 boxes, returned 20 with the lot, and keeps 30 - 20 = 10.
        Assert.Equal((30, 20, 10), (cajas.InventarioInicialConProveedor, cajas.CajasRecibidas, cajas.InventarioConProveedor));

        var guardado = (await servicio.ObtenerTicketAsync("LT00001"))!;
        Assert.Equal((1, 351.5m), (guardado.Tarimas, guardado.KgNetos));
        // After the save the station has no draft left.
        Assert.Null(await servicio.ObtenerUltimoBorradorAsync(1));
        // The form then moves to LT00002 and clears its lines.
        await Hasta(() => vm.Lote == "LT00002" && vm.Intermedia.Count == 0);
    }

    [Fact]
    public async Task PesajeEntrada_SinCanCapture_NoSeAgregaNiGuarda()
    {
        var puede = true;
        var (vm, servicio, _) = await CrearPesajeAsync(() => puede);
        await CapturarAsync(vm, 40, 537.50m, 454m);

        // The closure is read again, so denying capture after construction disables both commands.
        puede = false;
        vm.CajasRecibidas = 10;
        vm.SetPesoDesdeBascula(300m);
        Assert.False(vm.AgregarCommand.CanExecute(null));
        Assert.False(vm.GuardarCommand.CanExecute(null));
        // Nothing was saved, even with a pallet already captured.
        Assert.Null(await servicio.ObtenerTicketAsync("LT00001"));
    }

    /// <summary>
    /// A lot number typed by hand and changed after the first pallet leaves no draft of
    /// the first number behind, so its pallets cannot be recovered and saved a second time.
    /// </summary>
    [Fact]
    public async Task PesajeEntrada_LoteManualCambiadoTrasCapturar_NoDejaBorradorDelLoteAnterior()
    {
        var (vm, servicio, _) = await CrearPesajeAsync(() => true);
        PesajeTicketDto? ticket = null;
        vm.TicketGenerado += t => ticket = t;
        vm.LoteManual = true;
        vm.Lote = "M-1";
        await CapturarAsync(vm, 40, 537.50m, 454m);
        // The lot number changes after the first pallet is already in the draft.
        vm.Lote = "M-2";
        Pulsar(vm.GuardarCommand);
        await Hasta(() => ticket != null);

        Assert.Equal("M-2", ticket!.Lote);
        // Station 1 holds no draft under either number.
        Assert.Null(await servicio.ObtenerUltimoBorradorAsync(1));
    }

    /// <summary>
    /// A draft write that fails (here its table is gone) is reported through Notificar.
    /// </summary>
    [Fact]
    public async Task PesajeEntrada_FallaElBorrador_SeAvisa()
    {
        var (vm, _, f) = await CrearPesajeAsync(() => true);
        var avisos = new List<string>();
        vm.Notificar += avisos.Add;
        // Dropping the draft table makes the next draft write fail.
        using (var cn = f.Create()) cn.Execute("DROP TABLE PesajeBorradorLote;");

        vm.CajasRecibidas = 40;
        vm.SetPesoDesdeBascula(537.50m);
        Pulsar(vm.AgregarCommand);
        // The notice names the table whose write failed.
        await Hasta(() => avisos.Any(x => x.Contains("PesajeBorradorLote")));
    }

    /// <summary>
    /// Left running, the simulated scale settles and raises StableWeight (in about 5 s).
    /// </summary>
    [Fact]
    public async Task BasculaSimulada_LlegaAPesoEstable()
    {
        var bascula = new SimulatedWeightSource();
        var estable = new TaskCompletionSource<decimal>();
        bascula.StableWeight += w => estable.TrySetResult(w);
        bascula.Start();
        try
        {
            // Passes if StableWeight fires before a 60 s timeout.
            Assert.Same(estable.Task, await Task.WhenAny(estable.Task, Task.Delay(TimeSpan.FromSeconds(60))));
        }
        finally
        {
            // Stop runs in finally, so the scale is halted even when the wait fails.
            bascula.Stop();
        }
    }

    [Fact]
    public async Task Proveedores_NuevoConCodigoAutomatico_SeGuardaYSoloSeEliminaAlConfirmar()
    {
        var f = await DemoDatabase.CreateAsync();
        var repo = new SqliteProveedorRepository(f);
        await repo.InsertarAsync(new Proveedor { CodigoProveedor = "AG00007", NombreCompleto = "Ana Gomez" });
        // AG is the prefix for automatic supplier codes, and AG00007 already exists.
        var vm = new ProveedoresViewModel(repo, "AG");
        var respuesta = false;
        var preguntas = 0;
        // Each confirmation question is counted and answered with the current value of respuesta.
        vm.Confirmar += _ => { preguntas++; return respuesta; };
        await Hasta(() => vm.Lista.Count == 1);

        vm.CodigoProveedorAutomatico = true;
        // After AG00007 the automatic code is AG00008.
        await Hasta(() => vm.Form.CodigoProveedor == "AG00008");
        // Spaces around the name are dropped on save.
        vm.Form.NombreCompleto = " Huerta Sur ";
        Pulsar(vm.GuardarCommand);
        await Hasta(() => vm.Lista.Any(x => x.CodigoProveedor == "AG00008" && x.NombreCompleto == "Huerta Sur"));
        // After saving, the form is ready with the following code, AG00009.
        Assert.Equal("AG00009", vm.Form.CodigoProveedor);

        vm.Seleccionado = vm.Lista.Single(x => x.CodigoProveedor == "AG00008");
        Pulsar(vm.EliminarCommand);
        // Declining the question keeps the supplier in the database.
        Assert.Equal(1, preguntas);
        Assert.Contains(await repo.ObtenerTodosAsync(), x => x.CodigoProveedor == "AG00008");

        respuesta = true;
        Pulsar(vm.EliminarCommand);
        await Hasta(() => vm.Lista.All(x => x.CodigoProveedor != "AG00008"));
        // Confirming asks once more and removes the supplier from both the list and the database.
        Assert.Equal(2, preguntas);
        Assert.DoesNotContain(await repo.ObtenerTodosAsync(), x => x.CodigoProveedor == "AG00008");
    }

    /// <summary>
    /// Groups the per-catalog steps, so one theory body can fill, save, find an active row, select
    /// it and retire it in any of the five catalogs.
    /// </summary>
    private sealed record Catalogo(Action Llenar, RelayCommand Guardar, RelayCommand Eliminar, Func<object?> BuscarActivo, Action<object> Seleccionar);

    [Theory]
    [InlineData("Tarima")]
    [InlineData("Caja")]
    [InlineData("TipoMango")]
    [InlineData("Cliente")]
    [InlineData("Causa")]
    public async Task Catalogos_SeGuardaListaYDaDeBajaPorSuFormulario(string nombre)
    {
        var f = await DemoDatabase.CreateAsync();
        var vm = new TarasViewModel(new SqliteTaraRepository(f), new SqliteCajaRepository(f), new SqliteTipoMangoRepository(f),
            new SqliteClienteRepository(f), new SqliteCausaBorradoRepository(f));
        // Every delete question is answered yes.
        vm.Confirmar += _ => true;
        // The causes list filling is taken as the sign that the view model finished loading.
        await Hasta(() => vm.ListaCausasBorrado.Count > 0);

        // Names are typed with spaces around them: the view model saves them trimmed.
        var c = nombre switch
        {
            "Tarima" => new Catalogo(() => { vm.Form.Nombre = " Tarima plastico "; vm.PesoKgTexto = "18.5"; },
                vm.GuardarCommand, vm.EliminarCommand,
                () => vm.Lista.FirstOrDefault(x => x.Nombre == "Tarima plastico" && x.PesoKg == 18.5m && x.Activa),
                x => vm.Seleccionado = (TaraCatalogo)x),
            "Caja" => new Catalogo(() => { vm.CajaForm.Nombre = " Caja chica "; vm.CajaTamanoKgTexto = "10"; vm.CajaPesoKgTexto = "1.2"; },
                vm.GuardarCajaCommand, vm.EliminarCajaCommand,
                () => vm.ListaCajas.FirstOrDefault(x => x.Nombre == "Caja chica" && x.TamanoKg == 10m && x.PesoKg == 1.2m && x.Activa),
                x => vm.CajaSeleccionada = (CajaCatalogo)x),
            "TipoMango" => new Catalogo(() => vm.TipoMangoForm.Nombre = " Kent ",
                vm.GuardarTipoMangoCommand, vm.EliminarTipoMangoCommand,
                () => vm.ListaTiposMango.FirstOrDefault(x => x.Nombre == "Kent" && x.Activa),
                x => vm.TipoMangoSeleccionado = (TipoMangoCatalogo)x),
            "Cliente" => new Catalogo(() => { vm.ClienteForm.ClaveCliente = " CLI-9 "; vm.ClienteForm.NombreCliente = "Frutas del Norte"; },
                vm.GuardarClienteCommand, vm.EliminarClienteCommand,
                () => vm.ListaClientes.FirstOrDefault(x => x.ClaveCliente == "CLI-9" && x.NombreCliente == "Frutas del Norte" && x.Activa),
                x => vm.ClienteSeleccionado = (ClienteCatalogo)x),
            _ => new Catalogo(() => { vm.CausaForm.Nombre = " Peso erroneo "; vm.CausaForm.Orden = 2; },
                vm.GuardarCausaCommand, vm.EliminarCausaCommand,
                () => vm.ListaCausasBorrado.FirstOrDefault(x => x.Nombre == "Peso erroneo" && x.Orden == 2 && x.Activa),
                x => vm.CausaSeleccionada = (CausaBorradoCatalogo)x)
        };

        // Typing in the form must tell the Save button to re-check itself.
        var avisos = 0;
        c.Guardar.CanExecuteChanged += (_, _) => avisos++;
        c.Llenar();
        Assert.True(avisos > 0);

        Pulsar(c.Guardar);
        // The saved row appears active, with its name trimmed and its numbers parsed.
        await Hasta(() => c.BuscarActivo() != null);

        c.Seleccionar(c.BuscarActivo()!);
        Pulsar(c.Eliminar);
        // BuscarActivo looks only at active rows, so delete passes whether the row is removed or
        // marked inactive.
        await Hasta(() => c.BuscarActivo() == null);
    }

    /// <summary>
    /// In a comma-decimal culture "1,5" is 1.5 kg, and "1.75" stays 1.75 kg.
    /// </summary>
    [Fact]
    public async Task Catalogos_PesoConComaDecimal_SeLeeEnLaCulturaDelOperador()
    {
        var f = await DemoDatabase.CreateAsync();
        var vm = new TarasViewModel(new SqliteTaraRepository(f), new SqliteCajaRepository(f), new SqliteTipoMangoRepository(f),
            new SqliteClienteRepository(f), new SqliteCausaBorradoRepository(f));
        await Hasta(() => vm.ListaCausasBorrado.Count > 0);
        var cultura = CultureInfo.CurrentCulture;
        // es-ES uses a comma as the decimal separator.
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("es-ES");
        try
        {
            vm.PesoKgTexto = "1,5";
            vm.CajaPesoKgTexto = "1.75";
            Assert.Equal((1.5m, 1.75m), (vm.Form.PesoKg, vm.CajaForm.PesoKg));
        }
        finally
        {
            // Restored in finally, so the test culture does not outlast this test, even when an
            // assertion fails.
            CultureInfo.CurrentCulture = cultura;
        }
    }

    [Fact]
    public async Task Reportes_ExportarExcelProveedor_EscribeResumenYUnaHojaPorLista()
    {
        var f = await DemoDatabase.CreateAsync();
        await new SqliteProveedorRepository(f).InsertarAsync(new Proveedor { CodigoProveedor = "P001", NombreCompleto = "Juan Perez" });
        await new PesajeService(new SqlitePesajeRepository(f)).GuardarLoteAsync("LT00001", "P001", "Ataulfo", 1,
            [new PesajeDetalle { Pallet = "P1", PesoKg = 500m, CajaId = 1, Cajas = 25 }]);
        // The range from yesterday to tomorrow covers the lot saved today.
        var vm = new ReportesViewModel(new SqliteReportesRepository(f)) { Desde = DateTime.Today.AddDays(-1), Hasta = DateTime.Today.AddDays(1) };
        Pulsar(vm.ConsultarProveedorCommand);
        await Hasta(() => vm.DetallePorLote.Count == 1);

        // A unique file name under the temp folder keeps runs apart.
        var path = Path.Combine(Path.GetTempPath(), "SistemaPesajeTests", Guid.NewGuid().ToString("N") + ".xlsx");
        await vm.ExportarExcelProveedorAsync(path);

        using var wb = new XLWorkbook(path);
        Assert.Equal(["Resumen", "Por proveedor", "Detalle por lote"], wb.Worksheets.Select(x => x.Name));
        Assert.Equal("Reporte por proveedor", wb.Worksheet("Resumen").Cell(1, 1).GetString());
        var lotes = wb.Worksheet("Detalle por lote");
        // A header row plus one row for the single lot.
        Assert.Equal(2, lotes.LastRowUsed()!.RowNumber());
        // Column 5 holds the lot folio.
        Assert.Equal(("Lote", "LT00001"), (lotes.Cell(1, 5).GetString(), lotes.Cell(2, 5).GetString()));

        // The view shows the message of a failed export; here the folder would have to be the file.
        await Assert.ThrowsAnyAsync<IOException>(() => vm.ExportarExcelProveedorAsync(Path.Combine(path, "x.xlsx")));
    }
}
