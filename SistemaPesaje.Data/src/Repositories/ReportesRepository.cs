/*
 * Serves the reporting screens with read-only SQL Server queries run through Dapper, and each
 * querying method opens and disposes its own connection from the factory. Lot reports share
 * LotesBaseCte, which turns reception, weighing, reject and shipment rows into one row per
 * received lot. Each of those methods appends its own SELECT and takes its parameters from
 * BuildDateParameters or a matching hand-built object. Shipment and crate reports use standalone
 * queries. Before querying, methods run Ensure steps that create or patch tables. The crate step
 * calls the shipment step, which calls the type step, so one call covers the tables its query
 * reads.
 */
using Dapper;
using Microsoft.Data.SqlClient;
using SistemaPesaje.Application.Interfaces;
using SistemaPesaje.Application.Reports.Dtos;
using SistemaPesaje.Data.Sql;

namespace SistemaPesaje.Data.Repositories;

/// <summary>
/// Read-only reporting over lots, shipments and crates; several methods also create missing
/// catalogue tables before querying, so the login needs DDL rights.
/// </summary>
public sealed class ReportesRepository : IReportesRepository
{
    /// <summary>
    /// Methods that query call Create themselves and dispose the connection with a using
    /// declaration, so no connection outlives a call or is shared between calls.
    /// </summary>
    private readonly DbConnectionFactory _factory;
    /// <summary>
    /// Folio that marks shipment origins with no real lot; the SQL compares it after trimming and
    /// upper-casing, so it must stay upper case.
    /// </summary>
    internal const string LoteSalidaLibre = "SL";
    /// <summary>
    /// Shipment destinations matching this text case-insensitively count as dehydration instead of
    /// customer shipments.
    /// </summary>
    internal const string DestinoDeshidratacion = "Deshidratacion";
    /// <summary>
    /// Destination text excluded from customer lists and customer shipment totals, like the
    /// dehydration destination.
    /// </summary>
    internal const string DestinoMerma = "Merma";
    internal const string CodigoStockInicial = "STOCK-INICIAL";

    private const string LotesBaseCte = @"
WITH Recibas AS
(
    SELECT
        l.FolioLote,
        l.CodigoProveedor,
        p.NombreCompleto,
        COALESCE(l.TipoMango, '') AS TipoMango,
        l.EstacionId,
        MIN(k.FechaMovimiento) AS FechaReciba,
        CAST(COALESCE(SUM(k.Kg), 0) AS decimal(18,3)) AS KgReciba
    FROM dbo.Lotes l
    INNER JOIN dbo.Proveedores p ON p.CodigoProveedor = l.CodigoProveedor
    INNER JOIN dbo.Kardex k
        ON k.FolioLote = l.FolioLote
       AND k.TipoMovimiento = 'Entrada'
       AND k.TipoPesada = 'Reciba'
    WHERE k.FechaMovimiento >= @Desde
      AND k.FechaMovimiento < @Hasta
      AND (@CodigoProveedor IS NULL OR l.CodigoProveedor = @CodigoProveedor)
      AND (@TipoMango IS NULL OR COALESCE(l.TipoMango, '') = @TipoMango)
    GROUP BY l.FolioLote, l.CodigoProveedor, p.NombreCompleto, COALESCE(l.TipoMango, ''), l.EstacionId
),
Pesaje AS
(
    SELECT
        d.FolioLote,
        COUNT(*) AS TarimasTotal,
        COALESCE(SUM(d.Cajas), 0) AS CajasTotal
    FROM dbo.PesajeDetalle d
    GROUP BY d.FolioLote
),
Salidas AS
(
    SELECT
        s.FolioLote,
        CAST(COALESCE(SUM(CASE WHEN s.TipoSalida = 1 THEN s.PesoKg ELSE 0 END), 0) AS decimal(18,3)) AS KgRezaga1,
        CAST(COALESCE(SUM(CASE WHEN s.TipoSalida = 2 THEN s.PesoKg ELSE 0 END), 0) AS decimal(18,3)) AS KgRezaga2
    FROM dbo.SalidasDetalle s
    GROUP BY s.FolioLote
),
EmbarquesAsignados AS
(
    SELECT
        o.FolioLoteOrigen AS FolioLote,
        CAST(
            COALESCE(SUM(
                CASE
                    WHEN COALESCE(o.PesoKg, 0) > 0 THEN o.PesoKg
                    WHEN c.TotalOrigenes > 0 THEN d.PesoKg / c.TotalOrigenes
                    ELSE 0
                END
            ), 0)
        AS decimal(18,3)) AS KgRezagaEmbarcada
    FROM dbo.EmbarquesDetalleOrigen o
    INNER JOIN dbo.EmbarquesDetalle d
        ON d.EmbarqueDetalleId = o.EmbarqueDetalleId
    INNER JOIN
    (
        SELECT EmbarqueDetalleId, COUNT(*) AS TotalOrigenes
        FROM dbo.EmbarquesDetalleOrigen
        GROUP BY EmbarqueDetalleId
    ) c
        ON c.EmbarqueDetalleId = o.EmbarqueDetalleId
    WHERE UPPER(LTRIM(RTRIM(o.FolioLoteOrigen))) <> @LoteSalidaLibre
    GROUP BY o.FolioLoteOrigen
),
EmbarquesDeshidratacion AS
(
    SELECT
        o.FolioLoteOrigen AS FolioLote,
        CAST(
            COALESCE(SUM(
                CASE
                    WHEN COALESCE(o.PesoKg, 0) > 0 THEN o.PesoKg
                    WHEN c.TotalOrigenes > 0 THEN d.PesoKg / c.TotalOrigenes
                    ELSE 0
                END
            ), 0)
        AS decimal(18,3)) AS KgDeshidratacionCapturada
    FROM dbo.EmbarquesDetalleOrigen o
    INNER JOIN dbo.EmbarquesDetalle d
        ON d.EmbarqueDetalleId = o.EmbarqueDetalleId
    INNER JOIN dbo.Embarques e
        ON e.EmbarqueId = d.EmbarqueId
    INNER JOIN
    (
        SELECT EmbarqueDetalleId, COUNT(*) AS TotalOrigenes
        FROM dbo.EmbarquesDetalleOrigen
        GROUP BY EmbarqueDetalleId
    ) c
        ON c.EmbarqueDetalleId = o.EmbarqueDetalleId
    WHERE UPPER(LTRIM(RTRIM(o.FolioLoteOrigen))) <> @LoteSalidaLibre
      AND UPPER(LTRIM(RTRIM(e.Destino))) = UPPER(@DestinoDeshidratacion)
    GROUP BY o.FolioLoteOrigen
),
Base AS
(
    SELECT
        r.FechaReciba,
        DATEPART(YEAR, r.FechaReciba) AS Anio,
        DATEPART(ISO_WEEK, r.FechaReciba) AS SemanaAnual,
        r.FolioLote,
        r.CodigoProveedor,
        r.NombreCompleto,
        r.TipoMango,
        r.EstacionId,
        COALESCE(p.TarimasTotal, 0) AS TarimasTotal,
        COALESCE(p.CajasTotal, 0) AS CajasTotal,
        r.KgReciba,
        COALESCE(s.KgRezaga1, 0) AS KgRezaga1,
        COALESCE(s.KgRezaga2, 0) AS KgRezaga2,
        COALESCE(e.KgRezagaEmbarcada, 0) AS KgRezagaEmbarcada,
        COALESCE(ed.KgDeshidratacionCapturada, 0) AS KgDeshidratacionCapturada,
        CAST(CASE
            WHEN r.KgReciba - COALESCE(s.KgRezaga1, 0) - COALESCE(s.KgRezaga2, 0) < 0 THEN 0
            ELSE r.KgReciba - COALESCE(s.KgRezaga1, 0) - COALESCE(s.KgRezaga2, 0)
        END AS decimal(18,3)) AS KgExportacionEstimada,
        CAST(CASE
            WHEN COALESCE(s.KgRezaga1, 0) + COALESCE(s.KgRezaga2, 0) - COALESCE(e.KgRezagaEmbarcada, 0) < 0 THEN 0
            ELSE COALESCE(s.KgRezaga1, 0) + COALESCE(s.KgRezaga2, 0) - COALESCE(e.KgRezagaEmbarcada, 0)
        END AS decimal(18,3)) AS KgDeshidratacion,
        CAST(CASE
            WHEN COALESCE(p.CajasTotal, 0) > 0 THEN r.KgReciba / NULLIF(p.CajasTotal, 0)
            ELSE 0
        END AS decimal(18,3)) AS KgPromCaja,
        CAST(CASE
            WHEN r.KgReciba > 0 THEN
                (CASE
                    WHEN r.KgReciba - COALESCE(s.KgRezaga1, 0) - COALESCE(s.KgRezaga2, 0) < 0 THEN 0
                    ELSE r.KgReciba - COALESCE(s.KgRezaga1, 0) - COALESCE(s.KgRezaga2, 0)
                END) * 100.0 / r.KgReciba
            ELSE 0
        END AS decimal(18,3)) AS RendimientoPct
    FROM Recibas r
    LEFT JOIN Pesaje p ON p.FolioLote = r.FolioLote
    LEFT JOIN Salidas s ON s.FolioLote = r.FolioLote
    LEFT JOIN EmbarquesAsignados e ON e.FolioLote = r.FolioLote
    LEFT JOIN EmbarquesDeshidratacion ed ON ed.FolioLote = r.FolioLote
)";

    public ReportesRepository(DbConnectionFactory factory)
    {
        _factory = factory;
    }

