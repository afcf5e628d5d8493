/*
 * Builds the weighing ticket for one lot. A stored procedure returns a header row and then the
 * pallet rows. Any header total of zero or less is replaced by the sum of the matching pallet
 * column. After the box schema check, a second query on the same open connection summarizes boxes
 * per box type together with the supplier's box inventory. Everything is combined into a
 * PesajeTicketDto.
 */
using System.Data;
using System.Data.Common;
using Dapper;
using SistemaPesaje.Application.Interfaces;
using SistemaPesaje.Application.Reports.Dtos;

namespace SistemaPesaje.Data.Repositories;

public sealed partial class PesajeRepository : IPesajeRepository
{
    public async Task<PesajeTicketDto?> GetTicketByLoteAsync(string folioLote, CancellationToken ct = default)
    {
        using var cn = _factory.Create();
        await cn.OpenAsync(ct);

        const string sql = "dbo.sp_Ticket_ObtenerPorLote";
        using var grid = await cn.QueryMultipleAsync(new CommandDefinition(
            sql,
            new { FolioLote = folioLote },
            commandType: CommandType.StoredProcedure,
            cancellationToken: ct));

        // 1) Cabecera
        var head = await grid.ReadSingleOrDefaultAsync<dynamic>();
        // A missing header means the lot was not found, so the pallet result set is never read.
        if (head == null) return null;

        // 2) Tarimas
        var rows = (await grid.ReadAsync<dynamic>()).ToList();

        var proveedor = SafeStr(head, "CodigoProveedor");

        // For example, KgTotales of 0 with pallets weighing 500.5 and 420 gives 920.5; tare and
        // box count fall back the same way.
        decimal kgNetos = SafeDec(head, "KgTotales");
        if (kgNetos <= 0)
        {
            kgNetos = 0;
            foreach (var x in rows)
                kgNetos += SafeDec(x, "PesoKg");
        }

        decimal taraKgTotal = SafeDec(head, "TaraKgTotal");
        if (taraKgTotal <= 0)
        {
            taraKgTotal = 0;
            foreach (var x in rows)
                taraKgTotal += SafeDec(x, "TaraKg");
        }

        int cajasTotal = SafeInt(head, "CajasTotal");
        if (cajasTotal <= 0)
        {
            cajasTotal = 0;
            foreach (var x in rows)
                cajasTotal += SafeInt(x, "Cajas");
        }

        // This runs before the box query on the open connection and passes no transaction.
        await EnsureCajaSchemaAsync(cn, null);

        // Box rows come from PesajeDetalleCajas, plus box counts from PesajeDetalle only for
        // pallets that have no PesajeDetalleCajas rows, so no pallet is counted from both tables.
        // An empty category counts as 'Propia'. For any category other than 'Proveedor', the
        // initial inventory is the stored quantity with the supplier plus the boxes received, so
        // 30 held and 12 received gives 42. For 'Proveedor' it is 0.
        const string sqlInvCajas = @"WITH CajasDetalle AS
(
    SELECT FolioLote, Pallet, CajaId, Cantidad
    FROM dbo.PesajeDetalleCajas
    WHERE FolioLote = @FolioLote

    UNION ALL

    SELECT pd.FolioLote, pd.Pallet, pd.CajaId, pd.Cajas AS Cantidad
    FROM dbo.PesajeDetalle pd
    WHERE pd.FolioLote = @FolioLote
      AND pd.CajaId IS NOT NULL
      AND pd.Cajas > 0
      AND NOT EXISTS
      (
          SELECT 1
          FROM dbo.PesajeDetalleCajas pdc
          WHERE pdc.FolioLote = pd.FolioLote
            AND pdc.Pallet = pd.Pallet
      )
)
SELECT
    cd.CajaId,
    CONCAT(t.Nombre, ' ', FORMAT(COALESCE(t.TamanoKg, 0), 'N0'), 'kg (', FORMAT(t.PesoKg, 'N2'), ' kg tara) - ',
        CASE WHEN COALESCE(NULLIF(t.CategoriaCaja, ''), 'Propia') = 'Proveedor' THEN 'Proveedor' ELSE 'Obvato' END) AS CajaNombre,
    COALESCE(NULLIF(t.CategoriaCaja, ''), 'Propia') AS CategoriaCaja,
    CASE
        WHEN COALESCE(NULLIF(t.CategoriaCaja, ''), 'Propia') = 'Proveedor' THEN 0
        ELSE COALESCE(MAX(ip.CantidadConProveedor), 0) + SUM(cd.Cantidad)
    END AS InventarioInicialConProveedor,
    SUM(cd.Cantidad) AS CajasRecibidas,
    COALESCE(MAX(ip.CantidadConProveedor), 0) AS InventarioConProveedor
FROM CajasDetalle cd
INNER JOIN dbo.Taras t
    ON t.TaraId = cd.CajaId
LEFT JOIN dbo.CajaInventarioProveedor ip
    ON ip.CajaId = cd.CajaId
   AND ip.CodigoProveedor = @CodigoProveedor
WHERE cd.CajaId IS NOT NULL
  AND cd.Cantidad > 0
GROUP BY cd.CajaId, t.Nombre, t.TamanoKg, t.PesoKg, t.CategoriaCaja
ORDER BY t.Nombre, t.TamanoKg;";

        // The inventory is matched by the supplier code read from the header.
        var inventarioCajas = (await cn.QueryAsync<CajaTicketResumenDto>(new CommandDefinition(
            sqlInvCajas,
            new { FolioLote = folioLote, CodigoProveedor = proveedor },
            cancellationToken: ct))
        ).ToList();

        var ticket = new PesajeTicketDto
        {
            Lote = SafeStr(head, "FolioLote"),
            ProveedorCodigo = proveedor,
            Estacion = SafeStr(head, "EstacionNombre"),
            KgNetos = kgNetos,
            TaraKgTotal = taraKgTotal,
            CajasTotal = cajasTotal,

            Tarimas = rows.Count,
            Detalle = rows.Select(x => new PesajeTicketDetalleDto
            {
                Pallet = SafeStr(x, "Pallet"),
                KgNeto = SafeDec(x, "PesoKg"),
                Cajas = SafeInt(x, "Cajas"),
                TaraKg = SafeDec(x, "TaraKg")
            }).ToList(),
            CajasInventario = inventarioCajas
        };

        return ticket;
    }
}
