/*
 * Checks the reports, supplier file and dashboard view models against one seeded data set, on a
 * fresh demo database per test. SembrarAsync writes lots, final rejects, a box delivery and one
 * shipment through the program's own repositories and services. Every figure the tests assert is
 * derived from those seeded numbers. Hasta and Pulsar come from the weighing tests, so each
 * command is checked as enabled and its background result is awaited by polling.
 */
using ClosedXML.Excel;
using SistemaPesaje.Application.Services;
using SistemaPesaje.Data.Sqlite;
using SistemaPesaje.Data.Sqlite.Repositories;
using SistemaPesaje.Domain.Entities;
using SistemaPesaje.ViewModels.Expediente;
using SistemaPesaje.ViewModels.Inicio;
using SistemaPesaje.ViewModels.Reportes;
using Xunit;
using static SistemaPesaje.Tests.PesajeProveedoresCatalogosViewModelTests;

namespace SistemaPesaje.Tests;

/// <summary>
/// Reports, supplier file and dashboard through their view models over the SQLite demo
/// reports repository, on lots, rejects, a box delivery and a shipment saved through the
/// program's repositories.
/// </summary>
public class ReportesTests
{
    private const string Cliente = "CLI-DEMO - Cliente Demo";
    /// <summary>
    /// Yesterday to tomorrow, so the range covers everything seeded today.
    /// </summary>
    private static readonly DateTime Desde = DateTime.Today.AddDays(-1), HastaFecha = DateTime.Today.AddDays(1);

    /// <summary>
    /// LT00001 (P001, Ataulfo): 1000 kg, 50 boxes on 2 pallets, rejects 100 kg type 1 and 50 kg
    /// type 2. Then 30 empty boxes go to P001, and LT00002 (P002, Tommy) brings 500 kg in 25 boxes.
    /// Shipment R00001 to the demo client: 90 kg / 3 boxes from LT00001 (0 kg origin: its pallet's
    /// share) and 30 kg / 3 boxes with no lot (SL), moving 6 boxes out.
    /// </summary>
    private static async Task<SqliteConnectionFactory> SembrarAsync()
    {
        var f = await DemoDatabase.CreateAsync();
        var proveedores = new SqliteProveedorRepository(f);
        await proveedores.InsertarAsync(new Proveedor { CodigoProveedor = "P001", NombreCompleto = "Juan Perez" });
        await proveedores.InsertarAsync(new Proveedor { CodigoProveedor = "P002", NombreCompleto = "Ana Lopez" });
        var pesaje = new PesajeService(new SqlitePesajeRepository(f));
        await pesaje.GuardarLoteAsync("LT00001", "P001", "Ataulfo", 1,
            [new PesajeDetalle { Pallet = "1", PesoKg = 600m, CajaId = 1, Cajas = 30 }, new PesajeDetalle { Pallet = "2", PesoKg = 400m, CajaId = 1, Cajas = 20 }]);
        var salidas = new SqliteSalidasRepository(f);
        foreach (var (tipo, kg) in new[] { (1, 100m), (2, 50m) })
        {
            // Each reject type is saved as a draft on pallet P1 and then made final.
            await salidas.GuardarBorradorAsync("LT00001", 1, (byte)tipo, "P1", kg, 0m, kg, 5, 0m);
            await salidas.GuardarDefinitivoDesdeBorradorAsync("LT00001", 1, (byte)tipo);
        }
        await new SqliteCajaRepository(f).RegistrarEntregaAsync("CE00001", "P001", 1, 30, 1, "");
        await pesaje.GuardarLoteAsync("LT00002", "P002", "Tommy", 1, [new PesajeDetalle { Pallet = "1", PesoKg = 500m, CajaId = 1, Cajas = 25 }]);
        // With box movement on, the two lines' 3 + 3 = 6 boxes are logged as leaving.
        await new EmbarquesService(new SqliteEmbarquesRepository(f)).GuardarAsync("R00001", Cliente, 1, true,
        [
            new EmbarqueDetalle { LoteEnvio = "R00001", Pallet = "P1", CajaId = 1, PesoKg = 90m, Cajas = 3, LotesOrigenTexto = "LT00001", Origenes = [new() { FolioLote = "LT00001" }] },
            new EmbarqueDetalle { LoteEnvio = "R00001", Pallet = "P2", CajaId = 1, PesoKg = 30m, Cajas = 3, LotesOrigenTexto = "SL", Origenes = [new() { FolioLote = "SL" }] }
        ]);
        return f;
    }

