using Dapper;
using SistemaPesaje.Application.Reports.Dtos;
using SistemaPesaje.Application.Interfaces;
// The folio, destination and stock codes and the filter rule are the SQL Server reports' own.
using static SistemaPesaje.Data.Repositories.ReportesRepository;

namespace SistemaPesaje.Data.Sqlite.Repositories;

/// <summary>
/// Report queries over the local lots database; every method opens its own connection and disposes
/// it before returning.
/// </summary>
public sealed class SqliteReportesRepository : IReportesRepository
{
    private readonly SqliteConnectionFactory _factory;
    /// <summary>
    /// One row per lot received in the range, with the rules of the SQL Server reports: received kg
    /// are the lot's kg, rejects are split by type, export is received less rejects and
    /// dehydration is rejects less what shipments took from the lot, both never below zero. The
    /// demo schema has no Kardex, so the reception date is the lot's FechaRegistro. Every figure
    /// goes through ROUND so each row returns reals (the decimal(18,3) of SQL Server), which
    /// Dapper needs to read every row alike.
    /// </summary>
    private const string LotesBaseCte = @"
WITH Recibas AS
(
    SELECT
        l.FolioLote,
        l.CodigoProveedor,
        COALESCE(p.NombreCompleto, l.CodigoProveedor) AS NombreCompleto,
        COALESCE(l.TipoMango, '') AS TipoMango,
        l.EstacionId,
        l.FechaRegistro AS FechaReciba,
        ROUND(COALESCE(l.KgTotales, 0), 3) AS KgReciba
    FROM Lotes l
    LEFT JOIN Proveedores p ON p.CodigoProveedor = l.CodigoProveedor
    WHERE date(l.FechaRegistro) BETWEEN date(@Desde) AND date(@Hasta)
      AND (@CodigoProveedor IS NULL OR l.CodigoProveedor = @CodigoProveedor)
      AND (@TipoMango IS NULL OR COALESCE(l.TipoMango, '') = @TipoMango)
),
Pesaje AS
(
    SELECT FolioLote, COUNT(*) AS TarimasTotal, COALESCE(SUM(Cajas), 0) AS CajasTotal
    FROM PesajeDetalle
    GROUP BY FolioLote
),
Salidas AS
(
    SELECT
        FolioLote,
        COALESCE(SUM(CASE WHEN TipoSalida = 1 THEN PesoKg ELSE 0 END), 0) AS KgRezaga1,
        COALESCE(SUM(CASE WHEN TipoSalida = 2 THEN PesoKg ELSE 0 END), 0) AS KgRezaga2
    FROM SalidasDetalle
    GROUP BY FolioLote
),
EmbarquesAsignados AS
(
    -- An origin row with no kg takes an even share of its pallet; free-exit ('SL') origins belong
    -- to no lot.
    SELECT
        FolioLote,
        SUM(Kg) AS KgRezagaEmbarcada,
        SUM(CASE WHEN UPPER(TRIM(Destino)) = UPPER(@DestinoDeshidratacion) THEN Kg ELSE 0 END) AS KgDeshidratacionCapturada
    FROM
    (
        SELECT
            o.FolioLoteOrigen AS FolioLote,
            e.Destino,
            CASE
                WHEN COALESCE(o.PesoKg, 0) > 0 THEN o.PesoKg
                WHEN c.TotalOrigenes > 0 THEN d.PesoKg / c.TotalOrigenes
                ELSE 0
            END AS Kg
        FROM EmbarquesDetalleOrigen o
        INNER JOIN EmbarquesDetalle d ON d.EmbarqueDetalleId = o.EmbarqueDetalleId
        INNER JOIN Embarques e ON e.EmbarqueId = d.EmbarqueId
        INNER JOIN
        (
            SELECT EmbarqueDetalleId, COUNT(*) AS TotalOrigenes
            FROM EmbarquesDetalleOrigen
            GROUP BY EmbarqueDetalleId
        ) c ON c.EmbarqueDetalleId = o.EmbarqueDetalleId
        WHERE UPPER(TRIM(o.FolioLoteOrigen)) <> @LoteSalidaLibre
    ) a
    GROUP BY FolioLote
),
Base AS
(
    SELECT
        t.*,
        CAST(strftime('%Y', t.FechaReciba) AS INTEGER) AS Anio,
        CAST(strftime('%V', t.FechaReciba) AS INTEGER) AS SemanaAnual,
        ROUND(MAX(t.KgReciba - t.KgRezaga1 - t.KgRezaga2, 0), 3) AS KgExportacionEstimada,
        ROUND(MAX(t.KgRezaga1 + t.KgRezaga2 - t.KgRezagaEmbarcada, 0), 3) AS KgDeshidratacion,
        ROUND(CASE WHEN t.CajasTotal > 0 THEN t.KgReciba / t.CajasTotal ELSE 0 END, 3) AS KgPromCaja,
        ROUND(CASE
            WHEN t.KgReciba > 0 THEN MAX(t.KgReciba - t.KgRezaga1 - t.KgRezaga2, 0) * 100.0 / t.KgReciba
            ELSE 0
        END, 3) AS RendimientoPct
    FROM
    (
        SELECT
            r.*,
            COALESCE(p.TarimasTotal, 0) AS TarimasTotal,
            COALESCE(p.CajasTotal, 0) AS CajasTotal,
            ROUND(COALESCE(s.KgRezaga1, 0), 3) AS KgRezaga1,
            ROUND(COALESCE(s.KgRezaga2, 0), 3) AS KgRezaga2,
            ROUND(COALESCE(e.KgRezagaEmbarcada, 0), 3) AS KgRezagaEmbarcada,
            ROUND(COALESCE(e.KgDeshidratacionCapturada, 0), 3) AS KgDeshidratacionCapturada
        FROM Recibas r
        LEFT JOIN Pesaje p ON p.FolioLote = r.FolioLote
        LEFT JOIN Salidas s ON s.FolioLote = r.FolioLote
        LEFT JOIN EmbarquesAsignados e ON e.FolioLote = r.FolioLote
    ) t
)";

