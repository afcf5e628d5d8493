/*
 * Persistence contract for arrival weighings. A lot folio is drawn from a prefix, and pallet
 * drafts are stored per folio and station. The lot is then saved with its detail lines, and draft
 * deletions can be logged with a cause from the cause catalog.
 */
using SistemaPesaje.Application.Reports.Dtos;
using SistemaPesaje.Domain.Entities;

namespace SistemaPesaje.Application.Interfaces;

public interface IPesajeRepository
{
    Task<string> ObtenerSiguienteLoteAsync(string prefijo);
    Task GuardarLoteAsync(
        string folioLote,
        string codigoProveedor,
        string tipoMango,
        int estacionId,
        IEnumerable<PesajeDetalle> detalles);
    /// <summary>
    /// The per-box breakdown is optional and defaults to null.
    /// </summary>
    Task GuardarBorradorAsync(
        string folioLote, string codigoProveedor, string tipoMango, int estacionId,
        string pallet, decimal pesoNetoKg, decimal taraKg, decimal pesoBrutoKg,
        int cajas, decimal tarimaKg, int cajaId,
        IEnumerable<PesajeDetalleCaja>? cajasDetalle = null);
    /// <summary>
    /// May complete with null, which callers must check.
    /// </summary>
    Task<PesajeBorradorDto?> ObtenerUltimoBorradorAsync(int estacionId);
    Task BorrarBorradorAsync(string folioLote, int estacionId);
    Task BorrarBorradorDetalleAsync(string folioLote, int estacionId, string pallet);
    Task<PesajeTicketDto?> ObtenerTicketAsync(string folioLote);
    Task<List<CausaBorradoDto>> ObtenerCausasBorradoAsync();
    Task InsertarSupLogAsync(
        string folioLote, int estacionId, string pallet,
        decimal pesoNetoKg, decimal taraKg, int cajas,
        int causaId, string? usuario);
}
