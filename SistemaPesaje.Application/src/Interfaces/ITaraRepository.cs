/*
 * Tare catalog contract: lists all tares or the active ones of one tare type, and inserts, updates
 * and deletes by integer id.
 */
using SistemaPesaje.Domain.Entities;

namespace SistemaPesaje.Application.Interfaces;

public interface ITaraRepository
{
    Task<IEnumerable<TaraCatalogo>> ObtenerTodosAsync();
    Task<IEnumerable<TaraCatalogo>> ObtenerActivasPorTipoAsync(string tipoTara);
    Task InsertarAsync(TaraCatalogo tara);
    Task ActualizarAsync(TaraCatalogo tara);
    Task EliminarAsync(int taraId);
}
