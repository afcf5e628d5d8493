/*
 * Create, read, update and delete contract for the catalog of deletion causes, with a separate
 * query for active ones.
 */
using SistemaPesaje.Domain.Entities;

namespace SistemaPesaje.Application.Interfaces;

public interface ICausaBorradoRepository
{
    Task<IEnumerable<CausaBorradoCatalogo>> ObtenerTodosAsync();
    Task<IEnumerable<CausaBorradoCatalogo>> ObtenerActivasAsync();
    Task InsertarAsync(CausaBorradoCatalogo causa);
    Task ActualizarAsync(CausaBorradoCatalogo causa);
    Task EliminarAsync(int causaId);
}