    [Fact]
    public async Task Reportes_CadaPestanaDaLasCifrasSembradas_YRezagaSeExportaAExcel()
    {
        var vm = new ReportesViewModel(new SqliteReportesRepository(await SembrarAsync())) { Desde = Desde, Hasta = HastaFecha };
        // The supplier list holds one entry more than the two seeded suppliers, and the demo
        // client sits at index 1.
        await Hasta(() => vm.ClientesEmbarque.Count == 2 && vm.Proveedores.Count == 3);
        Assert.Equal(Cliente, vm.ClientesEmbarque[1].ValorFiltro);

        Pulsar(vm.ConsultarProveedorCommand);
        await Hasta(() => vm.DetallePorLote.Count == 2);
        // Received 1500, rejects 150, export 1500 - 150; yield is the mean of the lots' 85% and 100%.
        Assert.Equal((2, 1500m, 100m, 50m, 1350m, 75, 3, 92.5m), (vm.TotalLotes, vm.KgReciba, vm.KgRezaga1, vm.KgRezaga2, vm.KgExportacionEstimada, vm.CajasTotal, vm.TarimasTotal, vm.RendimientoPromedio));
        // P001 exports 1000 - 150 = 850 kg, while P002 has no rejects and keeps all 500.
        Assert.Equal(["P002 500 500", "P001 1000 850"], vm.PorProveedor.Select(x => $"{x.CodigoProveedor} {x.KgReciba:0.##} {x.KgExportacionEstimada:0.##}"));
        var lote = vm.DetallePorLote.Single(x => x.FolioLote == "LT00001");
        // Receipt dates compare against the UTC date; 1000 kg over 50 boxes is 20 kg a box, and
        // 850 / 1000 is 85%.
        Assert.Equal((DateTime.UtcNow.Date, 2, 50, 20m, 85m), (lote.FechaReciba.Date, lote.TarimasTotal, lote.CajasTotal, lote.KgPromCaja, lote.RendimientoPct));

        Pulsar(vm.ConsultarRezagaCommand);
        await Hasta(() => vm.DetalleRezagaPorLote.Count == 2);
        // The SL pallet adds its 30 kg to the shipped reject; LT00001 keeps 150 - 90 to dehydrate.
        Assert.Equal((1, 120m), (vm.TotalLotes, vm.KgRezagaEmbarcada));
        // The 60 kg to dehydrate is 60 / 150 = 40% of LT00001's rejects; the SL row shows only its
        // shipped 30 kg.
        Assert.Equal(["LT00001 150 90 60 40", "SL 0 30 0 0"], vm.DetalleRezagaPorLote.OrderBy(x => x.FolioLote)
            .Select(x => $"{x.FolioLote} {x.KgRezagaTotal:0.##} {x.KgRezagaEmbarcada:0.##} {x.KgDeshidratacion:0.##} {x.DeshidratacionPct:0.##}"));

        var path = Path.Combine(Path.GetTempPath(), "SistemaPesajeTests", Guid.NewGuid().ToString("N") + ".xlsx");
        await vm.ExportarExcelRezagaAsync(path);
        using (var wb = new XLWorkbook(path))
        {
            var hoja = wb.Worksheet("Rezaga por lote");
            // Rows 2 through the last used row hold one lot each, with the folio in column 3.
            Assert.Equal(["LT00001", "SL"], Enumerable.Range(2, hoja.LastRowUsed()!.RowNumber() - 1).Select(r => hoja.Cell(r, 3).GetString()).Order());
        }

        Pulsar(vm.ConsultarEmbarquesCommand);
        await Hasta(() => vm.DetalleEmbarques.Count == 1);
        // One shipment with 2 pallets, 3 + 3 = 6 boxes and 90 + 30 = 120 kg; the client key and
        // name come from the destination text.
        Assert.Equal((1, 2, 6, 120m), (vm.TotalEmbarques, vm.TarimasEmbarqueTotal, vm.CajasEmbarqueTotal, vm.KgEmbarqueTotal));
        Assert.Equal(("CLI-DEMO", "Cliente Demo", "LT00001, SL"), (vm.DetalleEmbarques[0].ClienteClave, vm.DetalleEmbarques[0].ClienteNombre, vm.DetalleEmbarques[0].LotesOrigen));

        // The folio is typed with spaces and still finds both lines of R00001.
        vm.FolioEmbarqueDetalle = " R00001 ";
        Pulsar(vm.ConsultarDetalleEmbarqueCommand);
        await Hasta(() => vm.DetalleEmbarquePorFolio.Count == 2);
        Assert.Equal((2, 6, 120m), (vm.TarimasDetalleEmbarqueTotal, vm.CajasDetalleEmbarqueTotal, vm.KgDetalleEmbarqueTotal));

        // Boxes: 50 + 25 in, 30 lent to P001, 6 shipped out.
        Pulsar(vm.ConsultarSituacionCajasCommand);
        await Hasta(() => vm.SituacionCajasPorProveedor.Count == 2);
        // 39 = 50 + 25 - 30 - 6 boxes left in the plant.
        Assert.Equal((39, 30, 6), (vm.CajasPropiasEnPlanta, vm.CajasPropiasConProveedor, vm.CajasRecuperadasClienteResumen));
        // The plant row has no supplier code, and P001's row holds the 30 lent boxes.
        Assert.Equal(["Bodega propia  39 0", "Con proveedor P001 0 30"], vm.SituacionCajasPorProveedor
            .Select(x => $"{x.Ubicacion} {x.CodigoProveedor} {x.CajasPropiasEnBodega} {x.CajasPropiasConProveedor}"));

        vm.AnioSeleccionado = DateTime.UtcNow.Year;
        Pulsar(vm.ConsultarSemanalCommand);
        await Hasta(() => vm.PorSemana.Count == 1 && vm.DetallePorLoteSemanal.Count == 2);
        // All seeded lots fall in the current ISO week of the UTC date: 2 lots, 1500 kg.
        Assert.Equal((System.Globalization.ISOWeek.GetWeekOfYear(DateTime.UtcNow), 2, 1500m), (vm.PorSemana[0].Semana, vm.PorSemana[0].TotalLotes, vm.PorSemana[0].KgReciba));
    }

