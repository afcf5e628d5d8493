/*
 * Runs the shipments service end to end against a fresh demo SQLite database. A shared seed saves
 * two lots with final reject records. Each test then saves drafts or final shipments and reads
 * back folios, drafts, tickets, per-lot and global availability, box movements and deletion logs.
 * Linea builds shipment lines with fixed tare, gross and pallet weights, and box movements are
 * read back through the box repository. Every call to the seed creates a new database, so a test
 * depends only on the seed and its own writes.
 */
using Dapper;
using SistemaPesaje.Application.Interfaces;
using SistemaPesaje.Application.Services;
using SistemaPesaje.Data.Sqlite;
using SistemaPesaje.Data.Sqlite.Repositories;
using SistemaPesaje.Domain.Entities;
using Xunit;

namespace SistemaPesaje.Tests;

/// <summary>
/// Shipments of reject fruit through EmbarquesService over SqliteEmbarquesRepository, as
/// the shipments view joins them, on a fresh SQLite demo database.
/// </summary>
public class EmbarquesRepositoryTests
{
    private const string Cliente = "CLI-DEMO - Cliente Demo";

    /// <summary>
    /// Lots LT00001 (rejects 300 kg type 1 + 100 kg type 2) and LT00002 (200 kg type 1), saved
    /// through the weighing and rejects repositories.
    /// </summary>
    private static async Task<(SqliteConnectionFactory Factory, IEmbarquesService Embarques)> LotesConRezagaAsync()
    {
        var factory = await DemoDatabase.CreateAsync();
        var pesaje = new SqlitePesajeRepository(factory);
        var salidas = new SqliteSalidasRepository(factory);
        // Each lot gets one 1000 kg pallet, and each reject type is saved as a draft and then made
        // final, so LT00001 totals 400 kg and LT00002 200 kg.
        foreach (var (folio, rezagas) in new[] { ("LT00001", new[] { (1, 300m), (2, 100m) }), ("LT00002", new[] { (1, 200m) }) })
        {
            await pesaje.GuardarLoteAsync(folio, "P001", "Ataulfo", 1, [new PesajeDetalle { Pallet = "1", PesoKg = 1000m }]);
            foreach (var (tipo, kg) in rezagas)
            {
                await salidas.GuardarBorradorAsync(folio, 1, (byte)tipo, "P1", kg, 0m, kg, 0, 0m);
                await salidas.GuardarDefinitivoDesdeBorradorAsync(folio, 1, (byte)tipo);
            }
        }
        return (factory, new EmbarquesService(new SqliteEmbarquesRepository(factory)));
    }

    /// <summary>
    /// Origins become both the joined LotesOrigenTexto and the Origenes list, and gross weight is
    /// net plus the fixed 10 kg tare; with no origins, both the list and the text come out empty.
    /// </summary>
    private static EmbarqueDetalle Linea(string folio, string pallet, decimal kg, int cajas, params (string Lote, decimal Kg)[] origenes) => new()
    {
        LoteEnvio = folio, Pallet = pallet, CajaId = 1, PesoKg = kg, Cajas = cajas, TaraKg = 10m, PesoBrutoKg = kg + 10m, TarimaKg = 5m,
        LotesOrigenTexto = string.Join(", ", origenes.Select(x => x.Lote)),
        Origenes = origenes.Select(x => new EmbarqueOrigenDetalle { FolioLote = x.Lote, PesoKg = x.Kg }).ToList()
    };

    /// <summary>
    /// Keeps only the SalidaEmbarque movements of box 1 from the box repository.
    /// </summary>
    private static async Task<List<CajaMovimiento>> SalidasEmbarqueAsync(SqliteConnectionFactory factory) =>
        (await new SqliteCajaRepository(factory).ObtenerMovimientosAsync("", 1)).Where(x => x.TipoMovimiento == "SalidaEmbarque").ToList();

