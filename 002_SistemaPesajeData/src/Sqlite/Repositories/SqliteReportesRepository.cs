using Dapper;
using SistemaPesaje.Application.Reports.Dtos;
using SistemaPesaje.Application.Interfaces;

namespace SistemaPesaje.Data.Sqlite.Repositories;

/// <summary>
/// Report queries over the local lots database; every method opens its own connection and disposes
/// it before returning.
/// </summary>
public sealed class SqliteReportesRepository : IReportesRepository
{
    private readonly SqliteConnectionFactory _factory;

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

    public Task<IReadOnlyList<ClienteFiltroDto>> ObtenerClientesEmbarqueAsync()
        => Empty<ClienteFiltroDto>();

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
        return rows.ToList();
    }

    public async Task<ReporteResumenDto> ObtenerResumenAsync(DateTime desde, DateTime hasta, string? codigoProveedor = null)
    {
        using var cn = _factory.Create();
        // The date() calls compare calendar days only, so a lot registered at any hour of the
        // hasta day is included; both bounds are inclusive.
        const string sql = @"SELECT
    COUNT(*) AS TotalLotes,
    COALESCE(SUM(KgTotales), 0) AS KgNetos,
    0 AS CajasTotal,
    0 AS TarimasTotal
FROM Lotes
WHERE date(FechaRegistro) BETWEEN date(@Desde) AND date(@Hasta)
  AND (@CodigoProveedor IS NULL OR @CodigoProveedor = '' OR CodigoProveedor = @CodigoProveedor);";
        // A null supplier code becomes "", which the IS NULL OR = '' guard treats as "all
        // suppliers"; an empty string from the caller means the same.
        var row = await cn.QuerySingleAsync(sql, new { Desde = desde, Hasta = hasta, CodigoProveedor = codigoProveedor ?? "" });
        // Export kilograms are reported equal to received kilograms, and boxes and pallets are
        // always zero in this summary. COALESCE makes an empty range yield 0 lots and 0 kg instead
        // of a null sum.
        return new ReporteResumenDto
        {
            TotalLotes = Convert.ToInt32(row.TotalLotes),
            KgReciba = Convert.ToDecimal(row.KgNetos),
            KgExportacionEstimada = Convert.ToDecimal(row.KgNetos),
            CajasTotal = Convert.ToInt32(row.CajasTotal),
            TarimasTotal = Convert.ToInt32(row.TarimasTotal)
        };
    }

    public async Task<IReadOnlyList<ReporteProveedorDto>> ObtenerPorProveedorAsync(DateTime desde, DateTime hasta, string? codigoProveedor = null)
    {
        using var cn = _factory.Create();
        // The LEFT JOIN keeps lots whose supplier code has no Proveedores row; their name falls
        // back to the code itself, and such rows sort by a null name.
        const string sql = @"SELECT
    l.CodigoProveedor,
    COALESCE(p.NombreCompleto, l.CodigoProveedor) AS NombreCompleto,
    COUNT(*) AS TotalLotes,
    COALESCE(SUM(l.KgTotales), 0) AS KgReciba,
    COALESCE(SUM(l.KgTotales), 0) AS KgExportacionEstimada,
    0 AS CajasTotal,
    0 AS TarimasTotal
FROM Lotes l
LEFT JOIN Proveedores p ON p.CodigoProveedor = l.CodigoProveedor
WHERE date(l.FechaRegistro) BETWEEN date(@Desde) AND date(@Hasta)
  AND (@CodigoProveedor IS NULL OR @CodigoProveedor = '' OR l.CodigoProveedor = @CodigoProveedor)
GROUP BY l.CodigoProveedor, p.NombreCompleto
ORDER BY p.NombreCompleto;";
        var rows = await cn.QueryAsync<ReporteProveedorDto>(sql, new { Desde = desde, Hasta = hasta, CodigoProveedor = codigoProveedor ?? "" });
        return rows.ToList();
    }

    public async Task<IReadOnlyList<ReporteProveedorLoteDto>> ObtenerDetallePorLoteAsync(
        DateTime desde,
        DateTime hasta,
        string? codigoProveedor = null)
    {
        using var cn = _factory.Create();
        // TarimasTotal here counts the PesajeDetalle rows of each lot, unlike the summary, where
        // it is always zero.
        const string sql = @"SELECT
    l.FolioLote,
    l.CodigoProveedor,
    COALESCE(p.NombreCompleto, l.CodigoProveedor) AS NombreCompleto,
    l.FechaRegistro,
    l.TipoMango,
    l.EstacionId,
    l.KgTotales AS KgReciba,
    l.KgTotales AS KgExportacionEstimada,
    0 AS CajasTotal,
    (SELECT COUNT(*) FROM PesajeDetalle d WHERE d.FolioLote = l.FolioLote) AS TarimasTotal
FROM Lotes l
LEFT JOIN Proveedores p ON p.CodigoProveedor = l.CodigoProveedor
WHERE date(l.FechaRegistro) BETWEEN date(@Desde) AND date(@Hasta)
  AND (@CodigoProveedor IS NULL OR @CodigoProveedor = '' OR l.CodigoProveedor = @CodigoProveedor)
ORDER BY l.FechaRegistro DESC;";
        var rows = await cn.QueryAsync<ReporteProveedorLoteDto>(sql, new { Desde = desde, Hasta = hasta, CodigoProveedor = codigoProveedor ?? "" });
        return rows.ToList();
    }

    public Task<ReporteResumenDto> ObtenerResumenRezagaAsync(DateTime desde, DateTime hasta, string? codigoProveedor = null)
        => Task.FromResult(new ReporteResumenDto());

    public Task<IReadOnlyList<ReporteRezagaLoteDto>> ObtenerDetalleRezagaPorLoteAsync(DateTime desde, DateTime hasta, string? codigoProveedor = null)
        => Empty<ReporteRezagaLoteDto>();

    public Task<ReporteEmbarqueResumenDto> ObtenerResumenEmbarquesAsync(DateTime desde, DateTime hasta, string? destinoCliente = null)
        => Task.FromResult(new ReporteEmbarqueResumenDto());

    public Task<IReadOnlyList<ReporteEmbarqueDto>> ObtenerDetalleEmbarquesAsync(DateTime desde, DateTime hasta, string? destinoCliente = null)
        => Empty<ReporteEmbarqueDto>();

    public Task<ReporteEmbarqueResumenDto> ObtenerResumenEmbarquePorFolioAsync(string folioEmbarque)
        => Task.FromResult(new ReporteEmbarqueResumenDto());

    public Task<IReadOnlyList<ReporteEmbarqueDetalleFolioDto>> ObtenerDetalleEmbarquePorFolioAsync(string folioEmbarque)
        => Empty<ReporteEmbarqueDetalleFolioDto>();

    public Task<ReporteCajaResumenDto> ObtenerResumenSituacionCajasAsync()
        => Task.FromResult(new ReporteCajaResumenDto());

    public Task<IReadOnlyList<ReporteCajaResumenLineaDto>> ObtenerResumenLineasSituacionCajasAsync()
        => Empty<ReporteCajaResumenLineaDto>();

    public Task<IReadOnlyList<ReporteCajaProveedorDto>> ObtenerDetalleSituacionCajasAsync()
        => Empty<ReporteCajaProveedorDto>();

    /// <summary>
    /// The weekly summary covers the whole calendar year, 1 January to 31 December inclusive, as a
    /// single total.
    /// </summary>
    public Task<ReporteResumenDto> ObtenerResumenSemanalAsync(int anio)
        => ObtenerResumenAsync(new DateTime(anio, 1, 1), new DateTime(anio, 12, 31));

    public Task<IReadOnlyList<ReporteSemanaDto>> ObtenerPorSemanaAsync(int anio)
        => Empty<ReporteSemanaDto>();

    public Task<IReadOnlyList<ReporteProveedorLoteDto>> ObtenerDetallePorLoteSemanalAsync(int anio)
        => ObtenerDetallePorLoteAsync(new DateTime(anio, 1, 1), new DateTime(anio, 12, 31));

    /// <summary>
    /// The week and mango type arguments do not affect the result; only the dates are used, each
    /// falling back to the start or end of the year when null.
    /// </summary>
    public Task<ReporteResumenDto> ObtenerResumenDashboardAsync(int anio, int? semana, string? tipoMango, DateTime? desde = null, DateTime? hasta = null)
        => ObtenerResumenAsync(desde ?? new DateTime(anio, 1, 1), hasta ?? new DateTime(anio, 12, 31));

    public Task<ReporteExpedienteProveedorResumenDto> ObtenerExpedienteProveedorResumenAsync(
        DateTime desde,
        DateTime hasta,
        string codigoProveedor)
        => Task.FromResult(new ReporteExpedienteProveedorResumenDto());

    public Task<IReadOnlyList<ReporteExpedienteProveedorLoteDto>> ObtenerExpedienteProveedorDetalleAsync(
        DateTime desde,
        DateTime hasta,
        string codigoProveedor)
        => Empty<ReporteExpedienteProveedorLoteDto>();

    /// <summary>
    /// Stub methods return this completed task holding an empty array, so callers get an empty list
    /// and never null.
    /// </summary>
    private static Task<IReadOnlyList<T>> Empty<T>() => Task.FromResult<IReadOnlyList<T>>(Array.Empty<T>());
}