    /// <summary>
    /// Each summary-based export writes the totals of its own query (2 lots received, 1
    /// lot with rejects), not those of whichever query ran last.
    /// </summary>
    [Fact]
    public async Task Reportes_CadaExportacionEscribeElResumenDeSuConsulta()
    {
        var vm = new ReportesViewModel(new SqliteReportesRepository(await SembrarAsync())) { Desde = Desde, Hasta = HastaFecha };
        async Task<int> LotesExportados(Func<string, Task> exportar)
        {
            var path = Path.Combine(Path.GetTempPath(), "SistemaPesajeTests", Guid.NewGuid().ToString("N") + ".xlsx");
            await exportar(path);
            using var wb = new XLWorkbook(path);
            // Cell B5 of the Resumen sheet holds the lot count of the exported summary.
            return wb.Worksheet("Resumen").Cell(5, 2).GetValue<int>();
        }

        Pulsar(vm.ConsultarRezagaCommand);
        await Hasta(() => vm.DetalleRezagaPorLote.Count == 2);
        Pulsar(vm.ConsultarProveedorCommand);
        await Hasta(() => vm.DetallePorLote.Count == 2 && vm.TotalLotes == 2);
        // The last query was the supplier one (2 lots), yet the rejects export writes its own 1.
        Assert.Equal(1, await LotesExportados(vm.ExportarExcelRezagaAsync));

        Pulsar(vm.ConsultarRezagaCommand);
        await Hasta(() => vm.TotalLotes == 1);
        // The reverse also holds: after the rejects query runs again, the supplier export still
        // writes 2.
        Assert.Equal(2, await LotesExportados(vm.ExportarExcelProveedorAsync));
    }

