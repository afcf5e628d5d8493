/*
 * Serves the shipment operations against SQL Server by wrapping EmbarquesHelper, passing the dbo.
 * qualifier and SCOPE_IDENTITY as the identity query. Every public method except the
 * deletion-cause lookup first awaits EnsureSchemaAsync. That call adds the shipment columns and
 * tables once per repository instance, under a semaphore. Each method then opens its own
 * connection. The writes that touch several tables (draft save, draft delete, final save) run
 * inside one transaction on that connection. The final save also adjusts box stock and logs one
 * outgoing movement per box type before committing.
 */
using Dapper;
using SistemaPesaje.Application.Interfaces;
using SistemaPesaje.Application.Reports.Dtos;
using SistemaPesaje.Data.Sql;
using SistemaPesaje.Domain.Entities;

namespace SistemaPesaje.Data.Repositories;

/// <summary>
/// Shipments on the main server. The statements are shared with the SQLite repository through
/// EmbarquesHelper; box stock moves through CajaInventarioHelper in the same transaction as the
/// shipment.
/// </summary>
public sealed class EmbarquesRepository : IEmbarquesRepository
{
    /// <summary>
    /// Passed to every EmbarquesHelper call; the SQL written in this class names its tables with
    /// the same dbo. qualifier.
    /// </summary>
    private const string Prefijo = "dbo.";
    /// <summary>
    /// Runs in the same command as its INSERT, since SCOPE_IDENTITY is scoped to the batch.
    /// </summary>
    private const string Identidad = "SELECT CAST(SCOPE_IDENTITY() AS int);";
    private readonly DbConnectionFactory _factory;
    /// <summary>
    /// Set only after the schema scripts succeed, so a failed attempt is retried on the next call.
    /// </summary>
    private bool _schemaEnsured;
    /// <summary>
    /// A single-slot gate, so only one caller at a time runs the schema scripts while the others
    /// wait for it to finish.
    /// </summary>
    private readonly SemaphoreSlim _schemaLock = new SemaphoreSlim(1, 1);

    public EmbarquesRepository(DbConnectionFactory factory)
    {
        _factory = factory;
    }

    public async Task<string> ObtenerSiguienteFolioAsync(string prefijo)
    {
        await EnsureSchemaAsync();
        using var cn = _factory.Create();
        return await EmbarquesHelper.ObtenerSiguienteFolioAsync(cn, Prefijo, prefijo);
    }

    public async Task<EmbarqueLoteDisponibilidadDto> ObtenerDisponibilidadGlobalAsync()
    {
        await EnsureSchemaAsync();
        using var cn = _factory.Create();
        return await EmbarquesHelper.ObtenerDisponibilidadGlobalAsync(cn, Prefijo);
    }

    public async Task<IReadOnlyList<string>> ObtenerLotesOrigenInexistentesAsync(IEnumerable<string> lotesOrigen)
    {
        await EnsureSchemaAsync();
        using var cn = _factory.Create();
        return await EmbarquesHelper.ObtenerLotesOrigenInexistentesAsync(cn, Prefijo, lotesOrigen);
    }

    public async Task<IReadOnlyList<EmbarqueLoteDisponibilidadDto>> ObtenerDisponibilidadPorLotesAsync(IEnumerable<string> lotesOrigen)
    {
        await EnsureSchemaAsync();
        using var cn = _factory.Create();
        return await EmbarquesHelper.ObtenerDisponibilidadAsync(cn, Prefijo, lotesOrigen);
    }