    [Fact]
    public async Task Embarque_BorradorRecuperadoYGuardado_TicketDisponibilidadYCajas()
    {
        var (factory, embarques) = await LotesConRezagaAsync();

        var folio = await embarques.ObtenerSiguienteFolioAsync("R");
        // Folios are the prefix plus five digits; saving R00001 as a draft already moves the next
        // folio to R00002.
        Assert.Equal("R00001", folio);
        await embarques.GuardarBorradorAsync(folio, Cliente, 1, true, [Linea(folio, "P1", 250m, 10, ("LT00001", 250m)), Linea(folio, "P2", 50m, 2, ("SL", 50m))]);
        Assert.Equal("R00002", await embarques.ObtenerSiguienteFolioAsync("R"));

        var borrador = await embarques.ObtenerBorradorPendienteAsync(1);
        Assert.NotNull(borrador);
        Assert.Equal((folio, Cliente, true), (borrador.FolioEmbarque, borrador.Destino, borrador.RegistrarMovimientoCajas));
        // Draft origins keep their kg, here 250 for LT00001 and 50 for SL.
        Assert.Equal(["P1:LT00001=250", "P2:SL=50"],
            borrador.Detalles.Select(d => $"{d.Pallet}:{string.Join(",", d.Origenes.Select(o => $"{o.FolioLote}={o.PesoKg:0.##}"))}"));

        // The final save sends the origins' kg as 0, as the view model does.
        await embarques.GuardarAsync(folio, borrador.Destino, 1, borrador.RegistrarMovimientoCajas, borrador.Detalles.Select(d =>
            Linea(folio, d.Pallet, d.PesoKg, d.Cajas, d.Origenes.Select(o => (o.FolioLote, 0m)).ToArray())).ToList());

        var ticket = await embarques.ObtenerTicketAsync(folio);
        // Ticket totals over both lines: 2 pallets, 250 + 50 = 300 kg net, 10 + 2 = 12 boxes and 2
        // × 10 = 20 kg tare.
        Assert.Equal((folio, Cliente, "Estacion Demo", 2, 300m, 12, 20m), (ticket.Lote, ticket.Destino, ticket.Estacion, ticket.Tarimas, ticket.KgNetos, ticket.CajasTotal, ticket.TaraKgTotal));
        Assert.Equal(["P1 LT00001 250", "P2 SL 50"], ticket.Detalle.Select(d => $"{d.Pallet} {d.LotesOrigenTexto} {d.KgNeto:0.##}"));

        var lote = Assert.Single(await embarques.ObtenerDisponibilidadPorLotesAsync(["lt00001"]));
        // The lowercase folio still finds LT00001: 300 + 100 = 400 kg of rejects, 250 shipped and
        // 400 - 250 = 150 left, while the SL pallet takes nothing from it.
        Assert.Equal(("LT00001", 400m, 250m, 150m), (lote.FolioLote, lote.KgRezagaTotal, lote.KgEmbarcado, lote.KgDisponible));
        // The final save also removes the station's draft.
        Assert.Null(await embarques.ObtenerBorradorPendienteAsync(1));

        var movimiento = Assert.Single(await SalidasEmbarqueAsync(factory));
        // With box movement on, one SalidaEmbarque of 12 boxes is logged under the shipment folio,
        // and the destination text comes back as a separate client key and name.
        Assert.Equal((12, folio, "CLI-DEMO", "Cliente Demo", "Caja demo"), (movimiento.Cantidad, movimiento.FolioLote, movimiento.ClaveCliente, movimiento.NombreCliente, movimiento.CajaNombre));

        // Only LT99999 is reported missing; lt00002 matches despite its case.
        Assert.Equal(["LT99999"], await embarques.ObtenerLotesOrigenInexistentesAsync(["LT00001", "LT99999", "lt00002"]));
    }

    [Fact]
    public async Task Disponibilidad_RepartoParejoKgExplicitosNuncaNegativa_SinBorradoresNiSL()
    {
        var (factory, embarques) = await LotesConRezagaAsync();

        // 300 kg with two 0-kg origins take 150 from each lot; 500 explicit kg exceed LT00002's
        // rest. The other station's draft and the SL pallet take nothing.
        await embarques.GuardarAsync("R00001", "Merma", 1, false,
        [
            Linea("R00001", "P1", 300m, 5, ("LT00001", 0m), ("LT00002", 0m)),
            Linea("R00001", "P2", 500m, 5, ("LT00002", 500m)),
            Linea("R00001", "P3", 80m, 5, ("SL", 0m))
        ]);
        await embarques.GuardarBorradorAsync("R00002", Cliente, 2, true, [Linea("R00002", "P1", 100m, 1, ("LT00001", 100m))]);

        var lotes = await embarques.ObtenerDisponibilidadPorLotesAsync(["LT00001", "LT00002"]);
        // LT00001: 400 - 150 = 250. LT00002: 150 from the even split plus 500 explicit makes 650
        // shipped against 200, and availability stops at 0 rather than going to -450.
        Assert.Equal(["LT00001 400-150=250", "LT00002 200-650=0"], lotes.Select(x => $"{x.FolioLote} {x.KgRezagaTotal:0.##}-{x.KgEmbarcado:0.##}={x.KgDisponible:0.##}"));
        var global = await embarques.ObtenerDisponibilidadGlobalAsync();
        // Global shipped is 150 + 150 + 500 = 800, but global available is the sum of the per-lot
        // figures, 250 + 0, not 600 - 800.
        Assert.Equal((600m, 800m, 250m), (global.KgRezagaTotal, global.KgEmbarcado, global.KgDisponible));
        // Saved with box movement off, the shipment logs no box exit.
        Assert.Empty(await SalidasEmbarqueAsync(factory));
    }

    [Fact]
    public async Task Borrador_UnoPorEstacion_BorrarPorFolioOTodos()
    {
        var (_, embarques) = await LotesConRezagaAsync();

        await embarques.GuardarBorradorAsync("R00001", Cliente, 1, true, [Linea("R00001", "P1", 10m, 1, ("LT00001", 10m))]);
        await embarques.GuardarBorradorAsync("R00002", "Merma", 1, false, [Linea("R00002", "P1", 20m, 1, ("LT00002", 20m)), Linea("R00002", "P2", 30m, 1)]);
        await embarques.GuardarBorradorAsync("R00003", Cliente, 2, true, [Linea("R00003", "P1", 40m, 1, ("LT00001", 40m))]);

        // Station 1 gets back its later draft, R00002, with that draft's own destination and flag.
        var borrador = (await embarques.ObtenerBorradorPendienteAsync(1))!;
        Assert.Equal(("R00002", "Merma", false), (borrador.FolioEmbarque, borrador.Destino, borrador.RegistrarMovimientoCajas));
        // A line saved with no origins comes back with an empty origin list.
        Assert.Equal(["P1 1", "P2 0"], borrador.Detalles.Select(d => $"{d.Pallet} {d.Origenes.Count}"));

        await embarques.BorrarBorradorAsync(1, "R00001");
        // Deleting by R00001 leaves the pending R00002 draft in place.
        Assert.NotNull(await embarques.ObtenerBorradorPendienteAsync(1));
        // Without a folio, every draft of station 1 goes, while the R00003 draft of station 2
        // stays.
        await embarques.BorrarBorradorAsync(1);
        Assert.Null(await embarques.ObtenerBorradorPendienteAsync(1));
        Assert.Equal("R00003", (await embarques.ObtenerBorradorPendienteAsync(2))!.FolioEmbarque);
        // Draft R00001 yields no ticket.
        Assert.Null(await embarques.ObtenerTicketAsync("R00001"));
    }

    [Fact]
    public async Task Guardar_LimiteDemo_NoEscribeNadaYConservaElBorrador()
    {
        var (factory, embarques) = await LotesConRezagaAsync();
        // Fifty shipments written straight to the table put the database at its demo limit before
        // the draft is saved.
        using (var cn = factory.Create())
            await cn.ExecuteAsync("INSERT INTO Embarques (FolioEmbarque, Destino, EstacionId) VALUES (@Folio, 'Merma', 1);",
                Enumerable.Range(1, 50).Select(i => new { Folio = $"X{i}" }));
        await embarques.GuardarBorradorAsync("R00001", Cliente, 1, true, [Linea("R00001", "P1", 10m, 1, ("LT00001", 10m))]);

        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            embarques.GuardarAsync("R00001", Cliente, 1, true, [Linea("R00001", "P1", 10m, 1, ("LT00001", 0m))]));

        Assert.Contains("limite en modo demo", ex.Message);
        // The refused save writes no shipment, keeps the draft and logs no box exit.
        Assert.Null(await embarques.ObtenerTicketAsync("R00001"));
        Assert.NotNull(await embarques.ObtenerBorradorPendienteAsync(1));
        Assert.Empty(await SalidasEmbarqueAsync(factory));
    }

    [Fact]
    public async Task SupLog_RegistraTarimaBorradaConCausaActiva()
    {
        var (factory, embarques) = await LotesConRezagaAsync();

        // The demo database holds exactly one deletion cause, and the log row must carry its id.
        var causa = Assert.Single(await embarques.ObtenerCausasBorradoAsync());
        await embarques.InsertarSupLogAsync("R00001", 1, "P2", 50m, 10m, 2, causa.CausaId, "ana", "LT00001, LT00002");

        using var cn = factory.Create();
        // PesoNetoKg is read as double, so the expected 50 is compared as 50d.
        var log = await cn.QuerySingleAsync<(string, string, double, int, string, string)>(
            "SELECT FolioEmbarque, Pallet, PesoNetoKg, CausaId, Usuario, LotesOrigenTexto FROM SupLogEmbarques;");
        Assert.Equal(("R00001", "P2", 50d, causa.CausaId, "ana", "LT00001, LT00002"), log);
    }
}