    /// <summary>
    /// Totals over the Base rows, as every summary, supplier and week report gives them.
    /// AVG(RendimientoPct) is a plain mean of each lot's yield, not weighted by kilos.
    /// </summary>
    private const string TotalesSelect = @"
    COUNT(*) AS TotalLotes,
    ROUND(COALESCE(SUM(KgReciba), 0), 3) AS KgReciba,
    ROUND(COALESCE(SUM(KgRezaga1), 0), 3) AS KgRezaga1,
    ROUND(COALESCE(SUM(KgRezaga2), 0), 3) AS KgRezaga2,
    ROUND(COALESCE(SUM(KgRezagaEmbarcada), 0), 3) AS KgRezagaEmbarcada,
    ROUND(COALESCE(SUM(KgDeshidratacionCapturada), 0), 3) AS KgDeshidratacionCapturada,
    ROUND(COALESCE(SUM(KgExportacionEstimada), 0), 3) AS KgExportacionEstimada,
    COALESCE(SUM(CajasTotal), 0) AS CajasTotal,
    COALESCE(SUM(TarimasTotal), 0) AS TarimasTotal,
    ROUND(COALESCE(AVG(RendimientoPct), 0), 3) AS RendimientoPromedio";

    /// <summary>
    /// Shipment pallets whose only origin is 'SL' have no lot or supplier, so the reject reports
    /// add them only when no supplier filter is set.
    /// </summary>
    private const string EmbarquesSinLoteWhere = @"
    WHERE date(e.FechaRegistro) BETWEEN date(@Desde) AND date(@Hasta)
      AND @CodigoProveedor IS NULL
      AND EXISTS (SELECT 1 FROM EmbarquesDetalleOrigen o WHERE o.EmbarqueDetalleId = d.EmbarqueDetalleId AND UPPER(TRIM(o.FolioLoteOrigen)) = @LoteSalidaLibre)
      AND NOT EXISTS (SELECT 1 FROM EmbarquesDetalleOrigen o WHERE o.EmbarqueDetalleId = d.EmbarqueDetalleId AND UPPER(TRIM(o.FolioLoteOrigen)) <> @LoteSalidaLibre)";

    /// <summary>
    /// Customer key and name are split at the first ' - ' of the destination, the same rule for
    /// the customer filter list and the shipment detail; a destination without it is a name with
    /// an empty key.
    /// </summary>
    private const string ClienteDestinoSelect = @"
    CASE WHEN instr(e.Destino, ' - ') > 0 THEN substr(e.Destino, 1, instr(e.Destino, ' - ') - 1) ELSE '' END AS {0},
    CASE WHEN instr(e.Destino, ' - ') > 0 THEN ltrim(substr(e.Destino, instr(e.Destino, ' - ') + 3, 200)) ELSE e.Destino END AS {1}";

    private const string EmbarquesTotalesSelect = @"
SELECT
    COUNT(*) AS TotalEmbarques,
    COALESCE(SUM(e.TarimasTotales), 0) AS TarimasTotal,
    COALESCE(SUM(e.CajasTotales), 0) AS CajasTotal,
    ROUND(COALESCE(SUM(e.KgTotales), 0), 3) AS KgEmbarqueTotal
FROM Embarques e";

    /// <summary>
    /// Customer shipments only: dehydration and waste destinations are left out; @DestinoCliente
    /// matches the stored destination text exactly.
    /// </summary>
    private const string EmbarquesClienteWhere = @"
WHERE date(e.FechaRegistro) BETWEEN date(@Desde) AND date(@Hasta)
  AND UPPER(TRIM(e.Destino)) NOT IN (UPPER(@DestinoDeshidratacion), UPPER(@DestinoMerma))
  AND (@DestinoCliente IS NULL OR e.Destino = @DestinoCliente)";

