/*
 * Each lot, draft, ticket and deletion-log operation is handed to the injected IPesajeRepository
 * with the same arguments. The repository's task is returned without being awaited, so its results
 * and exceptions reach the caller directly. Apart from the repository reference the service keeps
 * no state, and it imposes no call order of its own.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using SistemaPesaje.Application.Interfaces;
using SistemaPesaje.Application.Reports.Dtos;
using SistemaPesaje.Domain.Entities;

namespace SistemaPesaje.Application.Services;

/// <summary>
/// Thin pass-through over the pesaje repository: every call is forwarded unchanged.
/// </summary>
public sealed class PesajeService : IPesajeService
{
    private readonly IPesajeRepository _repo;

    /// <summary>
    /// The repository is stored as given; a null argument is not checked here and would only fail
    /// on the first forwarded call.
    /// </summary>
    public PesajeService(IPesajeRepository repo) => _repo = repo;

    public Task<string> ObtenerSiguienteLoteAsync(string prefijo) => _repo.ObtenerSiguienteLoteAsync(prefijo);

    public Task GuardarLoteAsync(string folioLote, string codigoProveedor, string tipoMango, int estacionId,
        IEnumerable<PesajeDetalle> detalles) =>
        _repo.GuardarLoteAsync(folioLote, codigoProveedor, tipoMango, estacionId, detalles);

    /// <summary>
    /// When cajasDetalle is omitted, null is what reaches the repository; no empty list is
    /// substituted here.
    /// </summary>
    public Task GuardarBorradorAsync(
        string folioLote, string codigoProveedor, string tipoMango, int estacionId,
        string pallet, decimal pesoNetoKg, decimal taraKg, decimal pesoBrutoKg,
        int cajas, decimal tarimaKg, int cajaId,
        IEnumerable<PesajeDetalleCaja>? cajasDetalle = null) =>
        _repo.GuardarBorradorAsync(folioLote, codigoProveedor, tipoMango, estacionId, pallet, pesoNetoKg, taraKg,
            pesoBrutoKg, cajas, tarimaKg, cajaId, cajasDetalle);

    public Task<PesajeBorradorDto?> ObtenerUltimoBorradorAsync(int estacionId) => _repo.ObtenerUltimoBorradorAsync(estacionId);

    public Task BorrarBorradorAsync(string folioLote, int estacionId) => _repo.BorrarBorradorAsync(folioLote, estacionId);

    public Task BorrarBorradorDetalleAsync(string folioLote, int estacionId, string pallet) =>
        _repo.BorrarBorradorDetalleAsync(folioLote, estacionId, pallet);

    public Task<PesajeTicketDto?> ObtenerTicketAsync(string folioLote) => _repo.ObtenerTicketAsync(folioLote);

    public Task<List<CausaBorradoDto>> ObtenerCausasBorradoAsync() => _repo.ObtenerCausasBorradoAsync();

    /// <summary>
    /// usuario may be null and is forwarded as null; what gets stored for a missing user is left to
    /// the repository.
    /// </summary>
    public Task InsertarSupLogAsync(
        string folioLote, int estacionId, string pallet,
        decimal pesoNetoKg, decimal taraKg, int cajas,
        int causaId, string? usuario) =>
        _repo.InsertarSupLogAsync(folioLote, estacionId, pallet, pesoNetoKg, taraKg, cajas, causaId, usuario);
}
