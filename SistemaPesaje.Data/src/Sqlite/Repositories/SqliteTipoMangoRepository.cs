/*
 * Reads and writes the mango type catalog in SQLite through Dapper, with one connection per call
 * taken from the factory and disposed when the call ends.
 */
using Dapper;
using SistemaPesaje.Application.Interfaces;
using SistemaPesaje.Domain.Entities;

namespace SistemaPesaje.Data.Sqlite.Repositories;

public sealed class SqliteTipoMangoRepository : ITipoMangoRepository
{
    private readonly SqliteConnectionFactory _factory;
    public SqliteTipoMangoRepository(SqliteConnectionFactory factory) => _factory = factory;

    public async Task<IEnumerable<TipoMangoCatalogo>> ObtenerTodosAsync()
    {
        using var cn = _factory.Create();
        return await cn.QueryAsync<TipoMangoCatalogo>(
            "SELECT TipoMangoId, Nombre, Activa, FechaRegistro FROM TiposMango ORDER BY Nombre;");
    }

    /// <summary>
    /// Same columns and name order as ObtenerTodosAsync, limited to rows with Activa = 1.
    /// </summary>
    public async Task<IEnumerable<TipoMangoCatalogo>> ObtenerActivosAsync()
    {
        using var cn = _factory.Create();
        return await cn.QueryAsync<TipoMangoCatalogo>(
            "SELECT TipoMangoId, Nombre, Activa, FechaRegistro FROM TiposMango WHERE Activa = 1 ORDER BY Nombre;");
    }

    /// <summary>
    /// Runs SqliteDemoLimits.EnsureCanInsertAsync for TiposMango first, so the insert only happens
    /// if that call completes. FechaRegistro comes from CURRENT_TIMESTAMP, not from tipoMango.
    /// </summary>
    public async Task InsertarAsync(TipoMangoCatalogo tipoMango)
    {
        using var cn = _factory.Create();
        await SqliteDemoLimits.EnsureCanInsertAsync(cn, "TiposMango", null);
        await cn.ExecuteAsync("""
            INSERT INTO TiposMango (Nombre, Activa, FechaRegistro) VALUES (@Nombre, @Activa, CURRENT_TIMESTAMP);
            """, tipoMango);
    }

    /// <summary>
    /// Only Nombre and Activa change, and an unknown TipoMangoId updates nothing without error.
    /// </summary>
    public async Task ActualizarAsync(TipoMangoCatalogo tipoMango)
    {
        using var cn = _factory.Create();
        await cn.ExecuteAsync("""
            UPDATE TiposMango SET Nombre = @Nombre, Activa = @Activa WHERE TipoMangoId = @TipoMangoId;
            """, tipoMango);
    }

    public async Task EliminarAsync(int tipoMangoId)
    {
        using var cn = _factory.Create();
        await cn.ExecuteAsync("DELETE FROM TiposMango WHERE TipoMangoId = @TipoMangoId;", new { TipoMangoId = tipoMangoId });
    }
}
