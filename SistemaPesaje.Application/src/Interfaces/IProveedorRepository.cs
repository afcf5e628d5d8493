/*
 * Supplier catalog contract that gives the next code from a prefix and lists, inserts, updates and
 * deletes suppliers by supplier code.
 */
using SistemaPesaje.Domain.Entities;

namespace SistemaPesaje.Application.Interfaces;

public interface IProveedorRepository
{
    Task<string> ObtenerSiguienteCodigoAsync(string prefijo);
    Task<IEnumerable<Proveedor>> ObtenerTodosAsync();
    Task InsertarAsync(Proveedor proveedor);
    Task ActualizarAsync(Proveedor proveedor);
    Task EliminarAsync(string codigoProveedor);
}