    /// <summary>
    /// Lists the whole supplier catalogue, including suppliers with no lots, sorted by name and
    /// then by code so that equal names keep a stable order.
    /// </summary>
    public async Task<IReadOnlyList<ProveedorFiltroDto>> ObtenerProveedoresAsync()
    {
        using var cn = _factory.Create();
        // The schema check adds dbo.Lotes.TipoMango and dbo.TiposMango, which later queries read,
        // so it runs first on each connection.
        await EnsureTipoMangoColumnAsync(cn);

        const string sql = @"
SELECT
    CodigoProveedor,
    NombreCompleto
FROM dbo.Proveedores
ORDER BY NombreCompleto, CodigoProveedor;";

        // ToList turns the result into a List, which the IReadOnlyList return type accepts, and it
        // completes before the using declaration disposes the connection.
        return (await cn.QueryAsync<ProveedorFiltroDto>(sql)).ToList();
    }

    /// <summary>
    /// Leaves out destinations equal to the dehydration or Merma text after trimming, ignoring
    /// case. For example, 'A1 - Norte' yields key 'A1' and name 'Norte'. A catalogue row and a
    /// parsed destination collapse into one entry only when key and name both match, so
    /// 'A1'/'Norte' and ''/'Norte' are listed as two entries. Rows whose name is blank after
    /// trimming are dropped.
    /// </summary>
    public async Task<IReadOnlyList<ClienteFiltroDto>> ObtenerClientesEmbarqueAsync()
    {
        using var cn = _factory.Create();
        // Ensures Clientes and Embarques exist before the UNION reads them.
        await EnsureCatalogosEmbarquesAsync(cn);

        // Customers come both from the active catalogue and from free-text destinations in the
        // form 'CLAVE - Nombre'; a destination without ' - ' becomes a name with an empty key.
        const string sql = @"
SELECT DISTINCT
    ClaveCliente,
    NombreCliente
FROM
(
    SELECT
        c.ClaveCliente,
        c.NombreCliente
    FROM dbo.Clientes c
    WHERE c.Activa = 1

    UNION

    SELECT
        CASE
            WHEN CHARINDEX(' - ', e.Destino) > 0 THEN LEFT(e.Destino, CHARINDEX(' - ', e.Destino) - 1)
            ELSE ''
        END AS ClaveCliente,
        CASE
            WHEN CHARINDEX(' - ', e.Destino) > 0 THEN LTRIM(SUBSTRING(e.Destino, CHARINDEX(' - ', e.Destino) + 3, 200))
            ELSE e.Destino
        END AS NombreCliente
    FROM dbo.Embarques e
    WHERE UPPER(LTRIM(RTRIM(e.Destino))) NOT IN (UPPER(@DestinoDeshidratacion), UPPER(@DestinoMerma))
) src
WHERE COALESCE(NULLIF(LTRIM(RTRIM(NombreCliente)), ''), '') <> ''
ORDER BY NombreCliente, ClaveCliente;";

        // Dapper binds the anonymous object's properties by name, so these two names must match
        // @DestinoDeshidratacion and @DestinoMerma in the SQL.
        return (await cn.QueryAsync<ClienteFiltroDto>(sql, new
        {
            DestinoDeshidratacion,
            DestinoMerma
        })).ToList();
    }

    /// <summary>
    /// Returns the calendar years that have at least one reception entry, newest first; a Kardex
    /// with no receptions gives an empty list, not an error.
    /// </summary>
    public async Task<IReadOnlyList<int>> ObtenerAniosConDatosAsync()
    {
        using var cn = _factory.Create();
        await EnsureTipoMangoColumnAsync(cn);

        // Years come only from reception entries, matching the rows LotesBaseCte can return for a
        // year.
        const string sql = @"
SELECT DISTINCT DATEPART(YEAR, k.FechaMovimiento) AS Anio
FROM dbo.Kardex k
WHERE k.TipoMovimiento = 'Entrada'
  AND k.TipoPesada = 'Reciba'
ORDER BY Anio DESC;";

        return (await cn.QueryAsync<int>(sql)).ToList();
    }

