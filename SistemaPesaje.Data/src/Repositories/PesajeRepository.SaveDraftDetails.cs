/*
 * Saves one pallet's weighing draft inside a single transaction. It upserts the lot draft to get
 * its id, then stores the lot's mango type. Next it upserts the pallet's detail row and sets its
 * box id. Last, it replaces the pallet's box breakdown rows. Every statement shares one connection
 * and transaction, so a failure at any step undoes all earlier writes and the exception is
 * rethrown.
 */
using Dapper;
using Microsoft.Data.SqlClient;
using System.Data;
using SistemaPesaje.Application.Interfaces;
using SistemaPesaje.Domain.Entities;

namespace SistemaPesaje.Data.Repositories;

public sealed partial class PesajeRepository : IPesajeRepository
{
    /// <summary>
    /// Identifies one pallet within a lot keyed by folio, supplier and station. The cajasDetalle
    /// argument may be null.
    /// </summary>
    public async Task SaveDraftDetailsAsync(
        string folioLote,
        string codigoProveedor,
        int    estacionId,
        string tipoMango,
        string pallet,
        decimal pesoNetoKg,
        decimal taraKg,
        decimal pesoBrutoKg,
        int    cajas,
        decimal tarimaKg,
        int    cajaId,
        IEnumerable<PesajeDetalleCaja>? cajasDetalle)
    {
        using var conn = _factory.Create();
        await conn.OpenAsync();
        using var tx = conn.BeginTransaction();

        try
        {
            var p = new DynamicParameters();
            p.Add("@FolioLote",      folioLote);
            p.Add("@CodigoProveedor",codigoProveedor);
            p.Add("@EstacionId",     estacionId);
            // This output parameter is filled by the procedure and can only be read after
            // ExecuteAsync completes.
            p.Add("@BorradorId",     dbType: DbType.Int32, direction: ParameterDirection.Output);

            await conn.ExecuteAsync(
                "dbo.sp_Borrador_UpsertLote",
                p, tx, commandType: CommandType.StoredProcedure);

            // This id links the mango type update, the detail upsert and the box rows to the same
            // draft lot.
            var borradorId = p.Get<int>("@BorradorId");

            // Both run inside the transaction and before the UPDATE statements that reference the
            // TipoMango and CajaId columns.
            await EnsureTipoMangoColumnsAsync(conn, tx);
            await EnsureCajaSchemaAsync(conn, tx);

            // Guarda el tipo de mango en el lote
            await conn.ExecuteAsync(
                @"UPDATE dbo.PesajeBorradorLote
                  SET TipoMango = @TipoMango
                  WHERE BorradorId = @BorradorId;",
                new { BorradorId = borradorId, TipoMango = NormalizarTipoMango(tipoMango) },
                transaction: tx);

            await conn.ExecuteAsync(
                "dbo.sp_Borrador_UpsertDetalle",
                new
                {
                    BorradorId = borradorId,
                    Pallet     = pallet,
                    PesoNetoKg = pesoNetoKg,
                    TaraKg     = taraKg,
                    PesoBrutoKg= pesoBrutoKg,
                    Cajas      = cajas,
                    TarimaKg   = tarimaKg
                },
                tx,
                commandType: CommandType.StoredProcedure);

            await conn.ExecuteAsync(
                @"UPDATE dbo.PesajeBorradorDetalle
SET CajaId = @CajaId
WHERE BorradorId = @BorradorId
  AND Pallet = @Pallet;",
                new
                {
                    BorradorId = borradorId,
                    Pallet = pallet,
                    CajaId = cajaId > 0 ? cajaId : (int?)null
                },
                transaction: tx);

            var detalleCajas = NormalizarCajasDetalle(cajaId, cajas, cajasDetalle);

            // Deleting first and then inserting means that saving the same pallet again replaces
            // its box list instead of adding duplicate rows.
            await conn.ExecuteAsync(
                @"DELETE FROM dbo.PesajeBorradorDetalleCajas
WHERE BorradorId = @BorradorId
  AND Pallet = @Pallet;",
                new { BorradorId = borradorId, Pallet = pallet },
                transaction: tx);

            // Runs one INSERT per normalized item. An empty result leaves the pallet with no box
            // rows.
            foreach (var item in detalleCajas)
            {
                await conn.ExecuteAsync(
                    @"INSERT INTO dbo.PesajeBorradorDetalleCajas (BorradorId, Pallet, CajaId, Cantidad)
VALUES (@BorradorId, @Pallet, @CajaId, @Cantidad);",
                    new
                    {
                        BorradorId = borradorId,
                        Pallet = pallet,
                        item.CajaId,
                        item.Cantidad
                    },
                    transaction: tx);
            }

            tx.Commit();
        }
        catch
        {
            // Rolls back every step since BeginTransaction. The bare throw keeps the original
            // exception and its stack trace.
            tx.Rollback();
            throw;
        }
    }
}
