/*
 * Reads and writes the tare catalog in a SQLite database through Dapper, opening a fresh
 * connection from the factory for each call and disposing it when the call ends.
 */
using Dapper;
using SistemaPesaje.Application.Interfaces;
using SistemaPesaje.Domain.Entities;

namespace SistemaPesaje.Data.Sqlite.Repositories;

public sealed class SqliteTaraRepository : ITaraRepository
{
    private readonly SqliteConnectionFactory _factory;
    public SqliteTaraRepository(SqliteConnectionFactory factory) => _factory = factory;

    /// <summary>
    /// Lists every Taras row, active or not, sorted by type and then by name; crates from Cajas are
    /// not included here.
    /// </summary>
    public async Task<IEnumerable<TaraCatalogo>> ObtenerTodosAsync()
    {
        using var cn = _factory.Create();
        return await cn.QueryAsync<TaraCatalogo>(
            "SELECT TaraId, TipoTara, Nombre, PesoKg, Activa, FechaRegistro FROM Taras ORDER BY TipoTara, Nombre;");
    }

    /// <summary>
    /// A null type is treated as empty, and the type is trimmed so stray spaces in the caller's
    /// value still match stored rows. Boxes live in the Cajas catalog here, so type 'Caja' also
    /// lists the active boxes, with their CajaId as TaraId.
    /// </summary>
    public async Task<IEnumerable<TaraCatalogo>> ObtenerActivasPorTipoAsync(string tipoTara)
    {
        using var cn = _factory.Create();
        // The Cajas branch only yields rows when the trimmed type equals Caja, and ORDER BY Nombre
        // sorts the combined result.
        return await cn.QueryAsync<TaraCatalogo>("""
            SELECT TaraId, TipoTara, Nombre, PesoKg, Activa, FechaRegistro
            FROM Taras
            WHERE Activa = 1 AND TipoTara = @TipoTara
            UNION ALL
            SELECT CajaId, @TipoTara, Nombre, PesoKg, Activa, FechaRegistro
            FROM Cajas
            WHERE Activa = 1 AND @TipoTara = @TipoCaja
            ORDER BY Nombre;
            """, new { TipoTara = (tipoTara ?? "").Trim(), TipoCaja = "Caja" });
    }

    public async Task InsertarAsync(TaraCatalogo tara)
    {
        using var cn = _factory.Create();
        // The insert runs only if SqliteDemoLimits.EnsureCanInsertAsync for Taras completes
        // without throwing. TaraId is left to the database and FechaRegistro comes from
        // CURRENT_TIMESTAMP, so any values in tara for them are ignored.
        await SqliteDemoLimits.EnsureCanInsertAsync(cn, "Taras", null);
        await cn.ExecuteAsync("""
            INSERT INTO Taras (TipoTara, Nombre, PesoKg, Activa, FechaRegistro)
            VALUES (@TipoTara, @Nombre, @PesoKg, @Activa, CURRENT_TIMESTAMP);
            """, tara);
    }

    /// <summary>
    /// FechaRegistro keeps its stored value, and an unknown TaraId updates nothing without raising
    /// an error.
    /// </summary>
    public async Task ActualizarAsync(TaraCatalogo tara)
    {
        using var cn = _factory.Create();
        await cn.ExecuteAsync("""
            UPDATE Taras
            SET TipoTara = @TipoTara,
                Nombre = @Nombre,
                PesoKg = @PesoKg,
                Activa = @Activa
            WHERE TaraId = @TaraId;
            """, tara);
    }

    /// <summary>
    /// Only Taras rows are deleted; boxes listed from Cajas are not removed here.
    /// </summary>
    public async Task EliminarAsync(int taraId)
    {
        using var cn = _factory.Create();
        await cn.ExecuteAsync("DELETE FROM Taras WHERE TaraId = @TaraId;", new { TaraId = taraId });
    }
}