    /// <summary>
    /// Builds the type filter list from every catalogue name, active or not, plus any type text
    /// stored on lots. The Ensure step seeds 'Sin especificar' into an empty catalogue, so the
    /// query returns at least one name. The result therefore always has that name or others after
    /// the blank entry added below.
    /// </summary>
    public async Task<IReadOnlyList<TipoMangoFiltroDto>> ObtenerTiposMangoAsync()
    {
        using var cn = _factory.Create();
        await EnsureTipoMangoColumnAsync(cn);

        // Names are trimmed, and UNION removes duplicates between the catalogue and names typed on
        // lots; blank lot names are filtered out.
        const string sql = @"
SELECT DISTINCT COALESCE(NULLIF(LTRIM(RTRIM(Nombre)), ''), '') AS Nombre
FROM dbo.TiposMango
UNION
SELECT DISTINCT COALESCE(NULLIF(LTRIM(RTRIM(TipoMango)), ''), '') AS Nombre
FROM dbo.Lotes
WHERE COALESCE(NULLIF(LTRIM(RTRIM(TipoMango)), ''), '') <> ''
ORDER BY Nombre;";

        var tipos = (await cn.QueryAsync<TipoMangoFiltroDto>(sql)).ToList();
        // The empty first entry stands for "all types"; NormalizeFilter turns it into NULL so the
        // @TipoMango filter is skipped.
        tipos.Insert(0, new TipoMangoFiltroDto { Nombre = "" });
        return tipos;
    }

/// <summary>
/// An aggregate with no GROUP BY always yields one row. QuerySingleAsync therefore succeeds even
/// when no lot falls in the range, and COUNT together with the COALESCE wrappers return 0 for every
/// figure.
/// </summary>
public async Task<ReporteResumenDto> ObtenerResumenAsync(DateTime desde, DateTime hasta, string? codigoProveedor = null)
{
    // AVG(RendimientoPct) is a plain mean of each lot's yield, not weighted by kilos, e.g. lots at
    // 90% and 50% average 70% whatever their weights.
    const string sql = LotesBaseCte + @"
SELECT
    COUNT(*) AS TotalLotes,
    CAST(COALESCE(SUM(KgReciba), 0) AS decimal(18,3)) AS KgReciba,
    CAST(COALESCE(SUM(KgRezaga1), 0) AS decimal(18,3)) AS KgRezaga1,
    CAST(COALESCE(SUM(KgRezaga2), 0) AS decimal(18,3)) AS KgRezaga2,
    CAST(COALESCE(SUM(KgRezagaEmbarcada), 0) AS decimal(18,3)) AS KgRezagaEmbarcada,
    CAST(COALESCE(SUM(KgDeshidratacionCapturada), 0) AS decimal(18,3)) AS KgDeshidratacionCapturada,
    CAST(COALESCE(SUM(KgExportacionEstimada), 0) AS decimal(18,3)) AS KgExportacionEstimada,
    COALESCE(SUM(CajasTotal), 0) AS CajasTotal,
    COALESCE(SUM(TarimasTotal), 0) AS TarimasTotal,
    CAST(COALESCE(AVG(RendimientoPct), 0) AS decimal(18,3)) AS RendimientoPromedio
FROM Base;";

    using var cn = _factory.Create();
    await EnsureTipoMangoColumnAsync(cn);
    // No type filter is passed here, so this summary always covers every fruit type.
    return await cn.QuerySingleAsync<ReporteResumenDto>(sql, BuildDateParameters(desde, hasta, codigoProveedor, null));
}

/// <summary>
/// Groups Base by supplier code and name, so a supplier with no reception in the range does not
/// appear at all. KgRezagaEmbarcada is computed in Base but is not part of this result.
/// </summary>
public async Task<IReadOnlyList<ReporteProveedorDto>> ObtenerPorProveedorAsync(DateTime desde, DateTime hasta, string? codigoProveedor = null)
{
    const string sql = LotesBaseCte + @"
SELECT
    CodigoProveedor,
    NombreCompleto,
    COUNT(*) AS TotalLotes,
    CAST(COALESCE(SUM(KgReciba), 0) AS decimal(18,3)) AS KgReciba,
    CAST(COALESCE(SUM(KgRezaga1), 0) AS decimal(18,3)) AS KgRezaga1,
    CAST(COALESCE(SUM(KgRezaga2), 0) AS decimal(18,3)) AS KgRezaga2,
    CAST(COALESCE(SUM(KgDeshidratacionCapturada), 0) AS decimal(18,3)) AS KgDeshidratacionCapturada,
    CAST(COALESCE(SUM(KgExportacionEstimada), 0) AS decimal(18,3)) AS KgExportacionEstimada,
    COALESCE(SUM(CajasTotal), 0) AS CajasTotal,
    COALESCE(SUM(TarimasTotal), 0) AS TarimasTotal,
    CAST(COALESCE(AVG(RendimientoPct), 0) AS decimal(18,3)) AS RendimientoPromedio
FROM Base
GROUP BY CodigoProveedor, NombreCompleto
ORDER BY NombreCompleto, CodigoProveedor;";

    using var cn = _factory.Create();
    await EnsureTipoMangoColumnAsync(cn);
    return (await cn.QueryAsync<ReporteProveedorDto>(sql, BuildDateParameters(desde, hasta, codigoProveedor, null))).ToList();
}

/// <summary>
/// Returns one row per received lot in date order. As an example, a lot with KgReciba 1000,
/// KgRezaga1 120 and KgRezaga2 30 gets KgExportacionEstimada 850 and RendimientoPct 85.000, and
/// with CajasTotal 50 its KgPromCaja is 20.000. If the rejects exceed the reception, say 1100
/// against 1000, the export estimate is clamped to 0 and so is the yield. A lot with no
/// PesajeDetalle rows has CajasTotal 0 and KgPromCaja 0, so there is no division by zero.
/// </summary>
public async Task<IReadOnlyList<ReporteProveedorLoteDto>> ObtenerDetallePorLoteAsync(DateTime desde, DateTime hasta, string? codigoProveedor = null)
{
    const string sql = LotesBaseCte + @"
SELECT
    FechaReciba,
    Anio,
    SemanaAnual,
    FolioLote,
    CodigoProveedor,
    NombreCompleto,
    TipoMango,
    EstacionId,
    TarimasTotal,
    CajasTotal,
    KgReciba,
    KgRezaga1,
    KgRezaga2,
    KgExportacionEstimada,
    KgPromCaja,
    RendimientoPct
FROM Base
ORDER BY FechaReciba, NombreCompleto, FolioLote;";

    using var cn = _factory.Create();
    await EnsureTipoMangoColumnAsync(cn);
    return (await cn.QueryAsync<ReporteProveedorLoteDto>(sql, BuildDateParameters(desde, hasta, codigoProveedor, null))).ToList();
}

public async Task<ReporteExpedienteProveedorResumenDto> ObtenerExpedienteProveedorResumenAsync(DateTime desde, DateTime hasta, string codigoProveedor)
{
    const string sql = LotesBaseCte + @"
SELECT
    COALESCE(MAX(CodigoProveedor), @CodigoProveedor) AS CodigoProveedor,
    COALESCE(MAX(NombreCompleto), '') AS NombreCompleto,
    COUNT(*) AS TotalLotes,
    CAST(COALESCE(SUM(KgReciba), 0) AS decimal(18,3)) AS KgReciba,
    CAST(COALESCE(SUM(KgRezaga1), 0) AS decimal(18,3)) AS KgRezaga1,
    CAST(COALESCE(SUM(KgRezaga2), 0) AS decimal(18,3)) AS KgRezaga2,
    CAST(COALESCE(SUM(KgRezagaEmbarcada), 0) AS decimal(18,3)) AS KgRezagaEmbarcada,
    CAST(COALESCE(SUM(KgDeshidratacionCapturada), 0) AS decimal(18,3)) AS KgDeshidratacionCapturada,
    CAST(COALESCE(SUM(KgExportacionEstimada), 0) AS decimal(18,3)) AS KgExportacionEstimada,
    COALESCE(SUM(CajasTotal), 0) AS CajasTotal,
    COALESCE(SUM(TarimasTotal), 0) AS TarimasTotal,
    CAST(COALESCE(AVG(RendimientoPct), 0) AS decimal(18,3)) AS RendimientoPromedio,
    COALESCE((
        SELECT SUM(m.Cantidad)
        FROM dbo.CajaMovimientos m
        WHERE m.CodigoProveedor = @CodigoProveedor
          AND m.TipoMovimiento = 'SalidaEntrega'
          AND m.FechaMovimiento >= @Desde
          AND m.FechaMovimiento < @Hasta
    ), 0) AS CajaVaciaEntregada,
    COALESCE((
        SELECT SUM(m.Cantidad)
        FROM dbo.CajaMovimientos m
        WHERE m.CodigoProveedor = @CodigoProveedor
          AND m.TipoMovimiento = 'EntradaReciba'
          AND m.FechaMovimiento >= @Desde
          AND m.FechaMovimiento < @Hasta
    ), 0) AS CajaRecibida
FROM Base;";

    using var cn = _factory.Create();
    await EnsureTipoMangoColumnAsync(cn);
    // CajaMovimientos is created by the crate schema check, which must run before the query reads
    // it.
    await EnsureCatalogosCajasAsync(cn);

    // QuerySingleAsync fits here because the ungrouped aggregate always returns exactly one row,
    // with or without lots.
    var resumen = await cn.QuerySingleAsync<ReporteExpedienteProveedorResumenDto>(sql, BuildDateParameters(desde, hasta, codigoProveedor, null));

    // An empty name means there were no lots in the range; the name is then taken from the
    // supplier catalogue so the report header still shows it.
    if (string.IsNullOrWhiteSpace(resumen.NombreCompleto))
    {
        // Looks up the code as it was received. QuerySingleOrDefaultAsync returns null when
        // nothing matches and throws if more than one row matches.
        var proveedor = await cn.QuerySingleOrDefaultAsync<ProveedorFiltroDto>(
            @"SELECT CodigoProveedor, NombreCompleto
FROM dbo.Proveedores
WHERE CodigoProveedor = @CodigoProveedor;",
            new { CodigoProveedor = codigoProveedor });

        // An unknown code keeps the parameter code and an empty name rather than failing.
        if (proveedor is not null)
        {
            // The code is copied from the catalogue too, so the header shows it exactly as stored.
            resumen.CodigoProveedor = proveedor.CodigoProveedor;
            resumen.NombreCompleto = proveedor.NombreCompleto;
        }
    }

    return resumen;
}

/// <summary>
/// Lists each lot of the supplier with estimated and captured dehydration side by side.
/// KgDeshidratacionEstimada is rejects minus shipped rejects, clamped at 0; for example, 150 kg of
/// rejects with 100 kg shipped give 50. The Embarques column joins the distinct shipment folios fed
/// by the lot, from any date. FOR XML PATH('') builds ', E1, E2', STUFF drops the first two
/// characters to leave 'E1, E2', and TYPE with value('.') returns plain rather than XML-escaped
/// text. A lot never shipped gets NULL, which is shown as ''.
/// </summary>
public async Task<IReadOnlyList<ReporteExpedienteProveedorLoteDto>> ObtenerExpedienteProveedorDetalleAsync(DateTime desde, DateTime hasta, string codigoProveedor)
{
    const string sql = LotesBaseCte + @"
SELECT
    b.FechaReciba,
    b.FolioLote,
    b.TipoMango,
    b.TarimasTotal,
    b.CajasTotal,
    b.KgReciba,
    b.KgRezaga1,
    b.KgRezaga2,
    b.KgExportacionEstimada,
    b.RendimientoPct,
    b.KgDeshidratacion AS KgDeshidratacionEstimada,
    b.KgDeshidratacionCapturada,
    b.KgRezagaEmbarcada,
    COALESCE(embarques.Embarques, '') AS Embarques
FROM Base b
OUTER APPLY
(
    SELECT STUFF(
    (
        SELECT DISTINCT ', ' + e.FolioEmbarque
        FROM dbo.EmbarquesDetalleOrigen o
        INNER JOIN dbo.EmbarquesDetalle d
            ON d.EmbarqueDetalleId = o.EmbarqueDetalleId
        INNER JOIN dbo.Embarques e
            ON e.EmbarqueId = d.EmbarqueId
        WHERE o.FolioLoteOrigen = b.FolioLote
        FOR XML PATH(''), TYPE
    ).value('.', 'nvarchar(max)'), 1, 2, '') AS Embarques
) embarques
ORDER BY b.FechaReciba, b.FolioLote;";

    using var cn = _factory.Create();
    await EnsureTipoMangoColumnAsync(cn);
    // The Embarques subquery reads Embarques, EmbarquesDetalle and EmbarquesDetalleOrigen
    // directly, so the shipment tables are ensured before the query runs.
    await EnsureCatalogosEmbarquesAsync(cn);
    return (await cn.QueryAsync<ReporteExpedienteProveedorLoteDto>(sql, BuildDateParameters(desde, hasta, codigoProveedor, null))).ToList();
}

/// <summary>
/// Totals only lots that have rejects, then adds free-exit shipment details. Per lot,
/// KgRezagaEmbarcada counts each origin's own PesoKg when positive and otherwise an even share of
/// the pallet; a 900 kg pallet with three weightless origins credits 300 kg to each lot. A
/// free-exit detail qualifies only when every one of its origin rows reads 'SL' after trimming and
/// upper-casing. It is picked by the detail's FechaRegistro rather than by a reception date.
/// TotalLotes counts lots only; free-exit kilos enter the two shipped totals but not the lot count.
/// </summary>
public async Task<ReporteResumenDto> ObtenerResumenRezagaAsync(DateTime desde, DateTime hasta, string? codigoProveedor = null)
{
    // Shipment details whose only origin is 'SL' have no lot or supplier, so they are added to the
    // totals only when no supplier filter is set (@CodigoProveedor IS NULL).
    const string sql = LotesBaseCte + @"
, EmbarquesSinLote AS
(
    SELECT
        CAST(COALESCE(SUM(d.PesoKg), 0) AS decimal(18,3)) AS KgRezagaEmbarcada,
        CAST(COALESCE(SUM(CASE WHEN UPPER(LTRIM(RTRIM(e.Destino))) = UPPER(@DestinoDeshidratacion) THEN d.PesoKg ELSE 0 END), 0) AS decimal(18,3)) AS KgDeshidratacionCapturada
    FROM dbo.EmbarquesDetalle d
    INNER JOIN dbo.Embarques e ON e.EmbarqueId = d.EmbarqueId
    WHERE d.FechaRegistro >= @Desde
      AND d.FechaRegistro < @Hasta
      AND @CodigoProveedor IS NULL
      AND EXISTS
      (
          SELECT 1
          FROM dbo.EmbarquesDetalleOrigen o
          WHERE o.EmbarqueDetalleId = d.EmbarqueDetalleId
            AND UPPER(LTRIM(RTRIM(o.FolioLoteOrigen))) = @LoteSalidaLibre
      )
      AND NOT EXISTS
      (
          SELECT 1
          FROM dbo.EmbarquesDetalleOrigen o
          WHERE o.EmbarqueDetalleId = d.EmbarqueDetalleId
            AND UPPER(LTRIM(RTRIM(o.FolioLoteOrigen))) <> @LoteSalidaLibre
      )
)
SELECT
    COUNT(*) AS TotalLotes,
    CAST(COALESCE(SUM(KgReciba), 0) AS decimal(18,3)) AS KgReciba,
    CAST(COALESCE(SUM(KgRezaga1), 0) AS decimal(18,3)) AS KgRezaga1,
    CAST(COALESCE(SUM(KgRezaga2), 0) AS decimal(18,3)) AS KgRezaga2,
    CAST(COALESCE(SUM(KgRezagaEmbarcada), 0) + COALESCE((SELECT SUM(KgRezagaEmbarcada) FROM EmbarquesSinLote), 0) AS decimal(18,3)) AS KgRezagaEmbarcada,
    CAST(COALESCE(SUM(KgDeshidratacionCapturada), 0) + COALESCE((SELECT SUM(KgDeshidratacionCapturada) FROM EmbarquesSinLote), 0) AS decimal(18,3)) AS KgDeshidratacionCapturada,
    CAST(COALESCE(SUM(KgExportacionEstimada), 0) AS decimal(18,3)) AS KgExportacionEstimada,
    COALESCE(SUM(CajasTotal), 0) AS CajasTotal,
    COALESCE(SUM(TarimasTotal), 0) AS TarimasTotal,
    CAST(COALESCE(AVG(RendimientoPct), 0) AS decimal(18,3)) AS RendimientoPromedio
FROM Base
WHERE KgRezaga1 > 0 OR KgRezaga2 > 0;";

    using var cn = _factory.Create();
    await EnsureTipoMangoColumnAsync(cn);
    return await cn.QuerySingleAsync<ReporteResumenDto>(sql, BuildDateParameters(desde, hasta, codigoProveedor, null));
}

/// <summary>
/// Returns the lots with rejects plus one row per free-exit detail, merged with UNION ALL and
/// sorted by date. For lots, KgRezagaTotal is KgRezaga1 + KgRezaga2, and DeshidratacionPct is
/// KgDeshidratacion as a share of it; 50 kg uncovered out of 150 kg of rejects gives 33.333. The
/// union matches columns by position, so both SELECT lists must keep the same thirteen columns in
/// the same order. Free-exit rows carry their detail FechaRegistro as FechaReciba.
/// </summary>
public async Task<IReadOnlyList<ReporteRezagaLoteDto>> ObtenerDetalleRezagaPorLoteAsync(DateTime desde, DateTime hasta, string? codigoProveedor = null)
{
    // Each free-exit detail becomes its own row with folio 'SL' and zero rejects, so its
    // DeshidratacionPct is 0 rather than a division by zero.
    const string sql = LotesBaseCte + @"
, EmbarquesSinLote AS
(
    SELECT
        d.FechaRegistro AS FechaReciba,
        'SL' AS FolioLote,
        '' AS CodigoProveedor,
        CASE
            WHEN UPPER(LTRIM(RTRIM(e.Destino))) = UPPER(@DestinoDeshidratacion) THEN 'Sin lote asociado (Deshidratacion)'
            ELSE 'Sin lote asociado'
        END AS NombreCompleto,
        '' AS TipoMango,
        e.EstacionId,
        CAST(0 AS decimal(18,3)) AS KgRezaga1,
        CAST(0 AS decimal(18,3)) AS KgRezaga2,
        CAST(0 AS decimal(18,3)) AS KgRezagaTotal,
        CAST(d.PesoKg AS decimal(18,3)) AS KgRezagaEmbarcada,
        CAST(CASE WHEN UPPER(LTRIM(RTRIM(e.Destino))) = UPPER(@DestinoDeshidratacion) THEN d.PesoKg ELSE 0 END AS decimal(18,3)) AS KgDeshidratacionCapturada,
        CAST(0 AS decimal(18,3)) AS KgDeshidratacion,
        CAST(0 AS decimal(18,3)) AS DeshidratacionPct
    FROM dbo.EmbarquesDetalle d
    INNER JOIN dbo.Embarques e ON e.EmbarqueId = d.EmbarqueId
    WHERE d.FechaRegistro >= @Desde
      AND d.FechaRegistro < @Hasta
      AND @CodigoProveedor IS NULL
      AND EXISTS
      (
          SELECT 1
          FROM dbo.EmbarquesDetalleOrigen o
          WHERE o.EmbarqueDetalleId = d.EmbarqueDetalleId
            AND UPPER(LTRIM(RTRIM(o.FolioLoteOrigen))) = @LoteSalidaLibre
      )
      AND NOT EXISTS
      (
          SELECT 1
          FROM dbo.EmbarquesDetalleOrigen o
          WHERE o.EmbarqueDetalleId = d.EmbarqueDetalleId
            AND UPPER(LTRIM(RTRIM(o.FolioLoteOrigen))) <> @LoteSalidaLibre
      )
),
DetalleRezaga AS
(
SELECT
    FechaReciba,
    FolioLote,
    CodigoProveedor,
    NombreCompleto,
    TipoMango,
    EstacionId,
    KgRezaga1,
    KgRezaga2,
    CAST(KgRezaga1 + KgRezaga2 AS decimal(18,3)) AS KgRezagaTotal,
    CAST(KgRezagaEmbarcada AS decimal(18,3)) AS KgRezagaEmbarcada,
    CAST(KgDeshidratacionCapturada AS decimal(18,3)) AS KgDeshidratacionCapturada,
    CAST(KgDeshidratacion AS decimal(18,3)) AS KgDeshidratacion,
    CAST(
        CASE
            WHEN KgRezaga1 + KgRezaga2 > 0 THEN (KgDeshidratacion * 100.0) / (KgRezaga1 + KgRezaga2)
            ELSE 0
        END
    AS decimal(18,3)) AS DeshidratacionPct
FROM Base
WHERE KgRezaga1 > 0 OR KgRezaga2 > 0
    UNION ALL
    SELECT
        FechaReciba,
        FolioLote,
        CodigoProveedor,
        NombreCompleto,
        TipoMango,
        EstacionId,
        KgRezaga1,
        KgRezaga2,
        KgRezagaTotal,
        KgRezagaEmbarcada,
        KgDeshidratacionCapturada,
        KgDeshidratacion,
        DeshidratacionPct
    FROM EmbarquesSinLote
)
SELECT *
FROM DetalleRezaga
ORDER BY FechaReciba, NombreCompleto, FolioLote;";

    using var cn = _factory.Create();
    await EnsureTipoMangoColumnAsync(cn);
    return (await cn.QueryAsync<ReporteRezagaLoteDto>(sql, BuildDateParameters(desde, hasta, codigoProveedor, null))).ToList();
}

/// <summary>
/// Totals the shipment headers registered in the range, skipping dehydration and Merma destinations
/// after trimming and ignoring case. Kilos, boxes and pallets come from the header columns
/// KgTotales, CajasTotales and TarimasTotales, not from sums over detail rows. The aggregate always
/// gives one row, so an empty range returns zeros.
/// </summary>
public async Task<ReporteEmbarqueResumenDto> ObtenerResumenEmbarquesAsync(DateTime desde, DateTime hasta, string? destinoCliente = null)
{
    // @DestinoCliente matches the raw destination text exactly, so it must be passed as stored,
    // key and separator included.
    const string sql = @"
SELECT
    COUNT(*) AS TotalEmbarques,
    COALESCE(SUM(e.TarimasTotales), 0) AS TarimasTotal,
    COALESCE(SUM(e.CajasTotales), 0) AS CajasTotal,
    CAST(COALESCE(SUM(e.KgTotales), 0) AS decimal(18,3)) AS KgEmbarqueTotal
FROM dbo.Embarques e
WHERE e.FechaRegistro >= @Desde
  AND e.FechaRegistro < @Hasta
  AND UPPER(LTRIM(RTRIM(e.Destino))) NOT IN (UPPER(@DestinoDeshidratacion), UPPER(@DestinoMerma))
  AND (@DestinoCliente IS NULL OR e.Destino = @DestinoCliente);";

    using var cn = _factory.Create();
    await EnsureCatalogosEmbarquesAsync(cn);
    return await cn.QuerySingleAsync<ReporteEmbarqueResumenDto>(sql, BuildEmbarqueParameters(desde, hasta, destinoCliente));
}