    /// <summary>
    /// Crate balances from CajaMovimientos, replayed as the SQL Server inventory rebuild does:
    /// warehouse stock per crate, own crates held by each supplier and by customers. Each balance
    /// never drops below zero along the way, so it ends as its running total less the lowest point
    /// that total reached below zero. Own crates ('Propia', also an empty category) moved under the
    /// STOCK-INICIAL code only add warehouse stock; supplier crates are not followed while away.
    /// </summary>
    private const string InventarioCajasCte = @"
WITH Movimientos AS
(
    SELECT
        m.MovimientoId,
        m.FechaMovimiento,
        m.CajaId,
        TRIM(m.CodigoProveedor) AS CodigoProveedor,
        m.TipoMovimiento,
        MAX(m.Cantidad, 0) AS Cantidad,
        COALESCE(NULLIF(c.CategoriaCaja, ''), 'Propia') = 'Propia' AS EsPropia,
        UPPER(TRIM(m.CodigoProveedor)) = @CodigoStockInicial AS EsStockInicial
    FROM CajaMovimientos m
    INNER JOIN Cajas c ON c.CajaId = m.CajaId
),
Cuentas AS
(
    SELECT 'Bodega' AS Cuenta, CajaId, '' AS CodigoProveedor, MovimientoId, FechaMovimiento,
        CASE
            WHEN EsPropia AND EsStockInicial THEN Cantidad
            WHEN TipoMovimiento IN ('EntradaReciba', 'EntradaRetornoCliente') THEN Cantidad
            WHEN TipoMovimiento IN ('SalidaEntrega', 'SalidaEmbarque') THEN -Cantidad
            ELSE 0
        END AS Delta
    FROM Movimientos
    UNION ALL
    SELECT 'Proveedor', CajaId, CodigoProveedor, MovimientoId, FechaMovimiento,
        CASE TipoMovimiento WHEN 'SalidaEntrega' THEN Cantidad WHEN 'EntradaReciba' THEN -Cantidad ELSE 0 END
    FROM Movimientos
    WHERE EsPropia AND NOT EsStockInicial AND CodigoProveedor <> ''
    UNION ALL
    SELECT 'Cliente', CajaId, '', MovimientoId, FechaMovimiento,
        CASE TipoMovimiento WHEN 'SalidaEmbarque' THEN Cantidad WHEN 'EntradaRetornoCliente' THEN -Cantidad ELSE 0 END
    FROM Movimientos
    WHERE EsPropia AND NOT EsStockInicial
),
Saldos AS
(
    SELECT Cuenta, CajaId, CodigoProveedor, SUM(Delta) - MIN(0, MIN(Acumulado)) AS Saldo
    FROM
    (
        SELECT Cuenta, CajaId, CodigoProveedor, Delta,
            SUM(Delta) OVER (PARTITION BY Cuenta, CajaId, CodigoProveedor ORDER BY FechaMovimiento, MovimientoId) AS Acumulado
        FROM Cuentas
    ) a
    GROUP BY Cuenta, CajaId, CodigoProveedor
),
Inventario AS
(
    SELECT
        c.CajaId,
        c.Nombre AS CajaNombre,
        ROUND(COALESCE(c.TamanoKg, 0), 3) AS TamanoKg,
        COALESCE(NULLIF(c.CategoriaCaja, ''), 'Propia') AS CategoriaCaja,
        COALESCE((SELECT Saldo FROM Saldos s WHERE s.Cuenta = 'Bodega' AND s.CajaId = c.CajaId), 0) AS StockBodega,
        COALESCE((SELECT SUM(Saldo) FROM Saldos s WHERE s.Cuenta = 'Proveedor' AND s.CajaId = c.CajaId), 0) AS CantidadConProveedor,
        COALESCE((SELECT Saldo FROM Saldos s WHERE s.Cuenta = 'Cliente' AND s.CajaId = c.CajaId), 0) AS CantidadConCliente
    FROM Cajas c
    WHERE c.Activa = 1
)";

    public SqliteReportesRepository(SqliteConnectionFactory factory)
    {
        _factory = factory;
    }

    public async Task<IReadOnlyList<ProveedorFiltroDto>> ObtenerProveedoresAsync()
    {
        using var cn = _factory.Create();
        var rows = await cn.QueryAsync<ProveedorFiltroDto>(
            "SELECT CodigoProveedor, NombreCompleto FROM Proveedores ORDER BY NombreCompleto;");
        return rows.ToList();
    }

