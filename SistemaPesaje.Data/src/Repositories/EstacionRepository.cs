/*
 * Looks up, inserts and updates weighing stations in dbo.Estaciones, one short-lived connection
 * per call. Lookup is by station code. An insert returns the new EstacionId. An update matches on
 * EstacionId and rewrites only the name and location.
 */
using Dapper;
using SistemaPesaje.Application.Interfaces;
using SistemaPesaje.Data.Sql;
using SistemaPesaje.Domain.Entities;

namespace SistemaPesaje.Data.Repositories;

/// <summary>
/// Weighing stations in SQL Server, looked up by their code at every start.
/// </summary>
public sealed class EstacionRepository : IEstacionRepository
{
    private readonly DbConnectionFactory _factory;

    public EstacionRepository(DbConnectionFactory factory) => _factory = factory;

    public async Task<Estacion?> ObtenerPorCodigoAsync(string codigo)
    {
        using var cn = _factory.Create();
        // Null when no station has the code. Dapper's QuerySingleOrDefault throws if more than one
        // row matches.
        return await cn.QuerySingleOrDefaultAsync<Estacion>(
            "SELECT EstacionId, Codigo, Nombre, Ubicacion FROM dbo.Estaciones WHERE Codigo = @Codigo;",
            new { Codigo = codigo });
    }

    public async Task<int> InsertarAsync(Estacion estacion)
    {
        using var cn = _factory.Create();
        // The INSERT and SCOPE_IDENTITY run in one batch, so the id read back is the one this
        // insert generated.
        return await cn.ExecuteScalarAsync<int>(
            @"INSERT INTO dbo.Estaciones (Codigo, Nombre, Ubicacion) VALUES (@Codigo, @Nombre, @Ubicacion);
              SELECT CAST(SCOPE_IDENTITY() AS int);",
            estacion);
    }

    public async Task ActualizarAsync(Estacion estacion)
    {
        using var cn = _factory.Create();
        // Codigo is never changed here. An EstacionId that matches no row updates nothing, and the
        // affected-row count is discarded.
        await cn.ExecuteAsync(
            "UPDATE dbo.Estaciones SET Nombre = @Nombre, Ubicacion = @Ubicacion WHERE EstacionId = @EstacionId;",
            estacion);
    }
}