    /// <summary>
    /// Lists one row per shipment header, using the same date, destination and customer rules as
    /// the summary. KgPromCaja is KgTotales over CajasTotales, so 1200 kg in 100 boxes gives
    /// 12.000, and it is 0 when there are no boxes. LotesOrigen joins the distinct origin folios of
    /// all the shipment's pallets with the STUFF and FOR XML PATH pattern, so 'SL' appears there
    /// like any lot folio. A shipment without origin rows shows ''.
    /// </summary>
    public async Task<IReadOnlyList<ReporteEmbarqueDto>> ObtenerDetalleEmbarquesAsync(DateTime desde, DateTime hasta, string? destinoCliente = null)
{
    // Customer key and name are split at the first ' - ' with the same rule as the customer filter
    // list, so the two stay consistent.
    const string sql = @"
SELECT
    e.FechaRegistro AS FechaEmbarque,
    DATEPART(YEAR, e.FechaRegistro) AS Anio,
    DATEPART(ISO_WEEK, e.FechaRegistro) AS SemanaAnual,
    e.FolioEmbarque,
    CASE
        WHEN CHARINDEX(' - ', e.Destino) > 0 THEN LEFT(e.Destino, CHARINDEX(' - ', e.Destino) - 1)
        ELSE ''
    END AS ClienteClave,
    CASE
        WHEN CHARINDEX(' - ', e.Destino) > 0 THEN LTRIM(SUBSTRING(e.Destino, CHARINDEX(' - ', e.Destino) + 3, 200))
        ELSE e.Destino
    END AS ClienteNombre,
    e.TarimasTotales AS TarimasTotal,
    e.CajasTotales AS CajasTotal,
    CAST(e.KgTotales AS decimal(18,3)) AS KgEmbarqueTotal,
    CAST(CASE WHEN e.CajasTotales > 0 THEN e.KgTotales / NULLIF(e.CajasTotales, 0) ELSE 0 END AS decimal(18,3)) AS KgPromCaja,
    COALESCE(origenes.LotesOrigen, '') AS LotesOrigen
FROM dbo.Embarques e
OUTER APPLY
(
    SELECT STUFF(
    (
        SELECT DISTINCT ', ' + o.FolioLoteOrigen
        FROM dbo.EmbarquesDetalle d
        INNER JOIN dbo.EmbarquesDetalleOrigen o
            ON o.EmbarqueDetalleId = d.EmbarqueDetalleId
        WHERE d.EmbarqueId = e.EmbarqueId
        FOR XML PATH(''), TYPE
    ).value('.', 'nvarchar(max)'), 1, 2, '') AS LotesOrigen
) origenes
WHERE e.FechaRegistro >= @Desde
  AND e.FechaRegistro < @Hasta
  AND UPPER(LTRIM(RTRIM(e.Destino))) NOT IN (UPPER(@DestinoDeshidratacion), UPPER(@DestinoMerma))
  AND (@DestinoCliente IS NULL OR e.Destino = @DestinoCliente)
ORDER BY e.FechaRegistro, e.FolioEmbarque;";

    using var cn = _factory.Create();
    await EnsureCatalogosEmbarquesAsync(cn);
    return (await cn.QueryAsync<ReporteEmbarqueDto>(sql, BuildEmbarqueParameters(desde, hasta, destinoCliente))).ToList();
}

