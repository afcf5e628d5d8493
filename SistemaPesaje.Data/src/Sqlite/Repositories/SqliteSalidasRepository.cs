/*
 * Stores outgoing pallet weighings in SQLite, keyed by lot, station and output type. Pallets are
 * first kept as a draft: a header row in SalidasBorradorLotes with pallet rows in
 * SalidasBorradorDetalle. Finalizing copies the newest draft's rows into SalidasDetalle and
 * deletes that draft, all in one transaction. The remaining reads give totals, the next pallet
 * label, a ticket and the list of pending drafts. The private helper at the end finds the newest
 * draft header, or creates one, inside the caller's transaction. Every text key is trimmed, with
 * null treated as empty, before it reaches SQL.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Data.Sqlite;
using SistemaPesaje.Application.Interfaces;
using SistemaPesaje.Application.Reports.Dtos;

namespace SistemaPesaje.Data.Sqlite.Repositories;

public sealed class SqliteSalidasRepository : ISalidasRepository
{
    /// <summary>
    /// Each method creates and disposes its own connection, so the repository keeps no state
    /// between calls beyond this factory.
    /// </summary>
    private readonly SqliteConnectionFactory _factory;
    public SqliteSalidasRepository(SqliteConnectionFactory factory) {
        _factory = factory;
    }

    /// <inheritdoc />
    public async Task GuardarBorradorAsync(string folioLote, int estacionId, byte tipoSalida, string pallet, decimal pesoNetoKg, decimal taraKg, decimal pesoBrutoKg, int cajas, decimal tarimaKg)
    {
        using var cn = _factory.Create();
        await cn.OpenAsync();
        using var tx = cn.BeginTransaction();

        // With crear: true, the first pallet saved for a lot creates the header row. This runs in
        // the same transaction, so the header and its first pallet commit together or not at all.
        var borradorId = await ObtenerOCrearBorradorAsync(cn, tx, folioLote, estacionId, tipoSalida, crear: true);

        // The delete followed by the insert makes saving replace a pallet. Saving "P3" twice in
        // one draft leaves a single row holding the second set of weights.
        await cn.ExecuteAsync(@"DELETE FROM SalidasBorradorDetalle WHERE BorradorId = @BorradorId AND Pallet = @Pallet;", new { BorradorId = borradorId, Pallet = (pallet ?? "").Trim() }, tx);
        await cn.ExecuteAsync(@"INSERT INTO SalidasBorradorDetalle
(BorradorId, Pallet, PesoNetoKg, TaraKg, PesoBrutoKg, Cajas, TarimaKg)
VALUES (@BorradorId, @Pallet, @PesoNetoKg, @TaraKg, @PesoBrutoKg, @Cajas, @TarimaKg);",
        new { BorradorId = borradorId, Pallet = (pallet ?? "").Trim(), PesoNetoKg = pesoNetoKg, TaraKg = taraKg, PesoBrutoKg = pesoBrutoKg, Cajas = cajas, TarimaKg = tarimaKg }, tx);

        // If any step above throws, the transaction is disposed without this commit and rolls
        // back.
        tx.Commit();
    }

    /// <inheritdoc />
    public async Task<(int BorradorId, List<dynamic> Detalle)?> ObtenerUltimoBorradorAsync(string folioLote, int estacionId, byte tipoSalida)
    {
        using var cn = _factory.Create();
        // Several headers can match the same lot, station and type. The newest by Fecha is taken,
        // with the higher BorradorId breaking ties.
        var borradorId = await cn.QuerySingleOrDefaultAsync<int?>(@"SELECT BorradorId
FROM SalidasBorradorLotes
WHERE FolioLote = @FolioLote AND EstacionId = @EstacionId AND TipoSalida = @TipoSalida
ORDER BY Fecha DESC, BorradorId DESC
LIMIT 1;", new { FolioLote = (folioLote ?? "").Trim(), EstacionId = estacionId, TipoSalida = tipoSalida });

        // Null means no header exists. A header with no pallet rows still returns its id with an
        // empty list.
        if (borradorId is null) {
            return null;
        }

        var registros = (await cn.QueryAsync<dynamic>(@"SELECT Pallet, PesoNetoKg, TaraKg, PesoBrutoKg, Cajas, TarimaKg
FROM SalidasBorradorDetalle
WHERE BorradorId = @BorradorId
ORDER BY Pallet;", new { BorradorId = borradorId.Value })).ToList();

        return (borradorId.Value, registros);
    }

    /// <inheritdoc />
    public async Task BorrarBorradorAsync(string folioLote, int estacionId, byte tipoSalida)
    {
        using var cn = _factory.Create();
        await cn.OpenAsync();
        using var tx = cn.BeginTransaction();

        // With crear: false, the helper returns 0 when no draft exists. Nothing is deleted in that
        // case, and the empty transaction is still committed.
        var borradorId = await ObtenerOCrearBorradorAsync(cn, tx, folioLote, estacionId, tipoSalida, crear: false);
        if (borradorId > 0) {
            // Detail rows are removed before their header, so no pallet row is left pointing at a
            // missing header.
            await cn.ExecuteAsync(@"DELETE FROM SalidasBorradorDetalle WHERE BorradorId = @BorradorId;", new { BorradorId = borradorId }, tx);
            await cn.ExecuteAsync(@"DELETE FROM SalidasBorradorLotes WHERE BorradorId = @BorradorId;", new { BorradorId = borradorId }, tx);
        }

        tx.Commit();
    }

    /// <inheritdoc />
    public async Task BorrarBorradorDetalleAsync(string folioLote, int estacionId, byte tipoSalida, string pallet)
    {
        using var cn = _factory.Create();
        // This single statement removes the pallet from every draft header matching the lot,
        // station and type, not only the newest one.
        await cn.ExecuteAsync(@"DELETE FROM SalidasBorradorDetalle
WHERE Pallet = @Pallet
  AND BorradorId IN (
      SELECT BorradorId FROM SalidasBorradorLotes
      WHERE FolioLote = @FolioLote AND EstacionId = @EstacionId AND TipoSalida = @TipoSalida
  );",
        new { FolioLote = (folioLote ?? "").Trim(), EstacionId = estacionId, TipoSalida = tipoSalida, Pallet = (pallet ?? "").Trim() });
    }

    /// <inheritdoc />
    public async Task GuardarDefinitivoDesdeBorradorAsync(string folioLote, int estacionId, byte tipoSalida)
    {
        using var cn = _factory.Create();
        await cn.OpenAsync();
        using var tx = cn.BeginTransaction();

        // The demo limit check for SalidasDetalle runs first, inside the transaction. If it
        // throws, nothing has been written.
        await SqliteDemoLimits.EnsureCanInsertAsync(cn, "SalidasDetalle", tx);

        var borradorId = await ObtenerOCrearBorradorAsync(cn, tx, folioLote, estacionId, tipoSalida, crear: false);
        // Here 0 is the helper's signal that no draft header was found.
        if (borradorId <= 0) {
            throw new InvalidOperationException("No hay borrador de salida para guardar.");
        }

        // Only the newest draft's rows are copied, and the draft's PesoNetoKg becomes PesoKg in
        // the final table. A draft with no rows copies nothing, but its header is still deleted
        // below.
        await cn.ExecuteAsync(@"INSERT INTO SalidasDetalle
(FolioLote, EstacionId, TipoSalida, Pallet, PesoKg, TaraKg, PesoBrutoKg, Cajas, TarimaKg)
SELECT @FolioLote, @EstacionId, @TipoSalida, Pallet, PesoNetoKg, TaraKg, PesoBrutoKg, Cajas, TarimaKg
FROM SalidasBorradorDetalle
WHERE BorradorId = @BorradorId;",
        new { FolioLote = (folioLote ?? "").Trim(), EstacionId = estacionId, TipoSalida = tipoSalida, BorradorId = borradorId }, tx);

        // The moved rows and their header are deleted in the same transaction as the copy, so a
        // pallet never ends up both final and still in a draft.
        await cn.ExecuteAsync(@"DELETE FROM SalidasBorradorDetalle WHERE BorradorId = @BorradorId;", new { BorradorId = borradorId }, tx);
        await cn.ExecuteAsync(@"DELETE FROM SalidasBorradorLotes WHERE BorradorId = @BorradorId;", new { BorradorId = borradorId }, tx);

        tx.Commit();
    }

    /// <inheritdoc />
    public async Task<List<CausaBorradoDto>> ObtenerCausasBorradoAsync()
    {
        using var cn = _factory.Create();
        // Only active causes are returned, sorted by Orden and then by Nombre.
        return (await cn.QueryAsync<CausaBorradoDto>(
            "SELECT CausaId, Nombre FROM CausasBorrado WHERE Activa = 1 ORDER BY Orden, Nombre;")).ToList();
    }

    /// <inheritdoc />
    public async Task InsertarSupLogAsync(string folioLote, int estacionId, byte tipoSalida, string pallet, decimal pesoNetoKg, decimal taraKg, int cajas, int causaId, string usuario)
    {
        using var cn = _factory.Create();
        // The log row is written on its own, with no transaction, and it does not touch the draft
        // or final tables.
        await cn.ExecuteAsync(
            @"INSERT INTO SupLogSalidas (FolioLote, EstacionId, TipoSalida, Pallet, PesoNetoKg, TaraKg, Cajas, CausaId, Usuario)
VALUES (@FolioLote, @EstacionId, @TipoSalida, @Pallet, @PesoNetoKg, @TaraKg, @Cajas, @CausaId, @Usuario);",
            new
            {
                FolioLote = (folioLote ?? "").Trim(),
                EstacionId = estacionId,
                TipoSalida = tipoSalida,
                Pallet = (pallet ?? "").Trim(),
                PesoNetoKg = pesoNetoKg,
                TaraKg = taraKg,
                Cajas = cajas,
                CausaId = causaId,
                Usuario = (usuario ?? "").Trim()
            });
    }

    /// <inheritdoc />
    public async Task<decimal> ObtenerTotalSalidaAsync(string folioLote, byte tipoSalida)
    {
        using var cn = _factory.Create();
        // There is no station filter, so this sums final pallets from all stations for the lot and
        // type. COALESCE turns an empty set into 0.
        return await cn.ExecuteScalarAsync<decimal>(@"SELECT COALESCE(SUM(PesoKg), 0) FROM SalidasDetalle WHERE FolioLote = @FolioLote AND TipoSalida = @TipoSalida;", new { FolioLote = (folioLote ?? "").Trim(), TipoSalida = tipoSalida });
    }

    /// <inheritdoc />
    public async Task<string> ObtenerSiguientePalletAsync(string folioLote, int estacionId, byte tipoSalida)
    {
        using var cn = _factory.Create();
        // Final pallets for the lot and type from any station are combined with the draft pallets
        // of this station only. Each label is trimmed and its leading P/p characters are stripped;
        // anything that is not a number counts as 0. Example: "P2", "p10" and "X" give 2, 10 and
        // 0, so the maximum is 10. With no rows, DefaultIfEmpty makes the maximum 0.
        var maximo = (await cn.QueryAsync<string>(
            @"SELECT Pallet FROM SalidasDetalle
WHERE FolioLote = @FolioLote AND TipoSalida = @TipoSalida
UNION ALL
SELECT d.Pallet
FROM SalidasBorradorDetalle d
INNER JOIN SalidasBorradorLotes b ON b.BorradorId = d.BorradorId
WHERE b.FolioLote = @FolioLote AND b.EstacionId = @EstacionId AND b.TipoSalida = @TipoSalida;",
            new { FolioLote = (folioLote ?? "").Trim(), EstacionId = estacionId, TipoSalida = tipoSalida }))
            .ToList()
            .Select(x => (x ?? "").Trim().TrimStart('P', 'p'))
            .Select(x => int.TryParse(x, out var n) ? n : 0)
            .DefaultIfEmpty(0)
            .Max();

        // Continuing the example, a maximum of 10 gives "P11", and an empty lot gives "P1".
        return $"P{maximo + 1}";
    }

    /// <inheritdoc />
    public async Task<SalidasTicketDto?> ObtenerTicketAsync(string folioLote, byte tipoSalida)
    {
        using var cn = _factory.Create();

        // The left join lets a lot with no final pallets still return a header with zero totals;
        // null comes back only when the lot itself does not exist. The station shown is the one
        // where the last pallet of that type was saved, as on SQL Server.
        var cab = await cn.QuerySingleOrDefaultAsync<dynamic>(
            @"SELECT l.FolioLote, l.CodigoProveedor,
       COALESCE((SELECT e.Nombre FROM SalidasDetalle u INNER JOIN Estaciones e ON e.EstacionId = u.EstacionId
                 WHERE u.FolioLote = l.FolioLote AND u.TipoSalida = @TipoSalida ORDER BY u.SalidaDetalleId DESC LIMIT 1), '') AS EstacionNombre,
       @TipoSalida AS TipoSalida,
       COALESCE(SUM(s.PesoKg), 0) AS KgSalida,
       COALESCE(SUM(s.TaraKg), 0) AS TaraKgTotal,
       COALESCE(SUM(s.Cajas), 0) AS CajasTotal
FROM Lotes l
LEFT JOIN SalidasDetalle s ON s.FolioLote = l.FolioLote AND s.TipoSalida = @TipoSalida
WHERE l.FolioLote = @FolioLote
GROUP BY l.FolioLote, l.CodigoProveedor;",
            new { FolioLote = (folioLote ?? "").Trim(), TipoSalida = tipoSalida });

        if (cab == null) {
            return null;
        }

        // The ordering is done on the Pallet text, so a label like "P10" comes before "P2".
        var detalle = (await cn.QueryAsync<SalidasTicketDetalleDto>(
            @"SELECT Pallet, PesoKg AS KgNeto, Cajas, TaraKg
FROM SalidasDetalle
WHERE FolioLote = @FolioLote AND TipoSalida = @TipoSalida
ORDER BY Pallet;",
            new { FolioLote = (folioLote ?? "").Trim(), TipoSalida = tipoSalida })).ToList();

        // The header columns come back as dynamic values whose SQLite types can vary, so each one
        // is converted explicitly. Tarimas is simply the number of final pallet rows read above.
        return new SalidasTicketDto {
            Lote = (Convert.ToString(cab.FolioLote) ?? ""),
            ProveedorCodigo = (Convert.ToString(cab.CodigoProveedor) ?? ""),
            Estacion = (Convert.ToString(cab.EstacionNombre) ?? ""),
            TipoSalida = tipoSalida,
            KgSalida = Convert.ToDecimal(cab.KgSalida),
            TaraKgTotal = Convert.ToDecimal(cab.TaraKgTotal),
            CajasTotal = Convert.ToInt32(cab.CajasTotal),
            Tarimas = detalle.Count,
            Detalle = detalle
        };
    }

    /// <inheritdoc />
    public async Task<List<SalidasBorradorPendienteDto>> ObtenerBorradoresPendientesAsync(int estacionId)
    {
        using var cn = _factory.Create();
        // All draft headers for the station are listed, newest first. The same lot and type can
        // appear more than once.
        return (await cn.QueryAsync<SalidasBorradorPendienteDto>(
            @"SELECT FolioLote, TipoSalida, BorradorId
FROM SalidasBorradorLotes
WHERE EstacionId = @EstacionId
ORDER BY Fecha DESC, BorradorId DESC;",
            new { EstacionId = estacionId })).ToList();
    }

    /// <summary>
    /// Returns the id of the newest matching draft header. When none exists, it returns 0 if crear
    /// is false, or inserts a header and returns its id if crear is true. It always runs on the
    /// caller's open connection and transaction.
    /// </summary>
    private static async Task<int> ObtenerOCrearBorradorAsync(SqliteConnection cn, SqliteTransaction tx, string folioLote, int estacionId, byte tipoSalida, bool crear)
    {
        var folio = (folioLote ?? "").Trim();

        var borradorId = await cn.QuerySingleOrDefaultAsync<int?>(@"SELECT BorradorId
FROM SalidasBorradorLotes
WHERE FolioLote = @FolioLote AND EstacionId = @EstacionId AND TipoSalida = @TipoSalida
ORDER BY Fecha DESC, BorradorId DESC
LIMIT 1;", new { FolioLote = folio, EstacionId = estacionId, TipoSalida = tipoSalida }, tx);

        // An existing header is returned as is. When crear is false, the missing case becomes 0
        // instead of a new row.
        if (borradorId is not null || !crear) {
            return borradorId ?? 0;
        }

        await cn.ExecuteAsync(@"INSERT INTO SalidasBorradorLotes (FolioLote, EstacionId, TipoSalida, Fecha)
VALUES (@FolioLote, @EstacionId, @TipoSalida, CURRENT_TIMESTAMP);", new { FolioLote = folio, EstacionId = estacionId, TipoSalida = tipoSalida }, tx);
        // last_insert_rowid() reports the rowid of the insert just made on this same connection,
        // and that value is returned as the new draft id.
        return await cn.ExecuteScalarAsync<int>(@"SELECT last_insert_rowid();", null, tx);
    }
}
