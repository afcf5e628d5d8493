/*
 * Keeps client records in the SQL Server table dbo.Clientes through Dapper. Before each query,
 * every method runs a schema check once per instance, guarded by a flag and a semaphore. Each
 * method then opens a connection from the factory, runs one statement and disposes it at method
 * end. EliminarAsync removes the row outright, while Activa only controls whether
 * ObtenerActivosAsync returns it.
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
    public sealed class ClienteRepository : IClienteRepository
    {
        private readonly DbConnectionFactory _factory;
        /// <summary>
        /// True only after the schema script has run without error; a failure leaves it false so
        /// the next call retries.
        /// </summary>
        private bool _schemaEnsured;
        private readonly SemaphoreSlim _schemaLock = new SemaphoreSlim(1, 1);

        public ClienteRepository(DbConnectionFactory factory)
        {
            _factory = factory;
        }

        public async Task<IEnumerable<ClienteCatalogo>> ObtenerTodosAsync()
        {
            await EnsureSchemaAsync();

            using var cn = _factory.Create();
            // Ordered by name, with ClaveCliente and ClienteId as tie-breakers so clients that
            // share a name keep a stable order.
            const string sql = @"SELECT ClienteId, ClaveCliente, NombreCliente, Activa, FechaRegistro
              FROM dbo.Clientes
              ORDER BY NombreCliente, ClaveCliente, ClienteId;";
            return await cn.QueryAsync<ClienteCatalogo>(sql);
        }

        public async Task<IEnumerable<ClienteCatalogo>> ObtenerActivosAsync()
        {
            await EnsureSchemaAsync();

            using var cn = _factory.Create();
            const string sql = @"SELECT ClienteId, ClaveCliente, NombreCliente, Activa, FechaRegistro
              FROM dbo.Clientes
              WHERE Activa = 1
              ORDER BY NombreCliente, ClaveCliente, ClienteId;";
            return await cn.QueryAsync<ClienteCatalogo>(sql);
        }

        public async Task InsertarAsync(ClienteCatalogo cliente)
        {
            await EnsureSchemaAsync();

            using var cn = _factory.Create();
            const string sql = @"INSERT INTO dbo.Clientes (ClaveCliente, NombreCliente, Activa)
              VALUES (@ClaveCliente, @NombreCliente, @Activa);";
            // Null texts become empty strings and spaces are trimmed; because ClaveCliente has a
            // unique index, inserting " C01 " when "C01" exists fails after trimming.
            await cn.ExecuteAsync(sql, new
            {
                ClaveCliente = (cliente.ClaveCliente ?? "").Trim(),
                NombreCliente = (cliente.NombreCliente ?? "").Trim(),
                cliente.Activa
            });
        }

        public async Task ActualizarAsync(ClienteCatalogo cliente)
        {
            await EnsureSchemaAsync();

            using var cn = _factory.Create();
            const string sql = @"UPDATE dbo.Clientes
              SET ClaveCliente = @ClaveCliente,
                  NombreCliente = @NombreCliente,
                  Activa = @Activa
              WHERE ClienteId = @ClienteId;";
            // The unique index also applies here, so giving a client a ClaveCliente used by
            // another row fails; an unknown ClienteId updates nothing.
            await cn.ExecuteAsync(sql, new
            {
                cliente.ClienteId,
                ClaveCliente = (cliente.ClaveCliente ?? "").Trim(),
                NombreCliente = (cliente.NombreCliente ?? "").Trim(),
                cliente.Activa
            });
        }

        public async Task EliminarAsync(int clienteId)
        {
            await EnsureSchemaAsync();

            using var cn = _factory.Create();
            // Physical delete: the row disappears from both queries, unlike setting Activa to 0,
            // which only hides it from ObtenerActivosAsync.
            const string sql = @"DELETE FROM dbo.Clientes
              WHERE ClienteId = @ClienteId;";
            await cn.ExecuteAsync(sql, new { ClienteId = clienteId });
        }

        private async Task EnsureSchemaAsync()
        {
            if (_schemaEnsured)
                return;

            // Double-checked: the outer test skips the lock after setup, and the inner test stops
            // a second waiter from rerunning the script.
            await _schemaLock.WaitAsync();
            try
            {
                if (_schemaEnsured)
                    return;

                using var cn = _factory.Create();
                // Creates the table when absent, then creates the unique index on ClaveCliente
                // only if sys.indexes has no index of that name on the table, so reruns are
                // harmless.
                const string sql = @"IF OBJECT_ID('dbo.Clientes', 'U') IS NULL
BEGIN
    CREATE TABLE dbo.Clientes
    (
        ClienteId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        ClaveCliente NVARCHAR(30) NOT NULL,
        NombreCliente NVARCHAR(150) NOT NULL,
        Activa BIT NOT NULL CONSTRAINT DF_Clientes_Activa DEFAULT (1),
        FechaRegistro DATETIME2 NOT NULL CONSTRAINT DF_Clientes_FechaRegistro DEFAULT (SYSDATETIME())
    );
END;

IF NOT EXISTS (
    SELECT 1
    FROM sys.indexes
    WHERE name = 'UX_Clientes_ClaveCliente'
      AND object_id = OBJECT_ID('dbo.Clientes')
)
BEGIN
    CREATE UNIQUE INDEX UX_Clientes_ClaveCliente
    ON dbo.Clientes(ClaveCliente);
END;";

                await cn.ExecuteAsync(sql);
                _schemaEnsured = true;
            }
            finally
            {
                // Released in finally so an exception from the script does not leave the gate
                // closed for later callers.
                _schemaLock.Release();
            }
        }
    }
}
