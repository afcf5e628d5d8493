/*
 * Read-only reporting contract grouped by area: filter lists, arrival weighings, rezagas,
 * shipments, plastic box status, weekly view, dashboard and supplier payment file. Date-range
 * queries take desde and hasta. Most of them also accept an optional supplier or client filter
 * that defaults to null. The weekly queries take a year instead.
 */
using SistemaPesaje.Application.Reports.Dtos;

namespace SistemaPesaje.Application.Interfaces;

public interface IReportesRepository
{
    // ── Filtros ──────────────────────────────────────────────────────────────
    Task<IReadOnlyList<ProveedorFiltroDto>> ObtenerProveedoresAsync();
    Task<IReadOnlyList<ClienteFiltroDto>> ObtenerClientesEmbarqueAsync();
    /// <summary>
    /// Returns plain integer years, the same type that the weekly and dashboard queries take as
    /// anio.
    /// </summary>
    Task<IReadOnlyList<int>> ObtenerAniosConDatosAsync();
    Task<IReadOnlyList<TipoMangoFiltroDto>> ObtenerTiposMangoAsync();

    // ── Pesaje de llegada ────────────────────────────────────────────────────
    Task<ReporteResumenDto>                  ObtenerResumenAsync          (DateTime desde, DateTime hasta, string? codigoProveedor = null);
    /// <summary>
    /// Shares the range and optional supplier filter of ObtenerResumenAsync, so a summary and its
    /// row lists can be requested with identical arguments.
    /// </summary>
    Task<IReadOnlyList<ReporteProveedorDto>> ObtenerPorProveedorAsync    (DateTime desde, DateTime hasta, string? codigoProveedor = null);
    Task<IReadOnlyList<ReporteProveedorLoteDto>> ObtenerDetallePorLoteAsync(DateTime desde, DateTime hasta, string? codigoProveedor = null);

    // ── Rezagas ──────────────────────────────────────────────────────────────
    Task<ReporteResumenDto>                   ObtenerResumenRezagaAsync       (DateTime desde, DateTime hasta, string? codigoProveedor = null);
    Task<IReadOnlyList<ReporteRezagaLoteDto>> ObtenerDetalleRezagaPorLoteAsync(DateTime desde, DateTime hasta, string? codigoProveedor = null);

    // ── Embarques ────────────────────────────────────────────────────────────
    Task<ReporteEmbarqueResumenDto>              ObtenerResumenEmbarquesAsync        (DateTime desde, DateTime hasta, string? destinoCliente = null);
    /// <summary>
    /// Filters by destination client instead of by supplier, and that filter also defaults to null.
    /// </summary>
    Task<IReadOnlyList<ReporteEmbarqueDto>>      ObtenerDetalleEmbarquesAsync        (DateTime desde, DateTime hasta, string? destinoCliente = null);
    Task<ReporteEmbarqueResumenDto>?             ObtenerResumenEmbarquePorFolioAsync (string folioEmbarque);
    /// <summary>
    /// Looks up a single shipment folio with no date range, paired with the folio summary on the
    /// line above.
    /// </summary>
    Task<IReadOnlyList<ReporteEmbarqueDetalleFolioDto>> ObtenerDetalleEmbarquePorFolioAsync(string folioEmbarque);

    // ── Situación de cajas plásticas ─────────────────────────────────────────
    Task<ReporteCajaResumenDto>                    ObtenerResumenSituacionCajasAsync();
    /// <summary>
    /// Like the filter lists, the box status queries take no date range or filter at all.
    /// </summary>
    Task<IReadOnlyList<ReporteCajaResumenLineaDto>> ObtenerResumenLineasSituacionCajasAsync();
    Task<IReadOnlyList<ReporteCajaProveedorDto>>   ObtenerDetalleSituacionCajasAsync();

    // ── Vista semanal ────────────────────────────────────────────────────────
    Task<ReporteResumenDto>                      ObtenerResumenSemanalAsync   (int anio);
    Task<IReadOnlyList<ReporteSemanaDto>>        ObtenerPorSemanaAsync        (int anio);
    /// <summary>
    /// The weekly queries take only a year, with no supplier filter.
    /// </summary>
    Task<IReadOnlyList<ReporteProveedorLoteDto>> ObtenerDetallePorLoteSemanalAsync(int anio);

    // ── Dashboard ────────────────────────────────────────────────────────────
    Task<ReporteResumenDto> ObtenerResumenDashboardAsync(int anio, int? semana, string? tipoMango, DateTime? desde = null, DateTime? hasta = null);

    // ── Expediente proveedor (Solicitud de pago) ─────────────────────────────
    Task<ReporteExpedienteProveedorResumenDto?>          ObtenerExpedienteProveedorResumenAsync(DateTime desde, DateTime hasta, string codigoProveedor);
    /// <summary>
    /// Unlike the other supplier reports, the supplier code is required here, and the summary call
    /// beside it may complete with null.
    /// </summary>
    Task<IReadOnlyList<ReporteExpedienteProveedorLoteDto>> ObtenerExpedienteProveedorDetalleAsync(DateTime desde, DateTime hasta, string codigoProveedor);
}