    public async Task<IReadOnlyList<ClienteFiltroDto>> ObtenerClientesEmbarqueAsync()
    {
        using var cn = _factory.Create();
        // Customers come both from the active catalogue and from the destinations of shipments.
        var sql = @"
SELECT DISTINCT ClaveCliente, NombreCliente
FROM
(
    SELECT c.ClaveCliente, c.NombreCliente
    FROM Clientes c
    WHERE c.Activa = 1

    UNION

    SELECT" + string.Format(ClienteDestinoSelect, "ClaveCliente", "NombreCliente") + @"
    FROM Embarques e
    WHERE UPPER(TRIM(e.Destino)) NOT IN (UPPER(@DestinoDeshidratacion), UPPER(@DestinoMerma))
) src
WHERE COALESCE(NULLIF(TRIM(NombreCliente), ''), '') <> ''
ORDER BY NombreCliente, ClaveCliente;";
        var rows = await cn.QueryAsync<ClienteFiltroDto>(sql, new { DestinoDeshidratacion, DestinoMerma });
        return rows.ToList();
    }

    public async Task<IReadOnlyList<int>> ObtenerAniosConDatosAsync()
    {
        using var cn = _factory.Create();
        var anios = (await cn.QueryAsync<int>(
            "SELECT DISTINCT CAST(strftime('%Y', FechaRegistro) AS INTEGER) FROM Lotes ORDER BY 1 DESC;")).ToList();
        // With no lots recorded the year list still holds the current year, so a year filter never
        // starts empty.
        if (anios.Count == 0) anios.Add(DateTime.Today.Year);
        return anios;
    }

    public async Task<IReadOnlyList<TipoMangoFiltroDto>> ObtenerTiposMangoAsync()
    {
        using var cn = _factory.Create();
        var rows = await cn.QueryAsync<TipoMangoFiltroDto>(
            "SELECT Nombre FROM TiposMango WHERE Activa = 1 ORDER BY Nombre;");
        var tipos = rows.ToList();
        // The empty first entry stands for "all types"; NormalizeFilter turns it into NULL so the
        // @TipoMango filter is skipped.
        tipos.Insert(0, new TipoMangoFiltroDto { Nombre = "" });
        return tipos;
    }

    /// <summary>
    /// The date() calls compare calendar days only, so a lot registered at any hour of the hasta
    /// day is included; both bounds are inclusive. A null or blank supplier code means all
    /// suppliers.
    /// </summary>
    public Task<ReporteResumenDto> ObtenerResumenAsync(DateTime desde, DateTime hasta, string? codigoProveedor = null)
        => ObtenerResumenInternoAsync(desde, hasta, codigoProveedor, null, null);

    public async Task<IReadOnlyList<ReporteProveedorDto>> ObtenerPorProveedorAsync(DateTime desde, DateTime hasta, string? codigoProveedor = null)
    {
        using var cn = _factory.Create();
        // The LEFT JOIN in the lots keeps lots whose supplier code has no Proveedores row; their
        // name falls back to the code itself.
        const string sql = LotesBaseCte + @"
SELECT
    CodigoProveedor,
    NombreCompleto," + TotalesSelect + @"
FROM Base
GROUP BY CodigoProveedor, NombreCompleto
ORDER BY NombreCompleto, CodigoProveedor;";
        var rows = await cn.QueryAsync<ReporteProveedorDto>(sql, Parametros(desde, hasta, codigoProveedor));
        return rows.ToList();
    }

    public async Task<IReadOnlyList<ReporteProveedorLoteDto>> ObtenerDetallePorLoteAsync(
        DateTime desde,
        DateTime hasta,
        string? codigoProveedor = null)
    {
        using var cn = _factory.Create();
        // TarimasTotal counts the PesajeDetalle rows of each lot.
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
        var rows = await cn.QueryAsync<ReporteProveedorLoteDto>(sql, Parametros(desde, hasta, codigoProveedor));
        return rows.ToList();
    }

    /// <summary>
    /// Totals of the lots with rejects, plus the free-exit shipment pallets when no supplier is
    /// chosen.
    /// </summary>
    public async Task<ReporteResumenDto> ObtenerResumenRezagaAsync(DateTime desde, DateTime hasta, string? codigoProveedor = null)
    {
        using var cn = _factory.Create();
        const string sql = LotesBaseCte + @"
, EmbarquesSinLote AS
(
    SELECT
        COALESCE(SUM(d.PesoKg), 0) AS KgRezagaEmbarcada,
        COALESCE(SUM(CASE WHEN UPPER(TRIM(e.Destino)) = UPPER(@DestinoDeshidratacion) THEN d.PesoKg ELSE 0 END), 0) AS KgDeshidratacionCapturada
    FROM EmbarquesDetalle d
    INNER JOIN Embarques e ON e.EmbarqueId = d.EmbarqueId" + EmbarquesSinLoteWhere + @"
)
SELECT
    COUNT(*) AS TotalLotes,
    ROUND(COALESCE(SUM(KgReciba), 0), 3) AS KgReciba,
    ROUND(COALESCE(SUM(KgRezaga1), 0), 3) AS KgRezaga1,
    ROUND(COALESCE(SUM(KgRezaga2), 0), 3) AS KgRezaga2,
    ROUND(COALESCE(SUM(KgRezagaEmbarcada), 0) + (SELECT KgRezagaEmbarcada FROM EmbarquesSinLote), 3) AS KgRezagaEmbarcada,
    ROUND(COALESCE(SUM(KgDeshidratacionCapturada), 0) + (SELECT KgDeshidratacionCapturada FROM EmbarquesSinLote), 3) AS KgDeshidratacionCapturada,
    ROUND(COALESCE(SUM(KgExportacionEstimada), 0), 3) AS KgExportacionEstimada,
    COALESCE(SUM(CajasTotal), 0) AS CajasTotal,
    COALESCE(SUM(TarimasTotal), 0) AS TarimasTotal,
    ROUND(COALESCE(AVG(RendimientoPct), 0), 3) AS RendimientoPromedio
FROM Base
WHERE KgRezaga1 > 0 OR KgRezaga2 > 0;";
        return await cn.QuerySingleAsync<ReporteResumenDto>(sql, Parametros(desde, hasta, codigoProveedor));
    }

