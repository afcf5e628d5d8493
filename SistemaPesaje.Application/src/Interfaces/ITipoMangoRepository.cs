/*
 * Mango type catalog contract: lists all types or only active ones, and inserts, updates and
 * deletes by integer id.
 */
using SistemaPesaje.Domain.Entities;

namespace SistemaPesaje.Application.Interfaces;

public interface ITipoMangoRepository
{
    Task<IEnumerable<TipoMangoCatalogo>> ObtenerTodosAsync();
    Task<IEnumerable<TipoMangoCatalogo>> ObtenerActivosAsync();
    Task InsertarAsync(TipoMangoCatalogo tipoMango);
    Task ActualizarAsync(TipoMangoCatalogo tipoMango);
    Task EliminarAsync(int tipoMangoId);
}
