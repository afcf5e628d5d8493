/*
 * Checks station start-up, which inserts an unknown code and, for a known code, updates name and
 * location while keeping the id. It also checks the lot saved by PesajeService: its box count
 * reaches the supplier's box stock, and its summary carries supplier, total kg and status.
 */
using SistemaPesaje.Application.Services;
using SistemaPesaje.Data.Sqlite;
using SistemaPesaje.Data.Sqlite.Repositories;
using SistemaPesaje.Domain.Entities;
using Xunit;

namespace SistemaPesaje.Tests;

/// <summary>
/// Station start-up, lot summary and the final weighing save, over the SQLite demo
/// repositories on a fresh demo database.
/// </summary>
public class EstacionLotePesajeTests
{
    [Fact]
    public async Task InicializarEstacion_InsertaCodigoNuevo_YActualizaExistente()
    {
        var factory = await DemoDatabase.CreateAsync();
        var repo = new SqliteEstacionRepository(factory);
        var service = new EstacionService(repo);

        var nueva = await service.InicializarAsync("E2", "Bascula 2", "Patio");
        Assert.True(nueva.EstacionId > 0);
        // The new id is the one stored under code E2.
        Assert.Equal(nueva.EstacionId, (await repo.ObtenerPorCodigoAsync("E2"))!.EstacionId);

        var demo = (await repo.ObtenerPorCodigoAsync("DEMO"))!;
        var actualizada = await service.InicializarAsync("DEMO", "Bascula Norte", "Anden 1");
        var leida = (await repo.ObtenerPorCodigoAsync("DEMO"))!;
        // DEMO keeps its id while its name and location are overwritten.
        Assert.Equal(demo.EstacionId, actualizada.EstacionId);
        Assert.Equal(("Bascula Norte", "Anden 1"), (leida.Nombre, leida.Ubicacion));
        Assert.Null(await repo.ObtenerPorCodigoAsync("NO-EXISTE"));
    }

    /// <summary>
    /// Fresh demo database with supplier P001; 10 demo boxes (CajaId 1) went out to it, then lot
    /// LT00001 comes in through PesajeService with 9 boxes over two pallets.
    /// </summary>
    private static async Task<SqliteConnectionFactory> GuardarLoteDemoAsync()
    {
        var factory = await DemoDatabase.CreateAsync();
        await new SqliteProveedorRepository(factory).InsertarAsync(new Proveedor { CodigoProveedor = "P001", NombreCompleto = "Juan Perez" });
        // Ten boxes of type 1 go out to P001 before the lot arrives.
        await new SqliteCajaRepository(factory).RegistrarEntregaAsync("CE00001", "P001", 1, 10, 1, "");

        await new PesajeService(new SqlitePesajeRepository(factory)).GuardarLoteAsync("LT00001", "P001", "Ataulfo", 1, new List<PesajeDetalle>
        {
            new() { Pallet = "1", PesoKg = 500m, CajasDetalle = { new() { CajaId = 1, Cantidad = 3 }, new() { CajaId = 1, Cantidad = 2 } } },
            new() { Pallet = "2", PesoKg = 250.5m, CajaId = 1, Cajas = 4 }
        });
        return factory;
    }

    [Fact]
    public async Task GuardarLote_RegistraCajasRecibidasDelProveedor()
    {
        var factory = await GuardarLoteDemoAsync();

        var stock = await new SqliteCajaRepository(factory).ObtenerResumenStockAsync("P001", 1);
        Assert.Equal(9, stock.EntradasProveedor);
        // Of the 10 lent, 9 came back with the lot, leaving 1 with the supplier.
        Assert.Equal(1, stock.PendienteConProveedor);
    }

    [Fact]
    public async Task ResumenLote_Encontrado_YNoEncontradoEsNull()
    {
        var lotes = new SqliteLoteRepository(await GuardarLoteDemoAsync());

        var resumen = await lotes.ObtenerResumenAsync("LT00001");
        // Total kg is 500 + 250.5 = 750.5, and the saved lot reads as Cerrado.
        Assert.Equal(("P001", "Juan Perez", 750.5m, "Cerrado", 1),
            (resumen.CodigoProveedor, resumen.ProveedorNombre, resumen.KgTotales, resumen.Estatus, resumen.EstacionId));
        Assert.NotEqual(default, resumen.FechaCaptura);
        // An unknown folio gives null, not an empty summary.
        Assert.Null(await lotes.ObtenerResumenAsync("LT99999"));
    }
}