    /// <summary>
    /// Each free-exit pallet becomes its own row with folio 'SL' and zero rejects, so its
    /// DeshidratacionPct is 0 rather than a division by zero.
    /// </summary>
    public async Task<IReadOnlyList<ReporteRezagaLoteDto>> ObtenerDetalleRezagaPorLoteAsync(DateTime desde, DateTime hasta, string? codigoProveedor = null)
    {
        using var cn = _factory.Create();
        const string sql = LotesBaseCte + @"
SELECT
    FechaReciba,
    FolioLote,
    CodigoProveedor,
    NombreCompleto,
    TipoMango,
    EstacionId,
    KgRezaga1,
    KgRezaga2,
    ROUND(KgRezaga1 + KgRezaga2, 3) AS KgRezagaTotal,
    KgRezagaEmbarcada,
    KgDeshidratacionCapturada,
    KgDeshidratacion,
    ROUND(CASE WHEN KgRezaga1 + KgRezaga2 > 0 THEN KgDeshidratacion * 100.0 / (KgRezaga1 + KgRezaga2) ELSE 0 END, 3) AS DeshidratacionPct
FROM Base
WHERE KgRezaga1 > 0 OR KgRezaga2 > 0
UNION ALL
SELECT
    e.FechaRegistro,
    'SL',
    '',
    CASE
        WHEN UPPER(TRIM(e.Destino)) = UPPER(@DestinoDeshidratacion) THEN 'Sin lote asociado (Deshidratacion)'
        ELSE 'Sin lote asociado'
    END,
    '',
    e.EstacionId,
    0.0,
    0.0,
    0.0,
    ROUND(d.PesoKg, 3),
    ROUND(CASE WHEN UPPER(TRIM(e.Destino)) = UPPER(@DestinoDeshidratacion) THEN d.PesoKg ELSE 0 END, 3),
    0.0,
    0.0
FROM EmbarquesDetalle d
INNER JOIN Embarques e ON e.EmbarqueId = d.EmbarqueId" + EmbarquesSinLoteWhere + @"
ORDER BY FechaReciba, NombreCompleto, FolioLote;";
        var rows = await cn.QueryAsync<ReporteRezagaLoteDto>(sql, Parametros(desde, hasta, codigoProveedor));
        return rows.ToList();
    }

    public async Task<ReporteEmbarqueResumenDto> ObtenerResumenEmbarquesAsync(DateTime desde, DateTime hasta, string? destinoCliente = null)
    {
        using var cn = _factory.Create();
        const string sql = EmbarquesTotalesSelect + EmbarquesClienteWhere + ";";
        return await cn.QuerySingleAsync<ReporteEmbarqueResumenDto>(sql, ParametrosEmbarque(desde, hasta, destinoCliente));
    }

    public async Task<IReadOnlyList<ReporteEmbarqueDto>> ObtenerDetalleEmbarquesAsync(DateTime desde, DateTime hasta, string? destinoCliente = null)
    {
        using var cn = _factory.Create();
        // Origin lots are listed once each, joined with ', '; lot folios hold no commas.
        var sql = @"
SELECT
    e.FechaRegistro AS FechaEmbarque,
    CAST(strftime('%Y', e.FechaRegistro) AS INTEGER) AS Anio,
    CAST(strftime('%V', e.FechaRegistro) AS INTEGER) AS SemanaAnual,
    e.FolioEmbarque," + string.Format(ClienteDestinoSelect, "ClienteClave", "ClienteNombre") + @",
    e.TarimasTotales AS TarimasTotal,
    e.CajasTotales AS CajasTotal,
    ROUND(e.KgTotales, 3) AS KgEmbarqueTotal,
    ROUND(CASE WHEN e.CajasTotales > 0 THEN e.KgTotales / e.CajasTotales ELSE 0 END, 3) AS KgPromCaja,
    COALESCE((
        SELECT REPLACE(group_concat(DISTINCT o.FolioLoteOrigen), ',', ', ')
        FROM EmbarquesDetalle d
        INNER JOIN EmbarquesDetalleOrigen o ON o.EmbarqueDetalleId = d.EmbarqueDetalleId
        WHERE d.EmbarqueId = e.EmbarqueId
    ), '') AS LotesOrigen
FROM Embarques e" + EmbarquesClienteWhere + @"
ORDER BY e.FechaRegistro, e.FolioEmbarque;";
        var rows = await cn.QueryAsync<ReporteEmbarqueDto>(sql, ParametrosEmbarque(desde, hasta, destinoCliente));
        return rows.ToList();
    }