    /// <summary>
    /// Summarises shipments by exact folio after trimming; a null folio becomes '' and matches only
    /// an empty folio. Unlike the range summary, no destination is excluded here. An unknown folio
    /// still yields one row with TotalEmbarques 0, and a folio stored on several headers has their
    /// totals added together.
    /// </summary>
    public async Task<ReporteEmbarqueResumenDto> ObtenerResumenEmbarquePorFolioAsync(string folioEmbarque)
    {
        const string sql = @"
SELECT
    COUNT(*) AS TotalEmbarques,
    COALESCE(SUM(e.TarimasTotales), 0) AS TarimasTotal,
    COALESCE(SUM(e.CajasTotales), 0) AS CajasTotal,
    CAST(COALESCE(SUM(e.KgTotales), 0) AS decimal(18,3)) AS KgEmbarqueTotal
FROM dbo.Embarques e
WHERE e.FolioEmbarque = @FolioEmbarque;";

        using var cn = _factory.Create();
        await EnsureCatalogosEmbarquesAsync(cn);
        return await cn.QuerySingleAsync<ReporteEmbarqueResumenDto>(sql, new
        {
            FolioEmbarque = (folioEmbarque ?? "").Trim()
        });
    }

    /// <summary>
    /// Returns one row per origin of each pallet in the shipment, in the order the rows were
    /// entered. KgAsignadosLote is the origin's stored PesoKg as it is, so an origin saved with 0
    /// shows 0 here even though LotesBaseCte credits it an even share of the pallet. An unknown
    /// folio gives an empty list.
    /// </summary>
    public async Task<IReadOnlyList<ReporteEmbarqueDetalleFolioDto>> ObtenerDetalleEmbarquePorFolioAsync(string folioEmbarque)
    {
        // The inner joins drop pallets with no origin rows, and a pallet with several origins
        // appears once per origin with KgTarima repeated.
        const string sql = @"
SELECT
    e.FechaRegistro AS FechaEmbarque,
    e.FolioEmbarque,
    e.Destino AS Cliente,
    d.Pallet,
    o.FolioLoteOrigen AS LoteOrigen,
    CAST(o.PesoKg AS decimal(18,3)) AS KgAsignadosLote,
    CAST(d.PesoKg AS decimal(18,3)) AS KgTarima,
    d.Cajas AS CajasTarima,
    CAST(d.TaraKg AS decimal(18,3)) AS TaraKg
FROM dbo.Embarques e
INNER JOIN dbo.EmbarquesDetalle d
    ON d.EmbarqueId = e.EmbarqueId
INNER JOIN dbo.EmbarquesDetalleOrigen o
    ON o.EmbarqueDetalleId = d.EmbarqueDetalleId
WHERE e.FolioEmbarque = @FolioEmbarque
ORDER BY d.EmbarqueDetalleId, o.EmbarqueDetalleOrigenId;";

        using var cn = _factory.Create();
        await EnsureCatalogosEmbarquesAsync(cn);
        return (await cn.QueryAsync<ReporteEmbarqueDetalleFolioDto>(sql, new
        {
            FolioEmbarque = (folioEmbarque ?? "").Trim()
        })).ToList();
    }

/// <summary>
/// Adds the inventory of the four named base crates into a single row. 'Propia' crates supply the
/// quantity held by suppliers, the plant stock and the quantity with customers. 'Proveedor' crates
/// supply only their plant stock. Inventory rows whose crate is inactive, is not a 'Caja' tare or
/// is not one of those names are left out. With no matching rows, every figure is 0.
/// </summary>
public async Task<ReporteCajaResumenDto> ObtenerResumenSituacionCajasAsync()
{
    // An empty or null category counts as 'Propia'; only the four named crate types are counted,
    // by exact name.
    const string sql = @"
SELECT
    COALESCE(SUM(CASE WHEN COALESCE(NULLIF(t.CategoriaCaja, ''), 'Propia') = 'Propia' THEN i.CantidadConProveedor ELSE 0 END), 0) AS CajasPropiasConProveedor,
    COALESCE(SUM(CASE WHEN COALESCE(NULLIF(t.CategoriaCaja, ''), 'Propia') = 'Proveedor' THEN i.StockBodega ELSE 0 END), 0) AS CajasProveedorEnPlanta,
    COALESCE(SUM(CASE WHEN COALESCE(NULLIF(t.CategoriaCaja, ''), 'Propia') = 'Propia' THEN i.StockBodega ELSE 0 END), 0) AS CajasPropiasEnPlanta,
    COALESCE(SUM(CASE WHEN COALESCE(NULLIF(t.CategoriaCaja, ''), 'Propia') = 'Propia' THEN i.CantidadConCliente ELSE 0 END), 0) AS CajasRecuperadasCliente
FROM dbo.CajaInventario i
INNER JOIN dbo.Taras t
    ON t.TaraId = i.CajaId
WHERE t.TipoTara = 'Caja'
  AND t.Activa = 1
  AND (
      (COALESCE(NULLIF(t.CategoriaCaja, ''), 'Propia') = 'Propia' AND t.Nombre IN ('Caja Chica Obvato', 'Caja Grande Obvato'))
      OR (COALESCE(NULLIF(t.CategoriaCaja, ''), 'Propia') = 'Proveedor' AND t.Nombre IN ('Caja Chica Proveedor', 'Caja Grande Proveedor'))
  );";

    using var cn = _factory.Create();
    // The crate step reactivates the four base names and marks every other 'Caja' row inactive, so
    // the name list and the Activa filter in the query select the same rows.
    await EnsureCatalogosCajasAsync(cn);
    return await cn.QuerySingleAsync<ReporteCajaResumenDto>(sql);
}

