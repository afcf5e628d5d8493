/*
 * Service contract for arrival weighings that repeats IPesajeRepository member for member with
 * identical signatures, so callers can work through it instead of the repository.
 */
using SistemaPesaje.Application.Reports.Dtos;
using SistemaPesaje.Domain.Entities;

namespace SistemaPesaje.Application.Interfaces;

public interface IPesajeService
{
    Task<string> ObtenerSiguienteLoteAsync(string prefijo);
    Task GuardarLoteAsync(
        string folioLote,
        string codigoProveedor,
        string tipoMango,
        int estacionId,
        IEnumerable<PesajeDetalle> detalles);
    Task GuardarBorradorAsync(
        string folioLote, string codigoProveedor, string tipoMango, int estacionId,
        string pallet, decimal pesoNetoKg, decimal taraKg, decimal pesoBrutoKg,
        int cajas, decimal tarimaKg, int cajaId,
        IEnumerable<PesajeDetalleCaja>? cajasDetalle = null);
    Task<PesajeBorradorDto?> ObtenerUltimoBorradorAsync(int estacionId);
    Task BorrarBorradorAsync(string folioLote, int estacionId);
    Task BorrarBorradorDetalleAsync(string folioLote, int estacionId, string pallet);
    /// <summary>
    /// The ticket for a folio may come back null, so callers must check it before use.
    /// </summary>
    Task<PesajeTicketDto?> ObtenerTicketAsync(string folioLote);
    Task<List<CausaBorradoDto>> ObtenerCausasBorradoAsync();
    /// <summary>
    /// Takes the same pallet figures, cause id and optional user name as the repository's log call,
    /// so values can be passed straight through.
    /// </summary>
    Task InsertarSupLogAsync(
        string folioLote, int estacionId, string pallet,
        decimal pesoNetoKg, decimal taraKg, int cajas,
        int causaId, string? usuario);
}
