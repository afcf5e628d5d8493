/*
 * Deletes draft weighing data for a lot folio and station, either all of it or one pallet's share.
 * Each public method opens its own connection and calls EnsureCajaSchemaAsync. It then deletes
 * matching draft box rows and calls a stored procedure for the rest of the draft.
 */
using Dapper;
using Microsoft.Data.SqlClient;
using SistemaPesaje.Data.Sql;
using SistemaPesaje.Application.Interfaces;
using SistemaPesaje.Application.Reports.Dtos;
using SistemaPesaje.Domain.Entities;

namespace SistemaPesaje.Data.Repositories;

public sealed partial class PesajeRepository : IPesajeRepository
{
    /// <summary>
    /// NetKg is read from the row's PesoKg column, not a column named KgNeto.
    /// </summary>
    private PesajeTicketDetalleDto MapTicketDetalle(dynamic x) => new() { Pallet = SafeStr(x, "Pallet"), KgNeto = SafeDec(x, "PesoKg"), Cajas = SafeInt(x, "Cajas"), TaraKg = SafeDec(x, "TaraKg") };
    private sealed class PesajeBorradorCajaRow
    {
        public int CajaId { get; set; }
        public string Pallet { get; set; } = "";
        public int Cantidad { get; set; }
    }

    public async Task BorrarBorradorAsync(string folioLote, int estacionId)
    {
        await using var connection = _factory.Create();
        await EnsureCajaSchemaAsync(connection);

        // Box rows carry only BorradorId, so the join to the draft lot is what filters them by
        // folio and station.
        const string sqlDelete = @"DELETE c
FROM dbo.PesajeBorradorDetalleCajas c
INNER JOIN dbo.PesajeBorradorLote l
    ON l.BorradorId = c.BorradorId
WHERE l.FolioLote = @FolioLote
  AND l.EstacionId = @EstacionId;";

        await connection.ExecuteAsync(sqlDelete, new
        {
            FolioLote = folioLote,
            EstacionId = estacionId
        });

        // No transaction spans the two calls, so if this procedure fails the box rows stay
        // deleted.
        await connection.ExecuteAsync(@"dbo.sp_Borrador_Borrar",
            new { FolioLote = folioLote, EstacionId = estacionId },
            commandType: System.Data.CommandType.StoredProcedure);
    }


    public async Task BorrarBorradoresPorPalletAsync(string folioLote, int estacionId, string pallet)
    {
        await using var connection = _factory.Create();
        await EnsureCajaSchemaAsync(connection);

        // Same join as the full delete, narrowed by pallet; boxes on other pallets of the lot
        // remain.
        const string sqlDelete = @"DELETE c
FROM dbo.PesajeBorradorDetalleCajas c
INNER JOIN dbo.PesajeBorradorLote l
    ON l.BorradorId = c.BorradorId
WHERE l.FolioLote = @FolioLote
  AND l.EstacionId = @EstacionId
  AND c.Pallet = @Pallet;";

        await connection.ExecuteAsync(sqlDelete, new
        {
            FolioLote = folioLote,
            EstacionId = estacionId,
            Pallet = pallet
        });

        await connection.ExecuteAsync(@"dbo.sp_Borrador_BorrarDetalle",
            new
            {
                FolioLote = folioLote,
                EstacionId = estacionId,
                Pallet = pallet
            },
            commandType: System.Data.CommandType.StoredProcedure);
    }
}