    /// <summary>
    /// Lines are ordered by name, then size, then category. CajasEnBodega reads StockBodega for
    /// both categories, while the supplier-held column carries a value only for 'Propia' crates.
    /// </summary>
    public async Task<IReadOnlyList<ReporteCajaResumenLineaDto>> ObtenerResumenLineasSituacionCajasAsync()
    {
        // The LEFT JOIN keeps crate types with no inventory row and shows them with zeros;
        // 'Proveedor' crates always show 0 held by suppliers.
        const string sql = @"
SELECT
    t.Nombre AS CajaNombre,
    COALESCE(t.TamanoKg, 0) AS TamanoKg,
    COALESCE(NULLIF(t.CategoriaCaja, ''), 'Propia') AS CategoriaCaja,
    COALESCE(i.StockBodega, 0) AS CajasEnBodega,
    CASE
        WHEN COALESCE(NULLIF(t.CategoriaCaja, ''), 'Propia') = 'Proveedor' THEN 0
        ELSE COALESCE(i.CantidadConProveedor, 0)
    END AS CajasConProveedor
FROM dbo.Taras t
LEFT JOIN dbo.CajaInventario i
    ON i.CajaId = t.TaraId
WHERE t.TipoTara = 'Caja'
  AND t.Activa = 1
  AND (
      (COALESCE(NULLIF(t.CategoriaCaja, ''), 'Propia') = 'Propia' AND t.Nombre IN ('Caja Chica Obvato', 'Caja Grande Obvato'))
      OR (COALESCE(NULLIF(t.CategoriaCaja, ''), 'Propia') = 'Proveedor' AND t.Nombre IN ('Caja Chica Proveedor', 'Caja Grande Proveedor'))
  )
ORDER BY t.Nombre, t.TamanoKg, COALESCE(NULLIF(t.CategoriaCaja, ''), 'Propia');";

        using var cn = _factory.Create();
        await EnsureCatalogosCajasAsync(cn);
        return (await cn.QueryAsync<ReporteCajaResumenLineaDto>(sql)).ToList();
    }

/// <summary>
/// Returns per-location lines for the base crates: own crates in the plant, own crates held by each
/// supplier, supplier crates in the plant, and supplier crates handed out per supplier. Only the
/// first three drop zero quantities. The handed-out line sums every 'SalidaEntrega' movement over
/// all dates and skips blank supplier codes. Supplier names fall back to the code when the supplier
/// is not in the catalogue. Because the union uses SELECT *, each CTE's column order must match the
/// outer column list.
/// </summary>
public async Task<IReadOnlyList<ReporteCajaProveedorDto>> ObtenerDetalleSituacionCajasAsync()
{
    // Each CTE produces one kind of line; the first three get a zero CajasProveedorEntregadas
    // column in the union so that all four line up with ProveedorEntregadas.
    const string sql = @"
WITH
PropiasBodega AS
(
    SELECT
        t.Nombre AS CajaNombre,
        COALESCE(t.TamanoKg, 0) AS TamanoKg,
        COALESCE(NULLIF(t.CategoriaCaja, ''), 'Propia') AS CategoriaCaja,
        'Bodega propia' AS Ubicacion,
        '' AS CodigoProveedor,
        'Bodega' AS NombreCompleto,
        i.StockBodega AS CajasPropiasEnBodega,
        0 AS CajasPropiasConProveedor,
        0 AS CajasProveedorEnPlanta
    FROM dbo.CajaInventario i
    INNER JOIN dbo.Taras t
        ON t.TaraId = i.CajaId
    WHERE t.TipoTara = 'Caja'
      AND t.Activa = 1
      AND COALESCE(NULLIF(t.CategoriaCaja, ''), 'Propia') = 'Propia'
      AND t.Nombre IN ('Caja Chica Obvato', 'Caja Grande Obvato')
      AND i.StockBodega > 0
),
PropiasProveedor AS
(
    SELECT
        t.Nombre AS CajaNombre,
        COALESCE(t.TamanoKg, 0) AS TamanoKg,
        COALESCE(NULLIF(t.CategoriaCaja, ''), 'Propia') AS CategoriaCaja,
        'Con proveedor' AS Ubicacion,
        ip.CodigoProveedor,
        COALESCE(p.NombreCompleto, ip.CodigoProveedor) AS NombreCompleto,
        0 AS CajasPropiasEnBodega,
        ip.CantidadConProveedor AS CajasPropiasConProveedor,
        0 AS CajasProveedorEnPlanta
    FROM dbo.CajaInventarioProveedor ip
    INNER JOIN dbo.Taras t
        ON t.TaraId = ip.CajaId
    LEFT JOIN dbo.Proveedores p
        ON p.CodigoProveedor = ip.CodigoProveedor
    WHERE t.TipoTara = 'Caja'
      AND t.Activa = 1
      AND COALESCE(NULLIF(t.CategoriaCaja, ''), 'Propia') = 'Propia'
      AND t.Nombre IN ('Caja Chica Obvato', 'Caja Grande Obvato')
      AND ip.CantidadConProveedor > 0
),
ProveedorEnPlanta AS
(
    SELECT
        t.Nombre AS CajaNombre,
        COALESCE(t.TamanoKg, 0) AS TamanoKg,
        COALESCE(NULLIF(t.CategoriaCaja, ''), 'Propia') AS CategoriaCaja,
        'Proveedor en planta' AS Ubicacion,
        '' AS CodigoProveedor,
        'Bodega' AS NombreCompleto,
        0 AS CajasPropiasEnBodega,
        0 AS CajasPropiasConProveedor,
        i.StockBodega AS CajasProveedorEnPlanta
    FROM dbo.CajaInventario i
    INNER JOIN dbo.Taras t
        ON t.TaraId = i.CajaId
    WHERE t.TipoTara = 'Caja'
      AND t.Activa = 1
      AND COALESCE(NULLIF(t.CategoriaCaja, ''), 'Propia') = 'Proveedor'
      AND t.Nombre IN ('Caja Chica Proveedor', 'Caja Grande Proveedor')
      AND i.StockBodega > 0
),
ProveedorEntregadas AS
(
    SELECT
        t.Nombre AS CajaNombre,
        COALESCE(t.TamanoKg, 0) AS TamanoKg,
        COALESCE(NULLIF(t.CategoriaCaja, ''), 'Propia') AS CategoriaCaja,
        'Entregadas a proveedor' AS Ubicacion,
        m.CodigoProveedor,
        COALESCE(p.NombreCompleto, m.CodigoProveedor) AS NombreCompleto,
        0 AS CajasPropiasEnBodega,
        0 AS CajasPropiasConProveedor,
        0 AS CajasProveedorEnPlanta,
        SUM(m.Cantidad) AS CajasProveedorEntregadas
    FROM dbo.CajaMovimientos m
    INNER JOIN dbo.Taras t
        ON t.TaraId = m.CajaId
    LEFT JOIN dbo.Proveedores p
        ON p.CodigoProveedor = m.CodigoProveedor
    WHERE t.TipoTara = 'Caja'
      AND t.Activa = 1
      AND COALESCE(NULLIF(t.CategoriaCaja, ''), 'Propia') = 'Proveedor'
      AND t.Nombre IN ('Caja Chica Proveedor', 'Caja Grande Proveedor')
      AND m.TipoMovimiento = 'SalidaEntrega'
      AND COALESCE(NULLIF(LTRIM(RTRIM(m.CodigoProveedor)), ''), '') <> ''
    GROUP BY
        t.Nombre,
        COALESCE(t.TamanoKg, 0),
        COALESCE(NULLIF(t.CategoriaCaja, ''), 'Propia'),
        m.CodigoProveedor,
        COALESCE(p.NombreCompleto, m.CodigoProveedor)
)
SELECT
    CajaNombre,
    TamanoKg,
    CategoriaCaja,
    Ubicacion,
    CodigoProveedor,
    NombreCompleto,
    CajasPropiasEnBodega,
    CajasPropiasConProveedor,
    CajasProveedorEnPlanta,
    CajasProveedorEntregadas
FROM
(
    SELECT *, 0 AS CajasProveedorEntregadas FROM PropiasBodega
    UNION ALL
    SELECT *, 0 AS CajasProveedorEntregadas FROM PropiasProveedor
    UNION ALL
    SELECT *, 0 AS CajasProveedorEntregadas FROM ProveedorEnPlanta
    UNION ALL
    SELECT * FROM ProveedorEntregadas
) src
ORDER BY CajaNombre, TamanoKg, CategoriaCaja, Ubicacion, NombreCompleto, CodigoProveedor;";

    using var cn = _factory.Create();
    // CajaMovimientos and the Taras columns TamanoKg and CategoriaCaja are read here, so the crate
    // step runs before the query.
    await EnsureCatalogosCajasAsync(cn);
    return (await cn.QueryAsync<ReporteCajaProveedorDto>(sql)).ToList();
}

/// <summary>
/// Gives whole-year totals with no supplier or type filter, through the shared internal summary
/// query.
/// </summary>
public async Task<ReporteResumenDto> ObtenerResumenSemanalAsync(int anio)
{
    // A year runs from 1 January to 31 December; the date parameters extend 31 December to
    // midnight on 1 January.
    var (desde, hasta) = BuildYearRange(anio);
    return await ObtenerResumenInternoAsync(desde, hasta, null, null);
}

/// <summary>
/// Groups a year's lots by ISO week. Anio always equals the requested year, because the range is
/// that year. ISO_WEEK, however, puts the last days of December, from 29 December, into week 1 when
/// 31 December falls on Monday to Wednesday, merging them with early January lots. It puts 1 to 3
/// January into week 52 or 53 when 1 January falls on Friday to Sunday.
/// </summary>
public async Task<IReadOnlyList<ReporteSemanaDto>> ObtenerPorSemanaAsync(int anio)
{
    var (desde, hasta) = BuildYearRange(anio);
    const string sql = LotesBaseCte + @"
SELECT
    Anio,
    SemanaAnual AS Semana,
    COUNT(*) AS TotalLotes,
    CAST(COALESCE(SUM(KgReciba), 0) AS decimal(18,3)) AS KgReciba,
    CAST(COALESCE(SUM(KgRezaga1), 0) AS decimal(18,3)) AS KgRezaga1,
    CAST(COALESCE(SUM(KgRezaga2), 0) AS decimal(18,3)) AS KgRezaga2,
    CAST(COALESCE(SUM(KgDeshidratacionCapturada), 0) AS decimal(18,3)) AS KgDeshidratacionCapturada,
    CAST(COALESCE(SUM(KgExportacionEstimada), 0) AS decimal(18,3)) AS KgExportacionEstimada,
    COALESCE(SUM(CajasTotal), 0) AS CajasTotal,
    COALESCE(SUM(TarimasTotal), 0) AS TarimasTotal,
    CAST(COALESCE(AVG(RendimientoPct), 0) AS decimal(18,3)) AS RendimientoPromedio
FROM Base
GROUP BY Anio, SemanaAnual
ORDER BY Anio, SemanaAnual;";

    using var cn = _factory.Create();
    await EnsureTipoMangoColumnAsync(cn);
    return (await cn.QueryAsync<ReporteSemanaDto>(sql, BuildDateParameters(desde, hasta, null, null))).ToList();
}

/// <summary>
/// Returns the same lot rows as ObtenerDetallePorLoteAsync for a whole year, sorted by ISO week
/// first. Early January days that fall in week 52 or 53 therefore sort after the rest of the year.
/// </summary>
public async Task<IReadOnlyList<ReporteProveedorLoteDto>> ObtenerDetallePorLoteSemanalAsync(int anio)
{
    var (desde, hasta) = BuildYearRange(anio);
    const string sql = LotesBaseCte + @"
SELECT
    FechaReciba,
    Anio,
    SemanaAnual,
    FolioLote,
    CodigoProveedor,
    NombreCompleto,
    TipoMango,
    EstacionId,
    TarimasTotal,
    CajasTotal,
    KgReciba,
    KgRezaga1,
    KgRezaga2,
    KgExportacionEstimada,
    KgPromCaja,
    RendimientoPct
FROM Base
ORDER BY SemanaAnual, FechaReciba, NombreCompleto, FolioLote;";

    using var cn = _factory.Create();
    await EnsureTipoMangoColumnAsync(cn);
    return (await cn.QueryAsync<ReporteProveedorLoteDto>(sql, BuildDateParameters(desde, hasta, null, null))).ToList();
}

/// <summary>
/// Gives dashboard totals, optionally narrowed to one ISO week and one fruit type. The week filter
/// applies only with the year range; when both dates are given, Semana is sent as NULL and the
/// custom range wins. The type is normalized, so a blank type means every type. Recibas compares
/// COALESCE(l.TipoMango, ''), so lots without a type appear only when no type is chosen.
/// </summary>
public async Task<ReporteResumenDto> ObtenerResumenDashboardAsync(int anio, int? semana, string? tipoMango, DateTime? desde = null, DateTime? hasta = null)
{
    // A custom range is used only when both dates are given; with one or none the whole year is
    // used.
    var (desdeConsulta, hastaConsulta) = BuildDashboardRange(anio, desde, hasta);
    const string sql = LotesBaseCte + @"
SELECT
    COUNT(*) AS TotalLotes,
    CAST(COALESCE(SUM(KgReciba), 0) AS decimal(18,3)) AS KgReciba,
    CAST(COALESCE(SUM(KgRezaga1), 0) AS decimal(18,3)) AS KgRezaga1,
    CAST(COALESCE(SUM(KgRezaga2), 0) AS decimal(18,3)) AS KgRezaga2,
    CAST(COALESCE(SUM(KgRezagaEmbarcada), 0) AS decimal(18,3)) AS KgRezagaEmbarcada,
    CAST(COALESCE(SUM(KgDeshidratacionCapturada), 0) AS decimal(18,3)) AS KgDeshidratacionCapturada,
    CAST(COALESCE(SUM(KgExportacionEstimada), 0) AS decimal(18,3)) AS KgExportacionEstimada,
    COALESCE(SUM(CajasTotal), 0) AS CajasTotal,
    COALESCE(SUM(TarimasTotal), 0) AS TarimasTotal,
    CAST(COALESCE(AVG(RendimientoPct), 0) AS decimal(18,3)) AS RendimientoPromedio
FROM Base
WHERE (@Semana IS NULL OR SemanaAnual = @Semana);";

    using var cn = _factory.Create();
    await EnsureTipoMangoColumnAsync(cn);
    // Built by hand rather than through BuildDateParameters because it adds @Semana, so its names
    // must still cover every parameter LotesBaseCte uses. hastaConsulta is already a date, and
    // AddDays(1) makes the end exclusive at the next midnight.
    return await cn.QuerySingleAsync<ReporteResumenDto>(sql, new
    {
        Desde = desdeConsulta,
        Hasta = hastaConsulta.AddDays(1),
        CodigoProveedor = (string?)null,
        TipoMango = NormalizeFilter(tipoMango),
        Semana = (desde.HasValue && hasta.HasValue) ? (int?)null : semana,
        LoteSalidaLibre,
        DestinoDeshidratacion
    });
}

/// <summary>
/// Returns the same totals as ObtenerResumenAsync but also takes a type filter; its caller in this
/// class passes null for both filters.
/// </summary>
private async Task<ReporteResumenDto> ObtenerResumenInternoAsync(DateTime desde, DateTime hasta, string? codigoProveedor, string? tipoMango)
{
    const string sql = LotesBaseCte + @"
SELECT
    COUNT(*) AS TotalLotes,
    CAST(COALESCE(SUM(KgReciba), 0) AS decimal(18,3)) AS KgReciba,
    CAST(COALESCE(SUM(KgRezaga1), 0) AS decimal(18,3)) AS KgRezaga1,
    CAST(COALESCE(SUM(KgRezaga2), 0) AS decimal(18,3)) AS KgRezaga2,
    CAST(COALESCE(SUM(KgRezagaEmbarcada), 0) AS decimal(18,3)) AS KgRezagaEmbarcada,
    CAST(COALESCE(SUM(KgDeshidratacionCapturada), 0) AS decimal(18,3)) AS KgDeshidratacionCapturada,
    CAST(COALESCE(SUM(KgExportacionEstimada), 0) AS decimal(18,3)) AS KgExportacionEstimada,
    COALESCE(SUM(CajasTotal), 0) AS CajasTotal,
    COALESCE(SUM(TarimasTotal), 0) AS TarimasTotal,
    CAST(COALESCE(AVG(RendimientoPct), 0) AS decimal(18,3)) AS RendimientoPromedio
FROM Base;";

    using var cn = _factory.Create();
    await EnsureTipoMangoColumnAsync(cn);
    return await cn.QuerySingleAsync<ReporteResumenDto>(sql, BuildDateParameters(desde, hasta, codigoProveedor, tipoMango));
}

/// <summary>
/// The dates are cut to whole days and the end date is moved to the next midnight, so the range
/// [Desde, Hasta) includes everything recorded on the last day.
/// </summary>
private static object BuildDateParameters(DateTime desde, DateTime hasta, string? codigoProveedor, string? tipoMango)
{
    // For example, desde at 10:30 on one day becomes that day's midnight, and hasta at 08:00 on
    // day X becomes the midnight that starts day X+1. LoteSalidaLibre and DestinoDeshidratacion
    // are always sent, because LotesBaseCte references them even when the final SELECT does not.
    return new
    {
        Desde = desde.Date,
        Hasta = hasta.Date.AddDays(1),
        CodigoProveedor = NormalizeFilter(codigoProveedor),
        TipoMango = NormalizeFilter(tipoMango),
        LoteSalidaLibre,
        DestinoDeshidratacion
    };
}

/// <summary>
/// Builds the parameters for the shipment header queries. The end date gets the same next-midnight
/// treatment, and a blank customer destination becomes NULL so that every customer is included.
/// </summary>
private static object BuildEmbarqueParameters(DateTime desde, DateTime hasta, string? destinoCliente)
{
    return new
    {
        Desde = desde.Date,
        Hasta = hasta.Date.AddDays(1),
        DestinoCliente = NormalizeFilter(destinoCliente),
        DestinoDeshidratacion,
        DestinoMerma
    };
}

private static (DateTime desde, DateTime hasta) BuildYearRange(int anio)
{
    // new DateTime throws ArgumentOutOfRangeException for a year outside 1 to 9999.
    return (new DateTime(anio, 1, 1), new DateTime(anio, 12, 31));
}

private static (DateTime desde, DateTime hasta) BuildDashboardRange(int anio, DateTime? desde, DateTime? hasta)
{
    // Both dates must be present for a custom range. If desde is after hasta, the range [Desde,
    // Hasta + 1 day) is empty, so the dashboard shows zeros rather than an error. Times of day are
    // dropped here as well.
    if (desde.HasValue && hasta.HasValue)
    {
        return (desde.Value.Date, hasta.Value.Date);
    }

    return BuildYearRange(anio);
}

/// <summary>
/// For example, '  A1 ' becomes 'A1', while '   ' and '' both become null.
/// </summary>
internal static string? NormalizeFilter(string? value)
    {
        // Null, empty and blank filters all become NULL, which the SQL reads as "no filter"; other
        // values are trimmed.
        var normalized = (value ?? "").Trim();
        return string.IsNullOrWhiteSpace(normalized) ? null : normalized;
    }