    [Fact]
    public async Task Reportes_FiltrosDeProveedorYCliente()
    {
        var vm = new ReportesViewModel(new SqliteReportesRepository(await SembrarAsync())) { Desde = Desde, Hasta = HastaFecha };
        await Hasta(() => vm.ClientesEmbarque.Count == 2 && vm.Proveedores.Count == 3);

        // With a supplier chosen the lot-less shipment pallet belongs to nobody.
        vm.ProveedorSeleccionado = vm.Proveedores.Single(x => x.CodigoProveedor == "P001");
        Pulsar(vm.ConsultarRezagaCommand);
        // Only LT00001's row remains.
        await Hasta(() => vm.DetalleRezagaPorLote.Count == 1);
        // The 90 kg is LT00001's share alone, without the 30 kg SL pallet.
        Assert.Equal(90m, vm.KgRezagaEmbarcada);

        vm.ProveedorSeleccionado = vm.Proveedores.Single(x => x.CodigoProveedor == "P002");
        Pulsar(vm.ConsultarProveedorCommand);
        await Hasta(() => vm.DetallePorLote.Count == 1);
        // P002's only lot, LT00002, with its 500 kg.
        Assert.Equal(("LT00002", 500m), (vm.DetallePorLote[0].FolioLote, vm.KgReciba));

        vm.ClienteEmbarqueSeleccionado = vm.ClientesEmbarque[1];
        Pulsar(vm.ConsultarEmbarquesCommand);
        await Hasta(() => vm.DetalleEmbarques.Count == 1);
        // A client with no shipments empties both the detail and the total.
        vm.ClienteEmbarqueSeleccionado = new() { ClaveCliente = "OTRO", NombreCliente = "Cliente Otro" };
        Pulsar(vm.ConsultarEmbarquesCommand);
        await Hasta(() => vm.TotalEmbarques == 0 && vm.DetalleEmbarques.Count == 0);
    }

