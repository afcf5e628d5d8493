/*
 * Stores a catalog of deletion causes in the SQL Server table dbo.CausasBorrado through Dapper.
 * Before each query, every public method awaits EnsureSchemaAsync, which creates the table or adds
 * missing columns once per repository instance. Each method then opens its own connection from the
 * factory, runs one statement and disposes the connection at method end. EliminarAsync only clears
 * Activa and never removes a row.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Data.SqlClient;
using SistemaPesaje.Application.Interfaces;
using SistemaPesaje.Data.Sql;
using SistemaPesaje.Domain.Entities;

namespace SistemaPesaje.Data.Repositories
{
    public sealed class CausaBorradoRepository : ICausaBorradoRepository
    {
        private readonly DbConnectionFactory _factory;
        /// <summary>
        /// Set only after the schema script succeeds, and kept per instance, so a new repository
        /// runs the script again on its first call.
        /// </summary>
        private bool _schemaEnsured;
        private readonly SemaphoreSlim _schemaLock = new SemaphoreSlim(1, 1);

        public CausaBorradoRepository(DbConnectionFactory factory)
        {
            _factory = factory;
        }

        public async Task<IEnumerable<CausaBorradoCatalogo>> ObtenerTodosAsync()
        {
            await EnsureSchemaAsync();

            using var cn = _factory.Create();
            // Active rows come first, then by Orden and Nombre, with CausaId breaking ties; two
            // active causes with Orden 0 named "B" and "A" come out as "A", "B".
            const string sql = @"SELECT CausaId, Nombre, Orden, Activa, FechaRegistro
              FROM dbo.CausasBorrado
              ORDER BY Activa DESC, Orden, Nombre, CausaId;";
            return await cn.QueryAsync<CausaBorradoCatalogo>(sql);
        }

        public async Task<IEnumerable<CausaBorradoCatalogo>> ObtenerActivasAsync()
        {
            await EnsureSchemaAsync();

            using var cn = _factory.Create();
            const string sql = @"SELECT CausaId, Nombre, Orden, Activa, FechaRegistro
              FROM dbo.CausasBorrado
              WHERE Activa = 1
              ORDER BY Orden, Nombre, CausaId;";
            return await cn.QueryAsync<CausaBorradoCatalogo>(sql);
        }

        public async Task InsertarAsync(CausaBorradoCatalogo causa)
        {
            await EnsureSchemaAsync();

            using var cn = _factory.Create();
            const string sql = @"INSERT INTO dbo.CausasBorrado (Nombre, Orden, Activa)
              VALUES (@Nombre, @Orden, @Activa);";
            // A null Nombre becomes an empty string for the NOT NULL column, and surrounding
            // spaces are removed, so "  Tara  " is stored as "Tara"; CausaId and FechaRegistro
            // come from the identity and default.
            await cn.ExecuteAsync(sql, new
            {
                Nombre = (causa.Nombre ?? "").Trim(),
                causa.Orden,
                causa.Activa
            });
        }

        public async Task ActualizarAsync(CausaBorradoCatalogo causa)
        {
            await EnsureSchemaAsync();

            using var cn = _factory.Create();
            const string sql = @"UPDATE dbo.CausasBorrado
              SET Nombre = @Nombre,
                  Orden = @Orden,
                  Activa = @Activa
              WHERE CausaId = @CausaId;";
            // Overwrites all three columns; an unknown CausaId matches no row and completes
            // without error.
            await cn.ExecuteAsync(sql, new
            {
                causa.CausaId,
                Nombre = (causa.Nombre ?? "").Trim(),
                causa.Orden,
                causa.Activa
            });
        }

        public async Task EliminarAsync(int causaId)
        {
            await EnsureSchemaAsync();

            using var cn = _factory.Create();
            // Soft delete: the row stays in ObtenerTodosAsync, sorted after active ones, but
            // leaves ObtenerActivasAsync.
            const string sql = @"UPDATE dbo.CausasBorrado
              SET Activa = 0
              WHERE CausaId = @CausaId;";
            await cn.ExecuteAsync(sql, new { CausaId = causaId });
        }

        private async Task EnsureSchemaAsync()
        {
            if (_schemaEnsured)
                return;

            await _schemaLock.WaitAsync();
            try
            {
                // Checked again under the lock because another caller may have finished the script
                // while this one waited.
                if (_schemaEnsured)
                    return;

                using var cn = _factory.Create();
                // Each block tests before acting, so reruns are harmless; the ALTER branches add
                // columns to an older table, and their NOT NULL defaults fill existing rows.
                const string sql = @"IF OBJECT_ID('dbo.CausasBorrado', 'U') IS NULL
BEGIN
    CREATE TABLE dbo.CausasBorrado
    (
        CausaId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        Nombre NVARCHAR(150) NOT NULL,
        Orden INT NOT NULL CONSTRAINT DF_CausasBorrado_Orden DEFAULT (0),
        Activa BIT NOT NULL CONSTRAINT DF_CausasBorrado_Activa DEFAULT (1),
        FechaRegistro DATETIME2 NOT NULL CONSTRAINT DF_CausasBorrado_FechaRegistro DEFAULT (SYSDATETIME())
    );
END;

IF COL_LENGTH('dbo.CausasBorrado', 'Orden') IS NULL
BEGIN
    ALTER TABLE dbo.CausasBorrado
    ADD Orden INT NOT NULL CONSTRAINT DF_CausasBorrado_Orden_Alt DEFAULT (0);
END;

IF COL_LENGTH('dbo.CausasBorrado', 'Activa') IS NULL
BEGIN
    ALTER TABLE dbo.CausasBorrado
    ADD Activa BIT NOT NULL CONSTRAINT DF_CausasBorrado_Activa_Alt DEFAULT (1);
END;

IF COL_LENGTH('dbo.CausasBorrado', 'FechaRegistro') IS NULL
BEGIN
    ALTER TABLE dbo.CausasBorrado
    ADD FechaRegistro DATETIME2 NOT NULL CONSTRAINT DF_CausasBorrado_FechaRegistro_Alt DEFAULT (SYSDATETIME());
END;";

                await cn.ExecuteAsync(sql);
                // Stays false if ExecuteAsync throws, so the next call retries the script.
                _schemaEnsured = true;
            }
            finally
            {
                _schemaLock.Release();
            }
        }
    }
}