    public async Task<ReporteEmbarqueResumenDto> ObtenerResumenEmbarquePorFolioAsync(string folioEmbarque)
    {
        using var cn = _factory.Create();
        const string sql = EmbarquesTotalesSelect + @"
WHERE e.FolioEmbarque = @FolioEmbarque;";
        return await cn.QuerySingleAsync<ReporteEmbarqueResumenDto>(sql, new { FolioEmbarque = (folioEmbarque ?? "").Trim() });
    }

    /// <summary>
    /// The inner joins drop pallets with no origin rows, and a pallet with several origins appears
    /// once per origin with KgTarima repeated.
    /// </summary>
    public async Task<IReadOnlyList<ReporteEmbarqueDetalleFolioDto>> ObtenerDetalleEmbarquePorFolioAsync(string folioEmbarque)
    {
        using var cn = _factory.Create();
        const string sql = @"
SELECT
    e.FechaRegistro AS FechaEmbarque,
    e.FolioEmbarque,
    e.Destino AS Cliente,
    d.Pallet,
    o.FolioLoteOrigen AS LoteOrigen,
    ROUND(o.PesoKg, 3) AS KgAsignadosLote,
    ROUND(d.PesoKg, 3) AS KgTarima,
    d.Cajas AS CajasTarima,
    ROUND(d.TaraKg, 3) AS TaraKg
FROM Embarques e
INNER JOIN EmbarquesDetalle d ON d.EmbarqueId = e.EmbarqueId
INNER JOIN EmbarquesDetalleOrigen o ON o.EmbarqueDetalleId = d.EmbarqueDetalleId
WHERE e.FolioEmbarque = @FolioEmbarque
ORDER BY d.EmbarqueDetalleId, o.EmbarqueDetalleOrigenId;";
        var rows = await cn.QueryAsync<ReporteEmbarqueDetalleFolioDto>(sql, new { FolioEmbarque = (folioEmbarque ?? "").Trim() });
        return rows.ToList();
    }

    /// <summary>
    /// Active crates of the Cajas catalogue; customers' own crates count as recovered from them.
    /// </summary>
    public async Task<ReporteCajaResumenDto> ObtenerResumenSituacionCajasAsync()
    {
        using var cn = _factory.Create();
        const string sql = InventarioCajasCte + @"
SELECT
    COALESCE(SUM(CASE WHEN CategoriaCaja = 'Propia' THEN CantidadConProveedor ELSE 0 END), 0) AS CajasPropiasConProveedor,
    COALESCE(SUM(CASE WHEN CategoriaCaja = 'Proveedor' THEN StockBodega ELSE 0 END), 0) AS CajasProveedorEnPlanta,
    COALESCE(SUM(CASE WHEN CategoriaCaja = 'Propia' THEN StockBodega ELSE 0 END), 0) AS CajasPropiasEnPlanta,
    COALESCE(SUM(CASE WHEN CategoriaCaja = 'Propia' THEN CantidadConCliente ELSE 0 END), 0) AS CajasRecuperadasCliente
FROM Inventario;";
        return await cn.QuerySingleAsync<ReporteCajaResumenDto>(sql, new { CodigoStockInicial });
    }

    /// <summary>
    /// Crate types with no movement show with zeros; 'Proveedor' crates always show 0 held by
    /// suppliers.
    /// </summary>
    public async Task<IReadOnlyList<ReporteCajaResumenLineaDto>> ObtenerResumenLineasSituacionCajasAsync()
    {
        using var cn = _factory.Create();
        const string sql = InventarioCajasCte + @"
SELECT
    CajaNombre,
    TamanoKg,
    CategoriaCaja,
    StockBodega AS CajasEnBodega,
    CASE WHEN CategoriaCaja = 'Proveedor' THEN 0 ELSE CantidadConProveedor END AS CajasConProveedor
FROM Inventario
ORDER BY CajaNombre, TamanoKg, CategoriaCaja;";
        var rows = await cn.QueryAsync<ReporteCajaResumenLineaDto>(sql, new { CodigoStockInicial });
        return rows.ToList();
    }

