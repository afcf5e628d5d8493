/*
 * Loads the latest draft weighing for a station, or null when the stored procedure returns no
 * header row. The procedure's first result set supplies the header and its second the per-pallet
 * detail rows. Box rows with a positive quantity are then fetched by draft id and attached to each
 * detail by pallet name, ignoring case.
 */
using System.Text.Json;
using System.Data;
using Dapper;
using SistemaPesaje.Application.Interfaces;
using SistemaPesaje.Application.Reports.Dtos;
using SistemaPesaje.Domain.Entities;

namespace SistemaPesaje.Data.Repositories;

public sealed partial class PesajeRepository : IPesajeRepository
{
    public async Task<PesajeBorradorDto?> GetUltimoBorradorPorEstacionAsync(int estacionId)
    {
        using var db = _factory.Create();
        await db.OpenAsync();
        // The schema checks run on the open connection before any read, with no transaction.
        await EnsureTipoMangoColumnsAsync(db, null);
        await EnsureCajaSchemaAsync(db, null);

        PesajeBorradorDto dto;
        int borradorId;
        List<dynamic> detRows;

        using (var multi = await db.QueryMultipleAsync(
            "dbo.sp_Borrador_UltimoPorEstacion",
            new { EstacionId = estacionId },
            commandType: CommandType.StoredProcedure))
        {
            var head = await multi.ReadSingleOrDefaultAsync<dynamic>();
            // No header means this station has no draft, and the detail result set is never read.
            if (head == null) return null;

            dto = new PesajeBorradorDto
            {
                FolioLote = SafeStr(head, "FolioLote"),
                CodigoProveedor = SafeStr(head, "CodigoProveedor"),
                TipoMango = SafeStr(head, "TipoMango"),
                EstacionId = SafeInt(head, "EstacionId")
            };

            borradorId = SafeInt(head, "BorradorId");

            // Detail rows are materialized while the grid reader is open, because it is disposed
            // before the box query reuses the connection.
            detRows = (await multi.ReadAsync<dynamic>(buffered: true)).ToList();
        }

        // A zero or negative draft id gives an empty lookup, so the indexing below still works and
        // adds no boxes. Null pallet names are grouped under the empty string.
        var cajasPorPallet = borradorId > 0
            ? (await db.QueryAsync<PesajeBorradorCajaRow>(
                    "SELECT Pallet, CajaId, Cantidad\n" +
                    "FROM dbo.PesajeBorradorDetalleCajas\n" +
                    "WHERE BorradorId = @BorradorId\n" +
                    "  AND Cantidad > 0;",
                    new { BorradorId = borradorId }))
                .ToLookup(x => x.Pallet ?? "", StringComparer.OrdinalIgnoreCase)
            : Enumerable.Empty<PesajeBorradorCajaRow>()
                .ToLookup(x => x.Pallet ?? "", StringComparer.OrdinalIgnoreCase);

        foreach (var det in detRows)
        {
            var item = new PesajeBorradorDetalleDto
            {
                Pallet = (string)det.Pallet,
                CajaId = SafeInt(det, "CajaId"),
                PesoNetoKg = (decimal)det.PesoNetoKg,
                TaraKg = (decimal)det.TaraKg,
                PesoBrutoKg = (decimal)det.PesoBrutoKg,
                Cajas = (int)det.Cajas,
                TarimaKg = (decimal)det.TarimaKg
            };

            // A lookup returns an empty sequence for a pallet it lacks, so a detail without boxes
            // keeps an empty list.
            foreach (var caja in cajasPorPallet[item.Pallet])
            {
                item.CajasDetalle.Add(new PesajeBorradorCajaDto
                {
                    CajaId = caja.CajaId,
                    Cantidad = caja.Cantidad
                });
            }

            dto.Detalles.Add(item);
        }

        return dto;
    }
}
