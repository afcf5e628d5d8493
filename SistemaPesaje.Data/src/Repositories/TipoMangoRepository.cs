/*
 * Keeps the mango type catalog in dbo.TiposMango through Dapper. Each public method awaits
 * EnsureSchemaAsync before opening a connection from the factory for a single statement. The
 * schema step runs once per instance under a one-slot semaphore. It creates the table and a unique
 * index on Nombre, and adds a 'Sin especificar' seed row when the table is empty. Names are
 * trimmed on insert and update, and null names are written as empty strings.
 */
using Dapper;
using Microsoft.Data.SqlClient;
using SistemaPesaje.Application.Interfaces;
using SistemaPesaje.Data.Sql;
using SistemaPesaje.Domain.Entities;

namespace SistemaPesaje.Data.Repositories
{
    public sealed class TipoMangoRepository : ITipoMangoRepository
    {
        private readonly DbConnectionFactory _factory;
        /// <summary>
        /// Becomes true only once the creation script completes without an exception.
        /// </summary>
        private bool _schemaEnsured;
        private readonly SemaphoreSlim _schemaLock = new(1, 1);

        public TipoMangoRepository(DbConnectionFactory factory)
        {
            _factory = factory;
        }

        public async Task<IEnumerable<TipoMangoCatalogo>> ObtenerTodosAsync()
        {
            await EnsureSchemaAsync();

            using var cn = _factory.Create();

            const string sql =
            @"SELECT TipoMangoId, Nombre, Activa, FechaRegistro
              FROM dbo.TiposMango
              ORDER BY Nombre, TipoMangoId;";

            return await cn.QueryAsync<TipoMangoCatalogo>(sql);
        }

        /// <summary>
        /// Same ordering as ObtenerTodosAsync, but rows whose Activa bit is 0 are left out.
        /// </summary>
        public async Task<IEnumerable<TipoMangoCatalogo>> ObtenerActivosAsync()
        {
            await EnsureSchemaAsync();

            using var cn = _factory.Create();

            const string sql =
            @"SELECT TipoMangoId, Nombre, Activa, FechaRegistro
              FROM dbo.TiposMango
              WHERE Activa = 1
              ORDER BY Nombre, TipoMangoId;";

            return await cn.QueryAsync<TipoMangoCatalogo>(sql);
        }

        public async Task InsertarAsync(TipoMangoCatalogo tipoMango)
        {
            await EnsureSchemaAsync();

            using var cn = _factory.Create();

            const string sql =
            @"INSERT INTO dbo.TiposMango (Nombre, Activa)
              VALUES (@Nombre, @Activa);";

            // Trimming before the insert means '  Kent ' and 'Kent' collide on
            // UX_TiposMango_Nombre, so the second insert throws.
            await cn.ExecuteAsync(sql, new
            {
                Nombre = tipoMango.Nombre?.Trim() ?? "",
                tipoMango.Activa
            });
        }

        public async Task ActualizarAsync(TipoMangoCatalogo tipoMango)
        {
            await EnsureSchemaAsync();

            using var cn = _factory.Create();

            const string sql =
            @"UPDATE dbo.TiposMango
              SET Nombre = @Nombre,
                  Activa = @Activa
              WHERE TipoMangoId = @TipoMangoId;";

            // TipoMangoId selects the row; an unknown id changes nothing and raises no error.
            await cn.ExecuteAsync(sql, new
            {
                tipoMango.TipoMangoId,
                Nombre = tipoMango.Nombre?.Trim() ?? "",
                tipoMango.Activa
            });
        }

        public async Task EliminarAsync(int tipoMangoId)
        {
            await EnsureSchemaAsync();

            using var cn = _factory.Create();

            const string sql =
            @"DELETE FROM dbo.TiposMango
              WHERE TipoMangoId = @TipoMangoId;";

            // Deleting a missing id affects zero rows and completes without error.
            await cn.ExecuteAsync(sql, new { TipoMangoId = tipoMangoId });
        }

        private async Task EnsureSchemaAsync()
        {
            // This unlocked check lets every call after the first successful run skip the
            // semaphore.
            if (_schemaEnsured) return;

            await _schemaLock.WaitAsync();
            try
            {
                // The second check catches callers that queued on the lock while another run
                // completed.
                if (_schemaEnsured) return;

                using var cn = _factory.Create();

                // Each block is guarded by an existence test, so rerunning the script against an
                // existing database changes nothing. The one exception is an empty table, which
                // gets the seed row added back.
                const string sql =
                @"IF OBJECT_ID('dbo.TiposMango', 'U') IS NULL
BEGIN
    CREATE TABLE dbo.TiposMango
    (
        TipoMangoId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        Nombre NVARCHAR(100) NOT NULL,
        Activa BIT NOT NULL CONSTRAINT DF_TiposMango_Activa DEFAULT (1),
        FechaRegistro DATETIME2 NOT NULL CONSTRAINT DF_TiposMango_FechaRegistro DEFAULT (SYSDATETIME())
    );
END;

IF NOT EXISTS (
    SELECT 1
    FROM sys.indexes
    WHERE name = 'UX_TiposMango_Nombre'
      AND object_id = OBJECT_ID('dbo.TiposMango')
)
BEGIN
    CREATE UNIQUE INDEX UX_TiposMango_Nombre
    ON dbo.TiposMango(Nombre);
END;

IF NOT EXISTS (SELECT 1 FROM dbo.TiposMango)
BEGIN
    INSERT INTO dbo.TiposMango (Nombre, Activa)
    VALUES ('Sin especificar', 1);
END;";

                await cn.ExecuteAsync(sql);
                // Not reached on failure, which leaves the next call to retry the script.
                _schemaEnsured = true;
            }
            finally
            {
                // Released in every case, including the early return and exceptions.
                _schemaLock.Release();
            }
        }
    }
}
