/*
 * Serves the same shipment operations as the SQL Server repository, but on the local SQLite file.
 * It passes EmbarquesHelper no table qualifier and last_insert_rowid as the identity query. No
 * schema step runs here. The final save checks the demo insert limit and writes one box movement
 * per box type through SqliteCajaRepository, all in one transaction.
 */
using Dapper;
using SistemaPesaje.Application.Interfaces;
using SistemaPesaje.Application.Reports.Dtos;
using SistemaPesaje.Data.Repositories;
using SistemaPesaje.Domain.Entities;

namespace SistemaPesaje.Data.Sqlite.Repositories;

/// <summary>
/// Shipments in the local SQLite database, whose schema already has every shipment table. The
/// statements are shared with the SQL Server repository through EmbarquesHelper; each method opens
/// its own connection and disposes it before returning.
/// </summary>
public sealed class SqliteEmbarquesRepository : IEmbarquesRepository
{
    private const string Prefijo = "";
    /// <summary>
    /// last_insert_rowid reads the rowid of the latest insert on the same connection, so it must
    /// run on the connection that did the insert.
    /// </summary>
    private const string Identidad = "SELECT last_insert_rowid();";
    private readonly SqliteConnectionFactory _factory;

    public SqliteEmbarquesRepository(SqliteConnectionFactory factory) => _factory = factory;

    public async Task<string> ObtenerSiguienteFolioAsync(string prefijo)
    {
        using var cn = _factory.Create();
        return await EmbarquesHelper.ObtenerSiguienteFolioAsync(cn, Prefijo, prefijo);
    }

    public async Task<EmbarqueLoteDisponibilidadDto> ObtenerDisponibilidadGlobalAsync()
    {
        using var cn = _factory.Create();
        return await EmbarquesHelper.ObtenerDisponibilidadGlobalAsync(cn, Prefijo);
    }

    public async Task<IReadOnlyList<string>> ObtenerLotesOrigenInexistentesAsync(IEnumerable<string> lotesOrigen)
    {
        using var cn = _factory.Create();
        return await EmbarquesHelper.ObtenerLotesOrigenInexistentesAsync(cn, Prefijo, lotesOrigen);
    }

    public async Task<IReadOnlyList<EmbarqueLoteDisponibilidadDto>> ObtenerDisponibilidadPorLotesAsync(IEnumerable<string> lotesOrigen)
    {
        using var cn = _factory.Create();
        return await EmbarquesHelper.ObtenerDisponibilidadAsync(cn, Prefijo, lotesOrigen);
    }

    public async Task GuardarBorradorAsync(string folioEmbarque, string destino, int estacionId, bool registrarMovimientoCajas, IEnumerable<EmbarqueDetalle> detalles)
    {
        using var cn = _factory.Create();
        await cn.OpenAsync();
        using var tx = cn.BeginTransaction();
        // There is no explicit rollback: if the helper throws, the transaction is disposed
        // uncommitted on leaving the method, which undoes its writes.
        await EmbarquesHelper.GuardarBorradorAsync(cn, tx, Prefijo, Identidad, folioEmbarque, destino, estacionId, registrarMovimientoCajas, detalles);
        tx.Commit();
    }

    public async Task<EmbarqueBorradorDto?> ObtenerBorradorPendienteAsync(int estacionId)
    {
        using var cn = _factory.Create();
        return await EmbarquesHelper.ObtenerBorradorPendienteAsync(cn, Prefijo, estacionId);
    }

    public async Task BorrarBorradorAsync(int estacionId, string? folioEmbarque = null)
    {
        using var cn = _factory.Create();
        await cn.OpenAsync();
        using var tx = cn.BeginTransaction();
        await EmbarquesHelper.BorrarBorradorAsync(cn, tx, Prefijo, estacionId, folioEmbarque);
        tx.Commit();
    }

    /// <summary>
    /// The demo limit is checked first, inside the transaction, so a refused save writes nothing
    /// and keeps the draft.
    /// </summary>
    public async Task GuardarAsync(string folioEmbarque, string destino, int estacionId, bool registrarMovimientoCajas, IEnumerable<EmbarqueDetalle> detalles)
    {
        // Materialized once because the list is read both by the save and by CajasPorTipo.
        var lista = detalles.ToList();
        using var cn = _factory.Create();
        await cn.OpenAsync();
        using var tx = cn.BeginTransaction();
        await SqliteDemoLimits.EnsureCanInsertAsync(cn, "Embarques", tx);
        await EmbarquesHelper.GuardarAsync(cn, tx, Prefijo, Identidad, folioEmbarque, destino, estacionId, registrarMovimientoCajas, lista);

        // One 'SalidaEmbarque' movement per box type, to the shipment's customer.
        if (registrarMovimientoCajas)
        {
            var (claveCliente, nombreCliente) = EmbarquesHelper.SepararDestino(destino);
            // Only movement rows are written here; stock is not changed through
            // CajaInventarioHelper as in the SQL Server repository.
            foreach (var (cajaId, cantidad) in EmbarquesHelper.CajasPorTipo(lista))
            {
                // The full catalogue row of the box is read inside the transaction and handed to
                // the movement insert.
                var caja = await cn.QuerySingleOrDefaultAsync<CajaCatalogo>("SELECT CajaId, Nombre, TamanoKg, PesoKg, CategoriaCaja, Activa, FechaRegistro FROM Cajas WHERE CajaId = @CajaId;", new { CajaId = cajaId }, tx);
                // A null folio is stored as an empty string. The movement carries the customer
                // parsed from the destination and the same exit note as on SQL Server.
                await SqliteCajaRepository.InsertarMovimientoAsync(cn, tx, folioEmbarque ?? "", "", "", claveCliente, nombreCliente, caja, "SalidaEmbarque", cantidad, estacionId, EmbarquesHelper.ObservacionesSalida);
            }
        }

        // Until this commit no shipment or movement row is visible. An exception before it leaves
        // the transaction uncommitted, so nothing is kept.
        tx.Commit();
    }

    /// <summary>
    /// Null for an unknown folio, which the view checks for.
    /// </summary>
    public async Task<EmbarqueTicketDto?> ObtenerTicketAsync(string folioEmbarque)
    {
        using var cn = _factory.Create();
        return await EmbarquesHelper.ObtenerTicketAsync(cn, Prefijo, folioEmbarque);
    }

    /// <summary>
    /// A new SQLite rejects repository is built on every call; it keeps nothing between calls.
    /// </summary>
    public Task<List<CausaBorradoDto>> ObtenerCausasBorradoAsync() => new SqliteSalidasRepository(_factory).ObtenerCausasBorradoAsync();

    public async Task InsertarSupLogAsync(string folioEmbarque, int estacionId, string pallet, decimal pesoNetoKg, decimal taraKg, int cajas, int causaId, string usuario, string? lotesOrigenTexto)
    {
        using var cn = _factory.Create();
        await EmbarquesHelper.InsertarSupLogAsync(cn, Prefijo, folioEmbarque, estacionId, pallet, pesoNetoKg, taraKg, cajas, causaId, usuario, lotesOrigenTexto);
    }
}