    /// <summary>
    /// One line per place crates are in: own crates in the warehouse, own crates with each
    /// supplier, supplier crates in the plant, and supplier crates delivered to each supplier.
    /// </summary>
    public async Task<IReadOnlyList<ReporteCajaProveedorDto>> ObtenerDetalleSituacionCajasAsync()
    {
        using var cn = _factory.Create();
        const string sql = InventarioCajasCte + @"
SELECT CajaNombre, TamanoKg, CategoriaCaja, Ubicacion, CodigoProveedor, NombreCompleto,
       CajasPropiasEnBodega, CajasPropiasConProveedor, CajasProveedorEnPlanta, CajasProveedorEntregadas
FROM
(
    SELECT i.CajaNombre, i.TamanoKg, i.CategoriaCaja, 'Bodega propia' AS Ubicacion, '' AS CodigoProveedor, 'Bodega' AS NombreCompleto,
           i.StockBodega AS CajasPropiasEnBodega, 0 AS CajasPropiasConProveedor, 0 AS CajasProveedorEnPlanta, 0 AS CajasProveedorEntregadas
    FROM Inventario i
    WHERE i.CategoriaCaja = 'Propia' AND i.StockBodega > 0
    UNION ALL
    SELECT i.CajaNombre, i.TamanoKg, i.CategoriaCaja, 'Con proveedor', s.CodigoProveedor, COALESCE(p.NombreCompleto, s.CodigoProveedor),
           0, s.Saldo, 0, 0
    FROM Saldos s
    INNER JOIN Inventario i ON i.CajaId = s.CajaId
    LEFT JOIN Proveedores p ON p.CodigoProveedor = s.CodigoProveedor
    WHERE s.Cuenta = 'Proveedor' AND i.CategoriaCaja = 'Propia' AND s.Saldo > 0
    UNION ALL
    SELECT i.CajaNombre, i.TamanoKg, i.CategoriaCaja, 'Proveedor en planta', '', 'Bodega',
           0, 0, i.StockBodega, 0
    FROM Inventario i
    WHERE i.CategoriaCaja = 'Proveedor' AND i.StockBodega > 0
    UNION ALL
    SELECT i.CajaNombre, i.TamanoKg, i.CategoriaCaja, 'Entregadas a proveedor', m.CodigoProveedor, COALESCE(p.NombreCompleto, m.CodigoProveedor),
           0, 0, 0, SUM(m.Cantidad)
    FROM Movimientos m
    INNER JOIN Inventario i ON i.CajaId = m.CajaId
    LEFT JOIN Proveedores p ON p.CodigoProveedor = m.CodigoProveedor
    WHERE i.CategoriaCaja = 'Proveedor' AND m.TipoMovimiento = 'SalidaEntrega' AND m.CodigoProveedor <> ''
    GROUP BY i.CajaNombre, i.TamanoKg, i.CategoriaCaja, m.CodigoProveedor, COALESCE(p.NombreCompleto, m.CodigoProveedor)
) src
ORDER BY CajaNombre, TamanoKg, CategoriaCaja, Ubicacion, NombreCompleto, CodigoProveedor;";
        var rows = await cn.QueryAsync<ReporteCajaProveedorDto>(sql, new { CodigoStockInicial });
        return rows.ToList();
    }

    /// <summary>
    /// The weekly summary covers the whole calendar year, 1 January to 31 December inclusive, as a
    /// single total.
    /// </summary>
    public Task<ReporteResumenDto> ObtenerResumenSemanalAsync(int anio)
        => ObtenerResumenAsync(new DateTime(anio, 1, 1), new DateTime(anio, 12, 31));

    /// <summary>
    /// Weeks are ISO weeks of the reception date, grouped with its calendar year.
    /// </summary>
    public async Task<IReadOnlyList<ReporteSemanaDto>> ObtenerPorSemanaAsync(int anio)
    {
        using var cn = _factory.Create();
        const string sql = LotesBaseCte + @"
SELECT
    Anio,
    SemanaAnual AS Semana," + TotalesSelect + @"
FROM Base
GROUP BY Anio, SemanaAnual
ORDER BY Anio, SemanaAnual;";
        var rows = await cn.QueryAsync<ReporteSemanaDto>(sql, Parametros(new DateTime(anio, 1, 1), new DateTime(anio, 12, 31), null));
        return rows.ToList();
    }

    public Task<IReadOnlyList<ReporteProveedorLoteDto>> ObtenerDetallePorLoteSemanalAsync(int anio)
        => ObtenerDetallePorLoteAsync(new DateTime(anio, 1, 1), new DateTime(anio, 12, 31));

    /// <summary>
    /// A custom range is used only when both dates are given, and then the week is ignored; with
    /// one or none the whole year is used and the week, when given, narrows it. A blank mango type
    /// means all types.
    /// </summary>
    public Task<ReporteResumenDto> ObtenerResumenDashboardAsync(int anio, int? semana, string? tipoMango, DateTime? desde = null, DateTime? hasta = null)
        => desde.HasValue && hasta.HasValue
            ? ObtenerResumenInternoAsync(desde.Value, hasta.Value, null, tipoMango, null)
            : ObtenerResumenInternoAsync(new DateTime(anio, 1, 1), new DateTime(anio, 12, 31), null, tipoMango, semana);