    /// <summary>
    /// Commit comes only after the helper returns. Any exception rolls back the draft rows written
    /// so far and is rethrown to the caller.
    /// </summary>
    public async Task GuardarBorradorAsync(string folioEmbarque, string destino, int estacionId, bool registrarMovimientoCajas, IEnumerable<EmbarqueDetalle> detalles)
    {
        await EnsureSchemaAsync();
        using var cn = _factory.Create();
        await cn.OpenAsync();
        using var tx = cn.BeginTransaction();
        try
        {
            await EmbarquesHelper.GuardarBorradorAsync(cn, tx, Prefijo, Identidad, folioEmbarque, destino, estacionId, registrarMovimientoCajas, detalles);
            tx.Commit();
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    public async Task<EmbarqueBorradorDto?> ObtenerBorradorPendienteAsync(int estacionId)
    {
        await EnsureSchemaAsync();
        using var cn = _factory.Create();
        return await EmbarquesHelper.ObtenerBorradorPendienteAsync(cn, Prefijo, estacionId);
    }

    /// <summary>
    /// A null folioEmbarque is passed on to the helper as null. Which drafts of the station are
    /// removed in that case is decided there.
    /// </summary>
    public async Task BorrarBorradorAsync(int estacionId, string? folioEmbarque = null)
    {
        await EnsureSchemaAsync();
        using var cn = _factory.Create();
        await cn.OpenAsync();
        using var tx = cn.BeginTransaction();
        await EmbarquesHelper.BorrarBorradorAsync(cn, tx, Prefijo, estacionId, folioEmbarque);
        tx.Commit();
    }

    /// <summary>
    /// Shipment, box stock and box movements commit together; a shortage of boxes in stock
    /// (CajaInventarioHelper throws) rolls the whole shipment back and keeps the draft.
    /// </summary>
    public async Task GuardarAsync(string folioEmbarque, string destino, int estacionId, bool registrarMovimientoCajas, IEnumerable<EmbarqueDetalle> detalles)
    {
        await EnsureSchemaAsync();
        // The details are materialized once because they are read twice: by the helper's save and
        // again by CajasPorTipo when grouping boxes.
        var lista = detalles.ToList();
        using var cn = _factory.Create();
        await cn.OpenAsync();
        using var tx = cn.BeginTransaction();
        try
        {
            await EmbarquesHelper.GuardarAsync(cn, tx, Prefijo, Identidad, folioEmbarque, destino, estacionId, registrarMovimientoCajas, lista);

            // One 'SalidaEmbarque' movement per box type, to the shipment's customer.
            if (registrarMovimientoCajas)
            {
                // The destination text is split into the customer key and name that go on each
                // movement row.
                var (claveCliente, nombreCliente) = EmbarquesHelper.SepararDestino(destino);
                // CajasPorTipo yields one (cajaId, cantidad) pair per box type. For example,
                // detail lines of 40 and 20 boxes of type 3 give a single pair (3, 60), so one
                // stock change and one movement row.
                foreach (var (cajaId, cantidad) in EmbarquesHelper.CajasPorTipo(lista))
                {
                    // The stock is reduced before the movement row is written, on the same
                    // connection and transaction. If there are too few boxes, the exception skips
                    // the insert and reaches the rollback below.
                    await CajaInventarioHelper.RegistrarSalidaEmbarqueAsync(cn, tx, cajaId, cantidad);
                    // The movement's FolioLote column holds the trimmed shipment folio. A null
                    // folio is stored as an empty string rather than failing the insert.
                    await cn.ExecuteAsync(@"INSERT INTO dbo.CajaMovimientos
(
    CodigoProveedor,
    ClaveCliente,
    NombreCliente,
    CajaId,
    TipoMovimiento,
    Cantidad,
    FolioLote,
    EstacionId,
    Observaciones
)
VALUES
(
    '',
    @ClaveCliente,
    @NombreCliente,
    @CajaId,
    'SalidaEmbarque',
    @Cantidad,
    @FolioLote,
    @EstacionId,
    @Observaciones
);",
                        new
                        {
                            ClaveCliente = claveCliente,
                            NombreCliente = nombreCliente,
                            CajaId = cajaId,
                            Cantidad = cantidad,
                            FolioLote = (folioEmbarque ?? "").Trim(),
                            EstacionId = estacionId,
                            Observaciones = EmbarquesHelper.ObservacionesSalida
                        }, tx);
                }
            }

            // Nothing is visible to other connections until this commit: shipment, stock and
            // movements succeed or fail together.
            tx.Commit();
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Null for an unknown folio, which the view checks for.
    /// </summary>
    public async Task<EmbarqueTicketDto?> ObtenerTicketAsync(string folioEmbarque)
    {
        await EnsureSchemaAsync();
        using var cn = _factory.Create();
        return await EmbarquesHelper.ObtenerTicketAsync(cn, Prefijo, folioEmbarque);
    }

    /// <summary>
    /// The same active causes as the rejects screen, which also ensures their table.
    /// </summary>
    public Task<List<CausaBorradoDto>> ObtenerCausasBorradoAsync() => new SalidasRepository(_factory).ObtenerCausasBorradoAsync();

    /// <summary>
    /// The row is written through the helper on its own connection, outside any transaction, so it
    /// does not depend on a later shipment save.
    /// </summary>
    public async Task InsertarSupLogAsync(string folioEmbarque, int estacionId, string pallet, decimal pesoNetoKg, decimal taraKg, int cajas, int causaId, string usuario, string? lotesOrigenTexto)
    {
        await EnsureSchemaAsync();
        using var cn = _factory.Create();
        await EmbarquesHelper.InsertarSupLogAsync(cn, Prefijo, folioEmbarque, estacionId, pallet, pesoNetoKg, taraKg, cajas, causaId, usuario, lotesOrigenTexto);
    }

    /// <summary>
    /// Embarques, EmbarquesDetalle, EmbarquesDetalleOrigen, the box catalogue, CajaMovimientos and
    /// the box inventory come from the reports' own setup; this adds what only shipments use, with
    /// the SQLite demo schema as the model. Every step is guarded, so it can run on any database.
    /// </summary>
    private async Task EnsureSchemaAsync()
    {
        // A fast path that avoids the semaphore once the schema is in place.
        if (_schemaEnsured)
            return;

        await _schemaLock.WaitAsync();
        try
        {
            // Checked again after entering, because a caller that was waiting may find that the
            // previous holder already finished the scripts.
            if (_schemaEnsured)
                return;

            using var cn = _factory.Create();
            // Creates or extends the box catalogue tables before the shipment scripts run.
            await ReportesRepository.EnsureCatalogosCajasAsync(cn);

            // Each step checks the column with COL_LENGTH or the table with OBJECT_ID before
            // altering or creating it, so rerunning the batch changes nothing. Adding a NOT NULL
            // column with a DEFAULT fills the rows already in the table with that default, for
            // example RegistrarMovimientoCajas = 1 on existing shipments.
            const string sql = @"IF COL_LENGTH('dbo.Embarques', 'RegistrarMovimientoCajas') IS NULL
BEGIN
    ALTER TABLE dbo.Embarques
    ADD RegistrarMovimientoCajas BIT NOT NULL CONSTRAINT DF_Embarques_RegistrarMovimientoCajas DEFAULT (1);
END;

IF COL_LENGTH('dbo.EmbarquesDetalle', 'CajaId') IS NULL
BEGIN
    ALTER TABLE dbo.EmbarquesDetalle
    ADD CajaId INT NOT NULL CONSTRAINT DF_EmbarquesDetalle_CajaId DEFAULT (0);
END;

IF OBJECT_ID('dbo.EmbarquesBorrador', 'U') IS NULL
BEGIN
    CREATE TABLE dbo.EmbarquesBorrador
    (
        BorradorId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        FolioEmbarque NVARCHAR(20) NOT NULL,
        Destino NVARCHAR(150) NOT NULL,
        EstacionId INT NOT NULL,
        RegistrarMovimientoCajas BIT NOT NULL CONSTRAINT DF_EmbarquesBorrador_RegistrarMovimientoCajas DEFAULT (1),
        FechaActualizacion DATETIME2 NOT NULL CONSTRAINT DF_EmbarquesBorrador_FechaActualizacion DEFAULT (SYSDATETIME())
    );
END;

IF OBJECT_ID('dbo.EmbarquesBorradorDetalle', 'U') IS NULL
BEGIN
    CREATE TABLE dbo.EmbarquesBorradorDetalle
    (
        BorradorDetalleId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        BorradorId INT NOT NULL,
        FolioLote NVARCHAR(20) NOT NULL,
        LotesOrigenTexto NVARCHAR(500) NOT NULL CONSTRAINT DF_EmbarquesBorradorDetalle_LotesOrigenTexto DEFAULT (''),
        Pallet NVARCHAR(20) NOT NULL,
        CajaId INT NOT NULL CONSTRAINT DF_EmbarquesBorradorDetalle_CajaId DEFAULT (0),
        PesoKg DECIMAL(18,3) NOT NULL,
        Cajas INT NOT NULL,
        TaraKg DECIMAL(18,3) NOT NULL,
        PesoBrutoKg DECIMAL(18,3) NOT NULL,
        TarimaKg DECIMAL(18,3) NOT NULL
    );
END;

IF OBJECT_ID('dbo.EmbarquesBorradorDetalleOrigen', 'U') IS NULL
BEGIN
    CREATE TABLE dbo.EmbarquesBorradorDetalleOrigen
    (
        EmbarqueBorradorDetalleOrigenId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        BorradorDetalleId INT NOT NULL,
        FolioLoteOrigen NVARCHAR(20) NOT NULL,
        PesoKg DECIMAL(18,3) NOT NULL CONSTRAINT DF_EmbarquesBorradorDetalleOrigen_PesoKg DEFAULT (0)
    );
END;

IF OBJECT_ID('dbo.SupLogEmbarques', 'U') IS NULL
BEGIN
    CREATE TABLE dbo.SupLogEmbarques
    (
        SupLogEmbarqueId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        FolioEmbarque NVARCHAR(20) NOT NULL,
        EstacionId INT NOT NULL,
        Pallet NVARCHAR(20) NOT NULL,
        PesoNetoKg DECIMAL(18,3) NOT NULL,
        TaraKg DECIMAL(18,3) NOT NULL,
        Cajas INT NOT NULL,
        CausaId INT NOT NULL,
        Usuario NVARCHAR(100) NOT NULL,
        LotesOrigenTexto NVARCHAR(500) NOT NULL CONSTRAINT DF_SupLogEmbarques_LotesOrigenTexto DEFAULT (''),
        FechaRegistro DATETIME2 NOT NULL CONSTRAINT DF_SupLogEmbarques_FechaRegistro DEFAULT (SYSDATETIME())
    );
END;";

            await cn.ExecuteAsync(sql);
            _schemaEnsured = true;
        }
        finally
        {
            // Released in finally so that a failed script does not leave later callers waiting
            // forever.
            _schemaLock.Release();
        }
    }
}
