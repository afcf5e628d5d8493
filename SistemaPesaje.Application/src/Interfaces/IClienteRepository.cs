/*
 * Create, read, update and delete contract for the customer catalog, with a separate query for
 * active customers.
 */
using SistemaPesaje.Domain.Entities;

namespace SistemaPesaje.Application.Interfaces;

public interface IClienteRepository
{
    Task<IEnumerable<ClienteCatalogo>> ObtenerTodosAsync();
    Task<IEnumerable<ClienteCatalogo>> ObtenerActivosAsync();
    Task InsertarAsync(ClienteCatalogo cliente);
    Task ActualizarAsync(ClienteCatalogo cliente);
    Task EliminarAsync(int clienteId);
}
