/*
 * Maintains the client catalog in SQLite, trimming the key and name on every insert and update.
 * Deleting a client only marks it inactive, so it remains in ObtenerTodosAsync and keeps its
 * ClienteId.
 */
using Dapper;
using SistemaPesaje.Application.Interfaces;
using SistemaPesaje.Domain.Entities;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace SistemaPesaje.Data.Sqlite.Repositories
{
    public sealed class SqliteClienteRepository : IClienteRepository
    {
        private readonly SqliteConnectionFactory _factory;

        public SqliteClienteRepository(SqliteConnectionFactory factory) => _factory = factory;

        public async Task<IEnumerable<ClienteCatalogo>> ObtenerTodosAsync()
        {
            using var cn = _factory.Create();
            // Sorted by name, then key, then id, which gives a stable order even when names
            // repeat.
            const string sql = @"SELECT ClienteId, ClaveCliente, NombreCliente, Activa, FechaRegistro
FROM Clientes
ORDER BY NombreCliente, ClaveCliente, ClienteId;";
            return await cn.QueryAsync<ClienteCatalogo>(sql);
        }

        public async Task<IEnumerable<ClienteCatalogo>> ObtenerActivosAsync()
        {
            using var cn = _factory.Create();
            const string sql = @"SELECT ClienteId, ClaveCliente, NombreCliente, Activa, FechaRegistro
FROM Clientes
WHERE Activa = 1
ORDER BY NombreCliente, ClaveCliente, ClienteId;";
            return await cn.QueryAsync<ClienteCatalogo>(sql);
        }

        public async Task InsertarAsync(ClienteCatalogo cliente)
        {
            using var cn = _factory.Create();
            // Throws once Clientes already holds 50 rows; deactivated clients count too.
            await SqliteDemoLimits.EnsureCanInsertAsync(cn, "Clientes");
            // ClienteId is assigned by the database and FechaRegistro is set by SQLite at insert.
            const string sql = @"INSERT INTO Clientes (ClaveCliente, NombreCliente, Activa, FechaRegistro)
VALUES (@ClaveCliente, @NombreCliente, @Activa, CURRENT_TIMESTAMP);";
            await cn.ExecuteAsync(sql, new
            {
                ClaveCliente = (cliente.ClaveCliente ?? "").Trim(),
                NombreCliente = (cliente.NombreCliente ?? "").Trim(),
                cliente.Activa
            });
        }

        public async Task ActualizarAsync(ClienteCatalogo cliente)
        {
            using var cn = _factory.Create();
            const string sql = @"UPDATE Clientes
SET ClaveCliente = @ClaveCliente,
    NombreCliente = @NombreCliente,
    Activa = @Activa
WHERE ClienteId = @ClienteId;";
            // FechaRegistro is not touched; an unknown ClienteId updates no row and raises no
            // error.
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
            using var cn = _factory.Create();
            // A soft delete: the row stays and is hidden only from ObtenerActivosAsync.
            await cn.ExecuteAsync("UPDATE Clientes SET Activa = 0 WHERE ClienteId = @ClienteId;", new { ClienteId = clienteId });
        }
    }
}
