/*
 * Persistence contract for outgoing weighings. Most operations are keyed by a folio and a byte
 * tipoSalida, and many by station as well. Pallets are saved as drafts and are read back or
 * deleted whole or one pallet at a time. GuardarDefinitivoDesdeBorradorAsync receives no pallet
 * rows, only the draft's folio, station and type. Deletions can be logged against a cause from the
 * cause catalog.
 */
using SistemaPesaje.Application.Reports.Dtos;

namespace SistemaPesaje.Application.Interfaces;

/// <summary>
/// Repositorio para gestión de salidas.
/// </summary>
public interface ISalidasRepository
{
    // ─── Borradores ──────────────────────────────────────────────────────────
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
    /// Returns a nullable tuple of the draft id and its detail as dynamic rows. Callers must check
    /// for null and read row fields by name without compile-time checks.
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

    // ─── Pesadas Definitivas ──────────────────────────────────────────────────
    Task GuardarDefinitivoDesdeBorradorAsync(
        string folioLote,
        int estacionId,
        byte tipoSalida);

    // ─── Auditoría de Borrado ────────────────────────────────────────────────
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

    // ─── Consultas ───────────────────────────────────────────────────────────
    Task<decimal> ObtenerTotalSalidaAsync(
        string folioLote,
        byte tipoSalida);

    /// <summary>
    /// Needs the station as well as the folio and type, unlike the total and ticket queries.
    /// </summary>
    Task<string> ObtenerSiguientePalletAsync(
        string folioLote,
        int estacionId,
        byte tipoSalida);

    Task<SalidasTicketDto?> ObtenerTicketAsync(
        string folioLote,
        byte tipoSalida);

    /// <summary>Lista los borradores pendientes de la estación.</summary>
    Task<List<SalidasBorradorPendienteDto>> ObtenerBorradoresPendientesAsync(int estacionId);
}
