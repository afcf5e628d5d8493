/*
 * Looks up, inserts and updates weighing stations in the SQLite Estaciones table, one short-lived
 * connection per call. The statements mirror the SQL Server repository, with last_insert_rowid
 * returning the new id.
 */
using Dapper;
using SistemaPesaje.Application.Interfaces;
using SistemaPesaje.Domain.Entities;

namespace SistemaPesaje.Data.Sqlite.Repositories;

/// <summary>
/// Weighing stations in the local SQLite demo database, looked up by their code at every start.
/// </summary>
public sealed class SqliteEstacionRepository : IEstacionRepository
{
    private readonly SqliteConnectionFactory _factory;
    public SqliteEstacionRepository(SqliteConnectionFactory factory) => _factory = factory;

    public async Task<Estacion?> ObtenerPorCodigoAsync(string codigo)
    {
        using var cn = _factory.Create();
        // Null when no station has the code. Dapper's QuerySingleOrDefault throws if more than one
        // row matches.
        return await cn.QuerySingleOrDefaultAsync<Estacion>(
            "SELECT EstacionId, Codigo, Nombre, Ubicacion FROM Estaciones WHERE Codigo = @Codigo;",
            new { Codigo = codigo });
    }

    public async Task<int> InsertarAsync(Estacion estacion)
    {
        using var cn = _factory.Create();
        // The insert and last_insert_rowid run as one command on the same connection, so the id
        // read back belongs to this insert.
        return await cn.ExecuteScalarAsync<int>(
            "INSERT INTO Estaciones (Codigo, Nombre, Ubicacion) VALUES (@Codigo, @Nombre, @Ubicacion); SELECT last_insert_rowid();",
            estacion);
    }

    public async Task ActualizarAsync(Estacion estacion)
    {
        using var cn = _factory.Create();
        // Codigo stays unchanged. An EstacionId that matches no row updates nothing and raises no
        // error.
        await cn.ExecuteAsync(
            "UPDATE Estaciones SET Nombre = @Nombre, Ubicacion = @Ubicacion WHERE EstacionId = @EstacionId;",
            estacion);
    }
}
