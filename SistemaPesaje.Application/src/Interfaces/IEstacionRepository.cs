/*
 * Looks up a station by its code and inserts or updates stations; insertion returns an integer.
 */
using SistemaPesaje.Domain.Entities;

namespace SistemaPesaje.Application.Interfaces;

public interface IEstacionRepository
{
    Task<Estacion?> ObtenerPorCodigoAsync(string codigo);
    Task<int> InsertarAsync(Estacion estacion);
    Task ActualizarAsync(Estacion estacion);
}