    /// <summary>
    /// Schema step for the type catalogue. It creates TiposMango, gives it a unique index on
    /// Nombre, seeds 'Sin especificar' when the table is empty, and adds the nullable TipoMango
    /// column to Lotes when Lotes exists. If TiposMango already holds duplicate names, the unique
    /// index cannot be built, and the exception surfaces from the report call.
    /// </summary>
    private static async Task EnsureTipoMangoColumnAsync(System.Data.Common.DbConnection cn)
    {
        // Each block checks existence first, so running this on every request only creates what is
        // missing.
        const string sql = @"IF OBJECT_ID('dbo.TiposMango', 'U') IS NULL
BEGIN
    CREATE TABLE dbo.TiposMango
    (
        TipoMangoId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        Nombre NVARCHAR(100) NOT NULL,
        Activa BIT NOT NULL CONSTRAINT DF_TiposMango_Activa DEFAULT (1),
        FechaRegistro DATETIME2 NOT NULL CONSTRAINT DF_TiposMango_FechaRegistro DEFAULT (SYSDATETIME())
    );
END;

IF NOT EXISTS (
    SELECT 1
    FROM sys.indexes
    WHERE name = 'UX_TiposMango_Nombre'
      AND object_id = OBJECT_ID('dbo.TiposMango')
)
BEGIN
    CREATE UNIQUE INDEX UX_TiposMango_Nombre
    ON dbo.TiposMango(Nombre);
END;

IF NOT EXISTS (SELECT 1 FROM dbo.TiposMango)
BEGIN
    INSERT INTO dbo.TiposMango (Nombre, Activa)
    VALUES ('Sin especificar', 1);
END;

IF OBJECT_ID('dbo.Lotes', 'U') IS NOT NULL
   AND COL_LENGTH('dbo.Lotes', 'TipoMango') IS NULL
BEGIN
    ALTER TABLE dbo.Lotes
    ADD TipoMango NVARCHAR(100) NULL;
END;";

        // All statements run as one batch on the caller's connection. The ADD of Lotes.TipoMango
        // is the last statement and nothing in the batch reads that column, so one batch is
        // enough.
        await cn.ExecuteAsync(sql);
    }

