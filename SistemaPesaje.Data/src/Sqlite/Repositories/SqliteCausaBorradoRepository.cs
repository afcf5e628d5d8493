/*
 * Maintains the catalog of deletion causes in SQLite. Deleting only sets Activa to 0, so every row
 * stays listed by ObtenerTodosAsync and still counts toward the demo row limit.
 */
using Dapper;
using SistemaPesaje.Application.Interfaces;
using SistemaPesaje.Domain.Entities;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace SistemaPesaje.Data.Sqlite.Repositories
{
    public sealed class SqliteCausaBorradoRepository : ICausaBorradoRepository
    {
        private readonly SqliteConnectionFactory _factory;

        public SqliteCausaBorradoRepository(SqliteConnectionFactory factory) => _factory = factory;

        public async Task<IEnumerable<CausaBorradoCatalogo>> ObtenerTodosAsync()
        {
            using var cn = _factory.Create();
            // FechaRegistro is the time of this query, not a stored date. Active causes come
            // first, then Orden and name.
            const string sql = @"SELECT CausaId, Nombre, Orden, Activa, CURRENT_TIMESTAMP AS FechaRegistro
FROM CausasBorrado
ORDER BY Activa DESC, Orden, Nombre, CausaId;";
            return await cn.QueryAsync<CausaBorradoCatalogo>(sql);
        }

        public async Task<IEnumerable<CausaBorradoCatalogo>> ObtenerActivasAsync()
        {
            using var cn = _factory.Create();
            const string sql = @"SELECT CausaId, Nombre, Orden, Activa, CURRENT_TIMESTAMP AS FechaRegistro
FROM CausasBorrado
WHERE Activa = 1
ORDER BY Orden, Nombre, CausaId;";
            return await cn.QueryAsync<CausaBorradoCatalogo>(sql);
        }

        public async Task InsertarAsync(CausaBorradoCatalogo causa)
        {
            using var cn = _factory.Create();
            // Refuses the insert once CausasBorrado holds 50 rows, inactive ones included.
            await SqliteDemoLimits.EnsureCanInsertAsync(cn, "CausasBorrado");
            const string sql = @"INSERT INTO CausasBorrado (Nombre, Orden, Activa)
VALUES (@Nombre, @Orden, @Activa);";
            // A null name is stored as an empty string, and names are trimmed; Orden and Activa
            // pass through unchanged.
            await cn.ExecuteAsync(sql, new { Nombre = (causa.Nombre ?? "").Trim(), causa.Orden, causa.Activa });
        }

        public async Task ActualizarAsync(CausaBorradoCatalogo causa)
        {
            using var cn = _factory.Create();
            const string sql = @"UPDATE CausasBorrado
SET Nombre = @Nombre,
    Orden = @Orden,
    Activa = @Activa
WHERE CausaId = @CausaId;";
            // CausaId selects the row; an unknown id changes nothing and raises no error.
            await cn.ExecuteAsync(sql, new { causa.CausaId, Nombre = (causa.Nombre ?? "").Trim(), causa.Orden, causa.Activa });
        }

        public async Task EliminarAsync(int causaId)
        {
            using var cn = _factory.Create();
            // A soft delete: the cause drops out of ObtenerActivasAsync only.
            await cn.ExecuteAsync("UPDATE CausasBorrado SET Activa = 0 WHERE CausaId = @CausaId;", new { CausaId = causaId });
        }
    }
}