    [Fact]
    public async Task Expediente_ResumenYLotesDelProveedor_YPdf()
    {
        var vm = new ExpedienteProveedorViewModel(new SqliteReportesRepository(await SembrarAsync()));
        // The file lists just the two seeded suppliers.
        await Hasta(() => vm.Proveedores.Count == 2);
        vm.ProveedorSeleccionado = vm.Proveedores.Single(x => x.CodigoProveedor == "P001");
        (vm.FechaDesde, vm.FechaHasta) = (Desde, HastaFecha);

        Pulsar(vm.ConsultarCommand);
        await Hasta(() => vm.TieneDatos);
        var r = vm.Resumen;
        // P001 only: one lot, 1000 kg in, 100 + 50 = 150 kg of rejects, 850 kg export, 50 boxes on
        // 2 pallets.
        Assert.Equal(("P001 - Juan Perez", 1, 1000m, 150m, 850m, 50, 2), (vm.ProveedorTexto, r.TotalLotes, r.KgReciba, r.KgRezagaTotal, r.KgExportacionEstimada, r.CajasTotal, r.TarimasTotal));
        // 30 empty boxes delivered, 50 received, 90 kg of its rejects shipped and 150 - 90 = 60 kg
        // left to dehydrate.
        Assert.Equal((30, 50, 90m, 60m), (r.CajaVaciaEntregada, r.CajaRecibida, r.KgRezagaEmbarcada, r.KgDeshidratacionEstimada));
        // 85% against the period's 1350 / 1500 = 90%.
        Assert.Equal((90m, "Excelente"), (vm.RendimientoGlobalPeriodo, vm.EvaluacionTexto));
        var lote = Assert.Single(vm.DetalleLotes);
        // The lot lists the shipment folios that drew from it.
        Assert.Equal(("LT00001", DateTime.UtcNow.Date, "Ataulfo", "R00001", 60m), (lote.FolioLote, lote.FechaReciba.Date, lote.TipoMango, lote.Embarques, lote.KgDeshidratacionEstimada));

        Assert.True(vm.ExportarPdfCommand.CanExecute(null));
        // The GUID subfolder does not exist yet, so the export must create it.
        var path = Path.Combine(Path.GetTempPath(), "SistemaPesajeTests", Guid.NewGuid().ToString("N"), "expediente.pdf");
        await vm.ExportarPdfAsync(path);
        // A PDF file starts with the %PDF header.
        Assert.StartsWith("%PDF", File.ReadAllText(path));

        // A period with no lots still names the supplier from the catalogue and disables the PDF.
        (vm.FechaDesde, vm.FechaHasta) = (Desde.AddYears(-2), HastaFecha.AddYears(-2));
        Pulsar(vm.ConsultarCommand);
        await Hasta(() => !vm.TieneDatos);
        Assert.Equal(("P001 - Juan Perez", 0), (vm.ProveedorTexto, vm.Resumen.TotalLotes));
        Assert.False(vm.ExportarPdfCommand.CanExecute(null));
    }

    [Fact]
    public async Task Inicio_ActualizarOrigen_CifrasDelAnio_YFiltroDeMango()
    {
        var vm = new InicioViewModel();
        // Fills the dashboard from the seeded reports repository.
        await vm.ActualizarOrigenAsync(new SqliteReportesRepository(await SembrarAsync()), true, null);

        // Only the current year has data.
        Assert.Equal([DateTime.UtcNow.Year], vm.AniosDisponibles);
        Assert.Equal(["", "Ataulfo", "Tommy"], vm.TiposMango.Select(x => x.Nombre));
        // The first entry, listed before the two mango types, is selected by default.
        Assert.Same(vm.TiposMango[0], vm.TipoMangoSeleccionado);
        // Yield is 1350 / 1500 = 90% over the whole year, not the 92.5% mean of the lots shown in
        // the reports.
        Assert.Equal((2, 1500m, 150m, 90m, 1350m, 90m), (vm.TotalLotes, vm.KgRecibidos, vm.KgRezagaTotal, vm.KgRezagaEmbarcada, vm.KgExportacionEstimada, vm.RendimientoPorcentaje));
        // Dehydration is 150 - 90 = 60 kg, or 40% of the rejects, and 1500 kg over 75 boxes is 20
        // kg a box.
        Assert.Equal((60m, 40m, 3, 75, 20m), (vm.DeshidratacionEstimadaKg, vm.DeshidratacionEstimadaPct, vm.TarimasTotal, vm.CajasTotal, vm.KgPromedioCaja));

        vm.TipoMangoSeleccionado = vm.TiposMango.Single(x => x.Nombre == "Tommy");
        Pulsar(vm.ConsultarCommand);
        await Hasta(() => vm.TotalLotes == 1);
        // Tommy selects only LT00002 and its 500 kg.
        Assert.Equal(500m, vm.KgRecibidos);

        // Another week of the year holds nothing.
        vm.SemanaSeleccionada = vm.Semanas.First(x => x.Semana is int s && s != System.Globalization.ISOWeek.GetWeekOfYear(DateTime.UtcNow));
        Pulsar(vm.ConsultarCommand);
        await Hasta(() => vm.TotalLotes == 0);
    }
}
