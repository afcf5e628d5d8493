/*
 * Asynchronous contract for Proveedor storage: generate a code string, list all records, insert,
 * update, and delete by code.
 */
using SistemaPesaje.Domain.Entities;

namespace SistemaPesaje.Data.Interfaces
{
    public interface ErroneoIProveedorRepository
    {
        Task<string> GenerarCodigoAsync();
        Task<IEnumerable<Proveedor>> ObtenerTodosAsync();
        Task InsertarAsync(Proveedor proveedor);
        Task ActualizarAsync(Proveedor proveedor);
        Task EliminarAsync(string codigoProveedor);
    }
}
