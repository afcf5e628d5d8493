/*
 * Data access contract for shipments. It hands out folios by prefix and checks which source lots
 * exist and how much of them is available. It saves, reads back and deletes drafts keyed by
 * station. It saves the final shipment with its details and an optional box movement, and reads
 * its ticket. It lists deletion causes and logs a removed pallet with its weights, boxes, cause
 * and user.
 */
using SistemaPesaje.Application.Reports.Dtos;
using SistemaPesaje.Domain.Entities;

namespace SistemaPesaje.Application.Interfaces;

public interface IEmbarquesRepository
{
    Task<string> ObtenerSiguienteFolioAsync(string prefijo);
    Task<EmbarqueLoteDisponibilidadDto> ObtenerDisponibilidadGlobalAsync();
    Task<IReadOnlyList<string>> ObtenerLotesOrigenInexistentesAsync(IEnumerable<string> lotesOrigen);
    Task<IReadOnlyList<EmbarqueLoteDisponibilidadDto>> ObtenerDisponibilidadPorLotesAsync(IEnumerable<string> lotesOrigen);
    /// <summary>
    /// Takes the same arguments as GuardarAsync, so a draft holds everything needed to save the
    /// final shipment.
    /// </summary>
    Task GuardarBorradorAsync(string folioEmbarque, string destino, int estacionId, bool registrarMovimientoCajas, IEnumerable<EmbarqueDetalle> detalles);
    Task<EmbarqueBorradorDto?> ObtenerBorradorPendienteAsync(int estacionId);
    Task BorrarBorradorAsync(int estacionId, string? folioEmbarque = null);
    Task GuardarAsync(string folioEmbarque, string destino, int estacionId, bool registrarMovimientoCajas, IEnumerable<EmbarqueDetalle> detalles);
    Task<EmbarqueTicketDto> ObtenerTicketAsync(string folioEmbarque);
    Task<List<CausaBorradoDto>> ObtenerCausasBorradoAsync();
    Task InsertarSupLogAsync(string folioEmbarque, int estacionId, string pallet, decimal pesoNetoKg, decimal taraKg, int cajas, int causaId, string usuario, string? lotesOrigenTexto);
}
