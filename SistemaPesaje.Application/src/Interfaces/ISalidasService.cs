/*
 * Service contract for outgoing weighings that repeats ISalidasRepository member for member with
 * identical signatures. Callers reach drafts, final saves, deletion logs and queries through it.
 */
using SistemaPesaje.Application.Reports.Dtos;

namespace SistemaPesaje.Application.Interfaces;

public interface ISalidasService
{
    Task GuardarBorradorAsync(
        string folioLote,
        int estacionId,
        byte tipoSalida,
        string pallet,
        decimal pesoNetoKg,
        decimal taraKg,
        decimal pesoBrutoKg,
        int cajas,
        decimal tarimaKg);

    /// <summary>
    /// The detail rows are dynamic, so their fields are bound at run time and a misspelled field
    /// name fails only when executed.
    /// </summary>
    Task<(int BorradorId, List<dynamic> Detalle)?> ObtenerUltimoBorradorAsync(
        string folioLote,
        int estacionId,
        byte tipoSalida);

    Task BorrarBorradorAsync(
        string folioLote,
        int estacionId,
        byte tipoSalida);

    Task BorrarBorradorDetalleAsync(
        string folioLote,
        int estacionId,
        byte tipoSalida,
        string pallet);

    Task GuardarDefinitivoDesdeBorradorAsync(
        string folioLote,
        int estacionId,
        byte tipoSalida);

    Task<List<CausaBorradoDto>> ObtenerCausasBorradoAsync();

    Task InsertarSupLogAsync(
        string folioLote,
        int estacionId,
        byte tipoSalida,
        string pallet,
        decimal pesoNetoKg,
        decimal taraKg,
        int cajas,
        int causaId,
        string? usuario);

    /// <summary>
    /// Keyed by folio and type only, so the total does not depend on which station asks.
    /// </summary>
    Task<decimal> ObtenerTotalSalidaAsync(
        string folioLote,
        byte tipoSalida);

    Task<string> ObtenerSiguientePalletAsync(
        string folioLote,
        int estacionId,
        byte tipoSalida);

    /// <summary>
    /// The ticket may be null, so check it before use.
    /// </summary>
    Task<SalidasTicketDto?> ObtenerTicketAsync(
        string folioLote,
        byte tipoSalida);

    /// <returns>Los borradores pendientes de la estación.</returns>
    Task<List<SalidasBorradorPendienteDto>> ObtenerBorradoresPendientesAsync(int estacionId);
}
