/*
 * Makes sure a station with the given code exists and matches the given name and location: it
 * inserts a new one when the code is not found, updates name and location when either differs, and
 * returns the resulting entity.
 */
using System.Threading.Tasks;
using SistemaPesaje.Application.Interfaces;
using SistemaPesaje.Domain.Entities;

namespace SistemaPesaje.Application.Services;

public sealed class EstacionService
{
    private readonly IEstacionRepository _repo;
    public EstacionService(IEstacionRepository repo) => _repo = repo;

    public async Task<Estacion> InicializarAsync(string codigo, string nombre, string ubicacion)
    {
        var existente = await _repo.ObtenerPorCodigoAsync(codigo);
        if (existente == null)
        {
            var nueva = new Estacion
            {
                Codigo = codigo,
                Nombre = nombre,
                Ubicacion = ubicacion
            };

            // The new entity takes its id from the insert result, so callers get the stored key.
            nueva.EstacionId = await _repo.InsertarAsync(nueva);
            return nueva;
        }

        // Actualiza si cambió algo
        if (existente.Nombre != nombre || existente.Ubicacion != ubicacion)
        {
            existente.Nombre = nombre;
            existente.Ubicacion = ubicacion;
            await _repo.ActualizarAsync(existente);
        }

        // When nothing differs, no write happens and the entity is returned as read.
        return existente;
    }
}
