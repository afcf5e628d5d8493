/*
 * Records one reception weighing for a lot inside a single SQL transaction. It checks the folio,
 * runs the schema helpers, and creates the lot header if none exists. It then writes each pallet
 * with its box breakdown, marks the lot Cerrado with its total kilograms, and adds one Kardex
 * entry plus one inventory movement per box type. Every command shares the same connection and
 * transaction, so any failure rolls back the whole reception. Duplicate-key errors reach the
 * caller as a readable message.
 */
using System.Data;
using Dapper;
using Microsoft.Data.SqlClient;
using SistemaPesaje.Application.Interfaces;
using SistemaPesaje.Application.Reports.Dtos;
using SistemaPesaje.Domain.Entities;

namespace SistemaPesaje.Data.Repositories;

public sealed partial class PesajeRepository : IPesajeRepository
{
    /// <summary>
    /// The folio must be non-blank after trimming and at most 20 characters. An existing lot is
    /// reused only if it is not Cerrado. Because the final update sets Cerrado, a later call with
    /// the same folio is rejected.
    /// </summary>
    public async Task RegistrarPesajeAsync(
        string folioLote,
        string codigoProveedor,
        int estacionId,
        string? tipoMango,
        IEnumerable<PesajeDetalle> detalles)
    {
        // The connection must be open before BeginTransaction, and each command below passes tx,
        // as SqlClient requires once a local transaction is pending.
        using var conn = _factory.Create();
        await conn.OpenAsync();

        using var tx = conn.BeginTransaction();

        try
        {
            // ✅ Normaliza
            folioLote = (folioLote ?? "").Trim();

            if (string.IsNullOrWhiteSpace(folioLote))
                throw new InvalidOperationException("Captura el Folio de Lote.");

            // For example, a 21-character folio throws here, before any row is written.
            if (folioLote.Length > 20)
                throw new InvalidOperationException("El Folio de Lote no puede exceder 20 caracteres.");

            // ✅ Asegura campos auxiliares
            await EnsureTipoMangoColumnsAsync(conn, tx);
            // Both helpers run on the same connection and transaction before Lotes and the box
            // tables are read or written.
            await EnsureCajaSchemaAsync(conn, tx);

            // ✅ Validar estatus del lote antes de continuar
            var lote = await conn.QuerySingleOrDefaultAsync<(string? Estatus, string? CodigoProveedor, int EstacionId)>(@"SELECT Estatus, CodigoProveedor, EstacionId
                  FROM dbo.Lotes
                  WHERE FolioLote = @FolioLote",
                new { FolioLote = folioLote },
                transaction: tx);

            // With no matching row, Dapper returns the tuple's default of null, null and 0, so any
            // non-default field means the lot exists.
            if (lote.Estatus != null || lote.CodigoProveedor != null || lote.EstacionId != 0)
            {
                // The comparison ignores case, so "cerrado" also blocks the capture.
                if (string.Equals(lote.Estatus, "Cerrado", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException(
                        $"El lote '{folioLote}' ya existe y está CERRADO. Captura un folio diferente.");
            }

            // ✅ Si viene vacío/ausente (no se encontró), se inserta
            if (lote.Estatus == null && lote.CodigoProveedor == null && lote.EstacionId == 0)
            {
                // Only a new header takes the caller's provider and station; an existing lot keeps
                // its own values.
                await conn.ExecuteAsync(@"INSERT INTO dbo.Lotes (FolioLote, CodigoProveedor, EstacionId, TipoMango)
                      VALUES (@FolioLote, @CodigoProveedor, @EstacionId, @TipoMango)",
                    new
                    {
                        FolioLote = folioLote,
                        CodigoProveedor = codigoProveedor,
                        EstacionId = estacionId,
                        TipoMango = NormalizarTipoMango(tipoMango)
                    }, transaction: tx);
            }
            // Si el lote ya existe (y NO es "Cerrado"), se usa para múltiples pallets o ir cargando
            // No se inserta cabecera; conservará su Estatus, CodigoProveedor y EstacionId originales

            decimal total = 0m;
            // Maps CajaId to the number of boxes across all pallets in this call, for the
            // inventory steps after the loop.
            var entradasPorCaja = new Dictionary<int, int>();

            foreach (var d in detalles)
            {
                var cajasDetalle = NormalizarCajasDetalle(d);

                // A pallet with Cajas of 0 and no box lines is allowed and stored with a null
                // CajaId.
                if (cajasDetalle.Count == 0 && d.Cajas > 0)
                    throw new InvalidOperationException(
                        $"El pallet {d.Pallet} tiene cajas capturadas pero no tiene tipo de caja asociado.");

                // The summary row keeps the first box type and the sum of all lines, replacing
                // d.Cajas. For example, lines {3:10, 5:4} store CajaId 3 and Cajas 14.
                var cajaIdResumen = cajasDetalle.FirstOrDefault()?.CajaId ?? 0;
                var cantidadResumen = cajasDetalle.Sum(x => x.Cantidad);

                await conn.ExecuteAsync(@"INSERT INTO dbo.PesajeDetalle
                      (FolioLote, Pallet, PesoKg, Observaciones, EstacionId, Cajas, TaraKg, PesoBrutoKg, TarimaKg, CajaId)
                      VALUES (@FolioLote, @Pallet, @PesoKg, @Obs, @EstacionId, @Cajas, @TaraKg, @PesoBrutoKg, @TarimaKg, @CajaId)",
                    new
                    {
                        FolioLote = folioLote,
                        d.Pallet,
                        d.PesoKg,
                        Obs = d.Observaciones ?? "",
                        EstacionId = estacionId,
                        Cajas = cantidadResumen,
                        d.TaraKg,
                        d.PesoBrutoKg,
                        d.TarimaKg,
                        CajaId = cajaIdResumen > 0 ? cajaIdResumen : (int?)null
                    }, transaction: tx);

                // Clearing the pallet's earlier box lines first keeps PesajeDetalleCajas equal to
                // the breakdown inserted just below.
                await conn.ExecuteAsync(@"DELETE FROM dbo.PesajeDetalleCajas
WHERE FolioLote = @FolioLote
  AND Pallet = @Pallet;",
                    new
                    {
                        FolioLote = folioLote,
                        d.Pallet
                    }, transaction: tx);

                foreach (var caja in cajasDetalle)
                {
                    await conn.ExecuteAsync(@"INSERT INTO dbo.PesajeDetalleCajas (FolioLote, Pallet, CajaId, Cantidad)
VALUES (@FolioLote, @Pallet, @CajaId, @Cantidad);",
                        new
                        {
                            FolioLote = folioLote,
                            d.Pallet,
                            caja.CajaId,
                            caja.Cantidad
                        }, transaction: tx);

                    // For example, pallet A with box 3 ×10 and pallet B with box 3 ×5 leave entry
                    // 3 at 15.
                    entradasPorCaja[caja.CajaId] =
                        entradasPorCaja.TryGetValue(caja.CajaId, out var acumulado)
                            ? acumulado + caja.Cantidad
                            : caja.Cantidad;
                }

                // The lot total sums PesoKg only; tare, gross and pallet weights are stored but
                // not added.
                total += d.PesoKg;
            }

            // ✅ Cerrar lote (importante: esto evita que se quede abierto)
            await conn.ExecuteAsync(@"UPDATE dbo.Lotes
                  SET KgTotales = @Total,
                      Estatus = 'Cerrado',
                      TipoMango = @TipoMango
                  WHERE FolioLote = @FolioLote",
                new
                {
                    Total = total,
                    FolioLote = folioLote,
                    TipoMango = NormalizarTipoMango(tipoMango)
                }, transaction: tx);

            // One Entrada row holds the kilograms from this call, not one row per pallet.
            await conn.ExecuteAsync(@"INSERT INTO dbo.Kardex (FolioLote, TipoPesada, TipoMovimiento, Kg, EstacionId)
                  VALUES (@FolioLote, 'Reciba', 'Entrada', @Kg, @EstacionId)",
                new
                {
                    FolioLote = folioLote,
                    Kg = total,
                    EstacionId = estacionId
                }, transaction: tx);

            // Types whose total is zero or less get no inventory movement, although their lines
            // were already stored above.
            foreach (var entry in entradasPorCaja.Where(x => x.Value > 0))
            {
                await CajaInventarioHelper.RegistrarEntradaRecibaAsync(
                    conn,
                    tx,
                    entry.Key,
                    codigoProveedor,
                    entry.Value);

                await conn.ExecuteAsync(@"INSERT INTO dbo.CajaMovimientos
(
    CodigoProveedor,
    CajaId,
    TipoMovimiento,
    Cantidad,
    FolioLote,
    EstacionId,
    Observaciones
)
VALUES
(
    @CodigoProveedor,
    @CajaId,
    'EntradaReciba',
    @Cantidad,
    @FolioLote,
    @EstacionId,
    @Observaciones
);",
                    new
                    {
                        CodigoProveedor = codigoProveedor,
                        CajaId = entry.Key,
                        Cantidad = entry.Value,
                        FolioLote = folioLote,
                        EstacionId = estacionId,
                        Observaciones = "Entrada automática por reciba."
                    }, transaction: tx);
            }

            // Nothing is committed until the header, details, box lines, closing update, Kardex
            // and movements have all succeeded.
            tx.Commit();
        }
        catch (SqlException ex) when (ex.Number is 2627 or 2601)
        {
            // 2627 and 2601 are SQL Server's unique-constraint and unique-index violations. The
            // original exception is kept as the inner exception.
            tx.Rollback();
            throw new InvalidOperationException(
                "Registro duplicado: revisa que el lote no exista o que no estés repitiendo el mismo pallet.", ex);
        }
        catch
        {
            // Any other failure undoes all writes and is rethrown unchanged, with its stack trace
            // intact.
            tx.Rollback();
            throw;
        }
    }
}
