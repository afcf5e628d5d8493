/*
 * Shipment service that mostly passes each call straight to the repository: next folio for a
 * prefix, lot availability (global or for given source lots), missing source lots, saving, loading
 * and deleting a station's draft, the shipment ticket, deletion causes and a log entry for a
 * deleted pallet. GuardarAsync is the one method with its own rule, rejecting an empty detail list
 * before the repository is reached.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SistemaPesaje.Application.Interfaces;
using SistemaPesaje.Application.Reports.Dtos;
using SistemaPesaje.Domain.Entities;

namespace SistemaPesaje.Application.Services;

public sealed class EmbarquesService : IEmbarquesService
{
    private readonly IEmbarquesRepository _repo;

    public EmbarquesService(IEmbarquesRepository repo) => _repo = repo;

    /// <summary>
    /// The folio is produced by the repository from the given prefix; this service adds no format
    /// or check of its own.
    /// </summary>
    public Task<string> ObtenerSiguienteFolioAsync(string prefijo) => _repo.ObtenerSiguienteFolioAsync(prefijo);
    public Task<SistemaPesaje.Application.Interfaces.EmbarqueLoteDisponibilidadDto> ObtenerDisponibilidadGlobalAsync() => _repo.ObtenerDisponibilidadGlobalAsync();
    public Task<IReadOnlyList<string>> ObtenerLotesOrigenInexistentesAsync(IEnumerable<string> lotesOrigen) =>
        _repo.ObtenerLotesOrigenInexistentesAsync(lotesOrigen);
    public Task<IReadOnlyList<SistemaPesaje.Application.Interfaces.EmbarqueLoteDisponibilidadDto>> ObtenerDisponibilidadPorLotesAsync(IEnumerable<string> lotesOrigen) =>
        _repo.ObtenerDisponibilidadPorLotesAsync(lotesOrigen);
    /// <summary>
    /// Unlike GuardarAsync, the draft save does no check here, so an empty or null detail list
    /// reaches the repository as given.
    /// </summary>
    public Task GuardarBorradorAsync(string folioEmbarque, string destino, int estacionId, bool registrarMovimientoCajas,
        IEnumerable<EmbarqueDetalle> detalles) =>
        _repo.GuardarBorradorAsync(folioEmbarque, destino, estacionId, registrarMovimientoCajas, detalles);

    public Task<SistemaPesaje.Application.Reports.Dtos.EmbarqueBorradorDto?> ObtenerBorradorPendienteAsync(int estacionId) =>
        _repo.ObtenerBorradorPendienteAsync(estacionId);

    /// <summary>
    /// Passing no folio leaves folioEmbarque null, and the repository decides what a null folio
    /// means for the station's draft.
    /// </summary>
    public Task BorrarBorradorAsync(int estacionId, string? folioEmbarque = null) => _repo.BorrarBorradorAsync(estacionId, folioEmbarque);

    public Task<SistemaPesaje.Application.Reports.Dtos.EmbarqueTicketDto?> ObtenerTicketAsync(string folioEmbarque) =>
        _repo.ObtenerTicketAsync(folioEmbarque);

    public Task<List<SistemaPesaje.Application.Reports.Dtos.CausaBorradoDto>> ObtenerCausasBorradoAsync() => _repo.ObtenerCausasBorradoAsync();

    /// <summary>
    /// Records the removed pallet's weights, boxes, cause and user together with the shipment folio
    /// and station; the cause id is expected to match one returned by ObtenerCausasBorradoAsync.
    /// </summary>
    public Task InsertarSupLogAsync(string folioEmbarque, int estacionId, string pallet, decimal pesoNetoKg, decimal taraKg, int cajas, int causaId,
        string usuario, string? lotesOrigenTexto) =>
        _repo.InsertarSupLogAsync(folioEmbarque, estacionId, pallet, pesoNetoKg, taraKg, cajas, causaId, usuario, lotesOrigenTexto);

    public async Task GuardarAsync(
        string folioEmbarque,
        string destino,
        int estacionId,
        bool registrarMovimientoCajas,
        IEnumerable<EmbarqueDetalle> detalles)
    {
        // Null or empty details throw InvalidOperationException, so the repository never saves a
        // shipment without items; Any() starts enumerating the sequence, and the repository
        // enumerates it again.
        if (detalles == null || !detalles.Any())
            throw new System.InvalidOperationException("No hay partidas para guardar en el embarque.");

        await _repo.GuardarAsync(folioEmbarque, destino, estacionId, registrarMovimientoCajas, detalles);
    }
}