    public async Task<ReporteExpedienteProveedorResumenDto> ObtenerExpedienteProveedorResumenAsync(
        DateTime desde,
        DateTime hasta,
        string codigoProveedor)
    {
        using var cn = _factory.Create();
        // Empty crates delivered to the supplier and crates received from it count the box
        // movements of the same days.
        const string sql = LotesBaseCte + @"
SELECT
    COALESCE(MAX(CodigoProveedor), @CodigoProveedor) AS CodigoProveedor,
    COALESCE(MAX(NombreCompleto), '') AS NombreCompleto," + TotalesSelect + @",
    COALESCE((
        SELECT SUM(m.Cantidad) FROM CajaMovimientos m
        WHERE m.CodigoProveedor = @CodigoProveedor AND m.TipoMovimiento = 'SalidaEntrega'
          AND date(m.FechaMovimiento) BETWEEN date(@Desde) AND date(@Hasta)
    ), 0) AS CajaVaciaEntregada,
    COALESCE((
        SELECT SUM(m.Cantidad) FROM CajaMovimientos m
        WHERE m.CodigoProveedor = @CodigoProveedor AND m.TipoMovimiento = 'EntradaReciba'
          AND date(m.FechaMovimiento) BETWEEN date(@Desde) AND date(@Hasta)
    ), 0) AS CajaRecibida
FROM Base;";
        var resumen = await cn.QuerySingleAsync<ReporteExpedienteProveedorResumenDto>(sql, Parametros(desde, hasta, codigoProveedor));

        // An empty name means there were no lots in the range; the name is then taken from the
        // supplier catalogue so the report header still shows it. An unknown code keeps the
        // parameter code and an empty name.
        if (string.IsNullOrWhiteSpace(resumen.NombreCompleto))
        {
            var proveedor = await cn.QuerySingleOrDefaultAsync<ProveedorFiltroDto>(
                "SELECT CodigoProveedor, NombreCompleto FROM Proveedores WHERE CodigoProveedor = @CodigoProveedor;",
                new { CodigoProveedor = codigoProveedor });
            if (proveedor is not null)
            {
                resumen.CodigoProveedor = proveedor.CodigoProveedor;
                resumen.NombreCompleto = proveedor.NombreCompleto;
            }
        }

        return resumen;
    }

    public async Task<IReadOnlyList<ReporteExpedienteProveedorLoteDto>> ObtenerExpedienteProveedorDetalleAsync(
        DateTime desde,
        DateTime hasta,
        string codigoProveedor)
    {
        using var cn = _factory.Create();
        // Embarques lists, once each, the shipments that took fruit from the lot.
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
    COALESCE((
        SELECT REPLACE(group_concat(DISTINCT e.FolioEmbarque), ',', ', ')
        FROM EmbarquesDetalleOrigen o
        INNER JOIN EmbarquesDetalle d ON d.EmbarqueDetalleId = o.EmbarqueDetalleId
        INNER JOIN Embarques e ON e.EmbarqueId = d.EmbarqueId
        WHERE o.FolioLoteOrigen = b.FolioLote
    ), '') AS Embarques
FROM Base b
ORDER BY b.FechaReciba, b.FolioLote;";
        var rows = await cn.QueryAsync<ReporteExpedienteProveedorLoteDto>(sql, Parametros(desde, hasta, codigoProveedor));
        return rows.ToList();
    }

    /// <summary>
    /// Summary of the lots over LotesBaseCte; a non-null week keeps only the lots of that ISO week.
    /// </summary>
    private async Task<ReporteResumenDto> ObtenerResumenInternoAsync(DateTime desde, DateTime hasta, string? codigoProveedor, string? tipoMango, int? semana)
    {
        using var cn = _factory.Create();
        const string sql = LotesBaseCte + @"
SELECT" + TotalesSelect + @"
FROM Base
WHERE (@Semana IS NULL OR SemanaAnual = @Semana);";
        return await cn.QuerySingleAsync<ReporteResumenDto>(sql, Parametros(desde, hasta, codigoProveedor, tipoMango, semana));
    }

    private static object Parametros(DateTime desde, DateTime hasta, string? codigoProveedor, string? tipoMango = null, int? semana = null)
    {
        return new
        {
            Desde = desde.Date,
            Hasta = hasta.Date,
            CodigoProveedor = NormalizeFilter(codigoProveedor),
            TipoMango = NormalizeFilter(tipoMango),
            Semana = semana,
            LoteSalidaLibre,
            DestinoDeshidratacion
        };
    }

    private static object ParametrosEmbarque(DateTime desde, DateTime hasta, string? destinoCliente)
    {
        return new
        {
            Desde = desde.Date,
            Hasta = hasta.Date,
            DestinoCliente = NormalizeFilter(destinoCliente),
            DestinoDeshidratacion,
            DestinoMerma
        };
    }
}