    /// <summary>
    /// Creates the customer catalogue with a unique key, plus the shipment header, pallet detail
    /// and pallet-origin tables, whenever they are missing. Tables that already exist are left as
    /// they are: no column is added or altered, and no foreign keys link the tables.
    /// </summary>
    private static async Task EnsureCatalogosEmbarquesAsync(System.Data.Common.DbConnection cn)
    {
        // Called first because CajaMovimientos and the report queries also depend on the type
        // schema.
        await EnsureTipoMangoColumnAsync(cn);

        const string sql = @"IF OBJECT_ID('dbo.Clientes', 'U') IS NULL
BEGIN
    CREATE TABLE dbo.Clientes
    (
        ClienteId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        ClaveCliente NVARCHAR(30) NOT NULL,
        NombreCliente NVARCHAR(150) NOT NULL,
        Activa BIT NOT NULL CONSTRAINT DF_Clientes_Activa DEFAULT (1),
        FechaRegistro DATETIME2 NOT NULL CONSTRAINT DF_Clientes_FechaRegistro DEFAULT (SYSDATETIME())
    );
END;

IF NOT EXISTS (
    SELECT 1
    FROM sys.indexes
    WHERE name = 'UX_Clientes_ClaveCliente'
      AND object_id = OBJECT_ID('dbo.Clientes')
)
BEGIN
    CREATE UNIQUE INDEX UX_Clientes_ClaveCliente
    ON dbo.Clientes(ClaveCliente);
END;

IF OBJECT_ID('dbo.Embarques', 'U') IS NULL
BEGIN
    CREATE TABLE dbo.Embarques
    (
        EmbarqueId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        FolioEmbarque NVARCHAR(20) NOT NULL,
        Destino NVARCHAR(150) NOT NULL,
        EstacionId INT NOT NULL,
        FechaRegistro DATETIME2 NOT NULL CONSTRAINT DF_Embarques_FechaRegistro DEFAULT (SYSDATETIME()),
        KgTotales DECIMAL(18,3) NOT NULL CONSTRAINT DF_Embarques_KgTotales DEFAULT (0),
        CajasTotales INT NOT NULL CONSTRAINT DF_Embarques_CajasTotales DEFAULT (0),
        TarimasTotales INT NOT NULL CONSTRAINT DF_Embarques_TarimasTotales DEFAULT (0)
    );
END;

IF OBJECT_ID('dbo.EmbarquesDetalle', 'U') IS NULL
BEGIN
    CREATE TABLE dbo.EmbarquesDetalle
    (
        EmbarqueDetalleId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        EmbarqueId INT NOT NULL,
        FolioLote NVARCHAR(20) NOT NULL,
        CodigoProveedor NVARCHAR(20) NOT NULL CONSTRAINT DF_EmbarquesDetalle_CodigoProveedor DEFAULT (''),
        ProveedorNombre NVARCHAR(150) NOT NULL CONSTRAINT DF_EmbarquesDetalle_ProveedorNombre DEFAULT (''),
        Pallet NVARCHAR(20) NOT NULL,
        PesoKg DECIMAL(18,3) NOT NULL CONSTRAINT DF_EmbarquesDetalle_PesoKg DEFAULT (0),
        Cajas INT NOT NULL CONSTRAINT DF_EmbarquesDetalle_Cajas DEFAULT (0),
        TaraKg DECIMAL(18,3) NOT NULL CONSTRAINT DF_EmbarquesDetalle_TaraKg DEFAULT (0),
        PesoBrutoKg DECIMAL(18,3) NOT NULL CONSTRAINT DF_EmbarquesDetalle_PesoBrutoKg DEFAULT (0),
        TarimaKg DECIMAL(18,3) NOT NULL CONSTRAINT DF_EmbarquesDetalle_TarimaKg DEFAULT (0),
        LotesOrigenTexto NVARCHAR(500) NOT NULL CONSTRAINT DF_EmbarquesDetalle_LotesOrigenTexto DEFAULT (''),
        FechaRegistro DATETIME2 NOT NULL CONSTRAINT DF_EmbarquesDetalle_FechaRegistro DEFAULT (SYSDATETIME())
    );
END;

IF OBJECT_ID('dbo.EmbarquesDetalleOrigen', 'U') IS NULL
BEGIN
    CREATE TABLE dbo.EmbarquesDetalleOrigen
    (
        EmbarqueDetalleOrigenId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        EmbarqueDetalleId INT NOT NULL,
        FolioLoteOrigen NVARCHAR(20) NOT NULL,
        PesoKg DECIMAL(18,3) NOT NULL CONSTRAINT DF_EmbarquesDetalleOrigen_PesoKg DEFAULT (0)
    );
END;";

        await cn.ExecuteAsync(sql);
    }

    /// <summary>
    /// Crate schema step and the outermost link of the chain. It runs the shipment step, which runs
    /// the type step, then creates or extends Taras and CajaMovimientos, then rewrites the crate
    /// catalogue and prepares the inventory. It writes data on every call, not only the first.
    /// Blank categories become 'Propia', the four base crates are reset to their sizes and tare
    /// weights and reactivated, and any other 'Caja' row marked active is set inactive again.
    /// </summary>
    internal static async Task EnsureCatalogosCajasAsync(System.Data.Common.DbConnection cn)
    {
        await EnsureCatalogosEmbarquesAsync(cn);

        // Existing crates are renamed to the exact spelling below before matching, so they are
        // updated in place instead of being inserted a second time.
        const string sql = @"IF OBJECT_ID('dbo.Taras', 'U') IS NULL
BEGIN
    CREATE TABLE dbo.Taras
    (
        TaraId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        TipoTara NVARCHAR(20) NOT NULL,
        Nombre NVARCHAR(100) NOT NULL,
        PesoKg DECIMAL(10,3) NOT NULL,
        Activa BIT NOT NULL CONSTRAINT DF_Taras_Activa_Reportes DEFAULT (1),
        FechaRegistro DATETIME2 NOT NULL CONSTRAINT DF_Taras_FechaRegistro_Reportes DEFAULT (SYSDATETIME())
    );
END;

IF COL_LENGTH('dbo.Taras', 'TamanoKg') IS NULL
BEGIN
    ALTER TABLE dbo.Taras
    ADD TamanoKg DECIMAL(10,3) NULL;
END;

IF COL_LENGTH('dbo.Taras', 'CategoriaCaja') IS NULL
BEGIN
    ALTER TABLE dbo.Taras
    ADD CategoriaCaja NVARCHAR(20) NOT NULL CONSTRAINT DF_Taras_CategoriaCaja_Reportes DEFAULT ('Propia');
END;

IF OBJECT_ID('dbo.CajaMovimientos', 'U') IS NULL
BEGIN
    CREATE TABLE dbo.CajaMovimientos
    (
        MovimientoId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        FechaMovimiento DATETIME2 NOT NULL CONSTRAINT DF_CajaMovimientos_Fecha_Reportes DEFAULT (SYSDATETIME()),
        CodigoProveedor NVARCHAR(30) NOT NULL,
        ClaveCliente NVARCHAR(30) NOT NULL CONSTRAINT DF_CajaMovimientos_ClaveCliente_Reportes DEFAULT (''),
        NombreCliente NVARCHAR(150) NOT NULL CONSTRAINT DF_CajaMovimientos_NombreCliente_Reportes DEFAULT (''),
        CajaId INT NOT NULL,
        TipoMovimiento NVARCHAR(40) NOT NULL,
        Cantidad INT NOT NULL,
        FolioLote NVARCHAR(20) NULL,
        EstacionId INT NULL,
        Observaciones NVARCHAR(200) NULL
    );
END;

IF COL_LENGTH('dbo.CajaMovimientos', 'ClaveCliente') IS NULL
BEGIN
    ALTER TABLE dbo.CajaMovimientos
    ADD ClaveCliente NVARCHAR(30) NOT NULL CONSTRAINT DF_CajaMovimientos_ClaveCliente_ReportesAlter DEFAULT ('');
END;

IF COL_LENGTH('dbo.CajaMovimientos', 'NombreCliente') IS NULL
BEGIN
    ALTER TABLE dbo.CajaMovimientos
    ADD NombreCliente NVARCHAR(150) NOT NULL CONSTRAINT DF_CajaMovimientos_NombreCliente_ReportesAlter DEFAULT ('');
END;

IF COL_LENGTH('dbo.CajaMovimientos', 'TipoMovimiento') IS NOT NULL
   AND COL_LENGTH('dbo.CajaMovimientos', 'TipoMovimiento') < 80
BEGIN
    ALTER TABLE dbo.CajaMovimientos
    ALTER COLUMN TipoMovimiento NVARCHAR(40) NOT NULL;
END;";

        // SQL Server compiles a whole batch before running it, so the statements that read
        // TamanoKg and CategoriaCaja go in a second batch, after the ALTERs above have added them.
        await cn.ExecuteAsync(sql);

        // As a worked case, a row named 'Caja chica Obvato' is first renamed 'Caja Chica Obvato'.
        // The UPDATE from @CajasBase then sets TamanoKg 20, PesoKg 1.500, category 'Propia' and
        // Activa 1. A base name missing entirely is inserted with its values, and any other crate
        // row ends with Activa 0.
        const string sqlCajasBase = @"UPDATE dbo.Taras
SET CategoriaCaja = 'Propia'
WHERE TipoTara = 'Caja'
  AND COALESCE(NULLIF(CategoriaCaja, ''), '') = '';

UPDATE dbo.Taras
SET Nombre = 'Caja Chica Obvato'
WHERE TipoTara = 'Caja'
  AND Nombre = 'Caja chica Obvato';

DECLARE @CajasBase TABLE
(
    Nombre NVARCHAR(100) NOT NULL,
    TamanoKg DECIMAL(10,3) NOT NULL,
    PesoKg DECIMAL(10,3) NOT NULL,
    CategoriaCaja NVARCHAR(20) NOT NULL
);

INSERT INTO @CajasBase (Nombre, TamanoKg, PesoKg, CategoriaCaja)
VALUES
    ('Caja Chica Obvato', 20, 1.500, 'Propia'),
    ('Caja Grande Obvato', 30, 2.000, 'Propia'),
    ('Caja Chica Proveedor', 20, 1.500, 'Proveedor'),
    ('Caja Grande Proveedor', 30, 2.000, 'Proveedor');

UPDATE t
SET TamanoKg = b.TamanoKg,
    PesoKg = b.PesoKg,
    CategoriaCaja = b.CategoriaCaja,
    Activa = 1
FROM dbo.Taras t
INNER JOIN @CajasBase b
    ON b.Nombre = t.Nombre
WHERE t.TipoTara = 'Caja';

INSERT INTO dbo.Taras (TipoTara, Nombre, TamanoKg, PesoKg, CategoriaCaja, Activa)
SELECT 'Caja', b.Nombre, b.TamanoKg, b.PesoKg, b.CategoriaCaja, 1
FROM @CajasBase b
WHERE NOT EXISTS (
    SELECT 1
    FROM dbo.Taras t
    WHERE t.TipoTara = 'Caja'
      AND t.Nombre = b.Nombre
);

UPDATE t
SET Activa = 0
FROM dbo.Taras t
WHERE t.TipoTara = 'Caja'
  AND NOT EXISTS (
      SELECT 1
      FROM @CajasBase b
      WHERE b.Nombre = t.Nombre
  );";

        // Runs as its own batch; the table variable @CajasBase exists only for the duration of
        // this batch.
        await cn.ExecuteAsync(sqlCajasBase);

        // Runs after the Taras rows exist, because the inventory is rebuilt for those crates.
        await CajaInventarioHelper.EnsureSchemaAsync(cn, null);
        await CajaInventarioHelper.RebuildIfEmptyAsync(cn, null);
    }
}
