/*
 * Stores the tare catalog in the dbo.Taras SQL Server table through Dapper, and creates that
 * table, its unique index and three seed rows on first use. Every public method first awaits
 * EnsureSchemaAsync, which runs the creation script once per instance behind a semaphore. Each
 * method then opens its own connection from the factory for one statement and disposes it when the
 * method ends. Writes pass the type through NormalizarTipo and trim the name, so stored types are
 * only Tarima or Caja and names carry no outer whitespace.
 */
using Dapper;
using Microsoft.Data.SqlClient;
using SistemaPesaje.Application.Interfaces;
using SistemaPesaje.Data.Sql;
using SistemaPesaje.Domain.Entities;

namespace SistemaPesaje.Data.Repositories
{
    public sealed class TaraRepository : ITaraRepository
    {
        private readonly DbConnectionFactory _factory;
        /// <summary>
        /// Set only after the creation script succeeds; it is checked both before and after taking
        /// _schemaLock.
        /// </summary>
        private bool _schemaEnsured;
        /// <summary>
        /// One-slot semaphore, so only one caller at a time runs the creation script; WaitAsync
        /// lets the others wait without blocking a thread.
        /// </summary>
        private readonly SemaphoreSlim _schemaLock = new(1, 1);

        public TaraRepository(DbConnectionFactory factory)
        {
            _factory = factory;
        }

        public async Task<IEnumerable<TaraCatalogo>> ObtenerTodosAsync()
        {
            await EnsureSchemaAsync();

            using var cn = _factory.Create();

            // Tarima rows sort before all others through the CASE key of 0 versus 1, then by name,
            // with TaraId breaking ties.
            const string sql =
            @"SELECT TaraId, TipoTara, Nombre, PesoKg, Activa, FechaRegistro
              FROM dbo.Taras
              ORDER BY CASE WHEN TipoTara = 'Tarima' THEN 0 ELSE 1 END, Nombre, TaraId;";

            return await cn.QueryAsync<TaraCatalogo>(sql);
        }

        public async Task<IEnumerable<TaraCatalogo>> ObtenerActivasPorTipoAsync(string tipoTara)
        {
            await EnsureSchemaAsync();

            using var cn = _factory.Create();

            const string sql =
            @"SELECT TaraId, TipoTara, Nombre, PesoKg, Activa, FechaRegistro
              FROM dbo.Taras
              WHERE TipoTara = @TipoTara
                AND Activa = 1
              ORDER BY Nombre, TaraId;";

            // A null or unrecognized type normalizes to Tarima, so such a call returns the active
            // Tarima rows rather than none.
            return await cn.QueryAsync<TaraCatalogo>(sql, new
            {
                TipoTara = NormalizarTipo(tipoTara)
            });
        }

        public async Task InsertarAsync(TaraCatalogo tara)
        {
            await EnsureSchemaAsync();

            using var cn = _factory.Create();

            const string sql =
            @"INSERT INTO dbo.Taras (TipoTara, Nombre, PesoKg, Activa)
              VALUES (@TipoTara, @Nombre, @PesoKg, @Activa);";

            // The unique index on (TipoTara, Nombre) makes a second 'Tarima 1' of the same type
            // fail here with a SQL exception; a null name is stored as an empty string.
            await cn.ExecuteAsync(sql, new
            {
                TipoTara = NormalizarTipo(tara.TipoTara),
                Nombre = tara.Nombre?.Trim() ?? "",
                tara.PesoKg,
                tara.Activa
            });
        }

        public async Task ActualizarAsync(TaraCatalogo tara)
        {
            await EnsureSchemaAsync();

            using var cn = _factory.Create();

            const string sql =
            @"UPDATE dbo.Taras
              SET TipoTara = @TipoTara,
                  Nombre = @Nombre,
                  PesoKg = @PesoKg,
                  Activa = @Activa
              WHERE TaraId = @TaraId;";

            // A TaraId with no matching row updates nothing and raises no error, since the
            // affected-row count is discarded.
            await cn.ExecuteAsync(sql, new
            {
                tara.TaraId,
                TipoTara = NormalizarTipo(tara.TipoTara),
                Nombre = tara.Nombre?.Trim() ?? "",
                tara.PesoKg,
                tara.Activa
            });
        }

        public async Task EliminarAsync(int taraId)
        {
            await EnsureSchemaAsync();

            using var cn = _factory.Create();

            const string sql =
            @"DELETE FROM dbo.Taras
              WHERE TaraId = @TaraId;";

            await cn.ExecuteAsync(sql, new { TaraId = taraId });
        }

        private async Task EnsureSchemaAsync()
        {
            // Fast path: once the script has succeeded, calls skip the lock.
            if (_schemaEnsured) return;

            await _schemaLock.WaitAsync();
            try
            {
                // Recheck inside the lock: a caller that waited while another caller finished the
                // script returns here instead of running it again.
                if (_schemaEnsured) return;

                using var cn = _factory.Create();

                // The script can be rerun: the table and index are created only if missing, and
                // the seed rows are inserted only when the table is empty. A table emptied by
                // deletes is therefore reseeded the next time a new instance runs it.
                const string sql =
                @"IF OBJECT_ID('dbo.Taras', 'U') IS NULL
BEGIN
    CREATE TABLE dbo.Taras
    (
        TaraId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        TipoTara NVARCHAR(20) NOT NULL,
        Nombre NVARCHAR(100) NOT NULL,
        PesoKg DECIMAL(10,3) NOT NULL,
        Activa BIT NOT NULL CONSTRAINT DF_Taras_Activa DEFAULT (1),
        FechaRegistro DATETIME2 NOT NULL CONSTRAINT DF_Taras_FechaRegistro DEFAULT (SYSDATETIME())
    );
END;

IF NOT EXISTS (
    SELECT 1
    FROM sys.indexes
    WHERE name = 'UX_Taras_TipoNombre'
      AND object_id = OBJECT_ID('dbo.Taras')
)
BEGIN
    CREATE UNIQUE INDEX UX_Taras_TipoNombre
    ON dbo.Taras(TipoTara, Nombre);
END;

IF NOT EXISTS (SELECT 1 FROM dbo.Taras)
BEGIN
    INSERT INTO dbo.Taras (TipoTara, Nombre, PesoKg, Activa) VALUES
    ('Tarima', 'Tarima 1', 13.5, 1),
    ('Tarima', 'Tarima 2', 15.0, 1),
    ('Caja', 'Caja estandar', 1.5, 1);
END;";

                await cn.ExecuteAsync(sql);
                // If ExecuteAsync throws, this line is skipped, so the next call retries the
                // script.
                _schemaEnsured = true;
            }
            finally
            {
                // Released in finally so that neither a failing script nor the early return leaves
                // the semaphore held.
                _schemaLock.Release();
            }
        }

        /// <summary>
        /// Trims the input and compares it case-insensitively: ' caja ' becomes Caja, while null,
        /// empty or 'Pallet' become Tarima.
        /// </summary>
        private static string NormalizarTipo(string? tipoTara)
        {
            return string.Equals((tipoTara ?? "").Trim(), "Caja", StringComparison.OrdinalIgnoreCase)
                ? "Caja"
                : "Tarima";
        }
    }
}
