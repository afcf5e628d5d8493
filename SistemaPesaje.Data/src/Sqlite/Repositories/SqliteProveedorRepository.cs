/*
 * Stores and reads suppliers in the SQLite Proveedores table through Dapper. Each method opens its
 * own connection from the factory and disposes it when done, so no connection state is shared
 * between calls. New supplier codes are built by scanning the codes that already start with the
 * prefix and taking the next number.
 */
using Dapper;                         // QueryAsync
using Microsoft.Data.Sqlite;           // SqliteConnection
using SistemaPesaje.Application.Interfaces;
using SistemaPesaje.Domain.Entities;
using System.Collections.Generic;      // IEnumerable
using System.Data;                    // (usado por SqlMapper)
using System.Linq;                    // ToList
using System.Threading.Tasks;          // Task

namespace SistemaPesaje.Data.Sqlite.Repositories
{
    public sealed class SqliteProveedorRepository : IProveedorRepository
    {
        private readonly SqliteConnectionFactory _factory;

        public SqliteProveedorRepository(SqliteConnectionFactory factory)
        {
            _factory = factory;
        }

        public async Task<string> ObtenerSiguienteCodigoAsync(string prefijo)
        {
            // A blank or null prefix falls back to "PRV"; other prefixes are trimmed before use.
            prefijo = string.IsNullOrWhiteSpace(prefijo) ? "PRV" : prefijo.Trim();
            using var cn = _factory.Create();
            var existing = (await cn.QueryAsync<string>(
                "SELECT CodigoProveedor FROM Proveedores WHERE CodigoProveedor LIKE @Pattern;",
                new { Pattern = prefijo + "%" })).ToList();
            int maxNum = 0;
            foreach (var c in existing)
            {
                // Skips the prefix, then keeps only digits: "PRV00042" gives 42. Codes with no
                // digits parse as empty, fail TryParse and are ignored.
                if (int.TryParse(new string(c?.Skip(prefijo.Length).Where(char.IsDigit).ToArray()), out var n))
                    maxNum = System.Math.Max(maxNum, n);
            }
            // Pads to five digits, e.g. max 42 gives "PRV00043", no matches gives "PRV00001";
            // numbers above 99999 keep all their digits.
            return $"{prefijo}{(maxNum + 1):00000}";
        }

        public async Task<IEnumerable<Proveedor>> ObtenerTodosAsync()
        {
            using var cn = _factory.Create();
            // Column names match Proveedor properties so Dapper maps them; rows are sorted by
            // name.
            return await cn.QueryAsync<Proveedor>(@"
                SELECT CodigoProveedor, NombreCompleto, NombreHuerto, Domicilio, RFC, FechaRegistro
                FROM Proveedores
                ORDER BY NombreCompleto;");
        }

        public async Task InsertarAsync(Proveedor proveedor)
        {
            using var cn = _factory.Create();
            // The demo-limit check runs before the insert. FechaRegistro comes from the database
            // clock, not from the entity.
            await SqliteDemoLimits.EnsureCanInsertAsync(cn, "Proveedores");
            await cn.ExecuteAsync(@"
                INSERT INTO Proveedores (CodigoProveedor, NombreCompleto, NombreHuerto, Domicilio, RFC, FechaRegistro)
                VALUES (@CodigoProveedor, @NombreCompleto, @NombreHuerto, @Domicilio, @RFC, CURRENT_TIMESTAMP);",
                proveedor);
        }

        public async Task ActualizarAsync(Proveedor proveedor)
        {
            using var cn = _factory.Create();
            // The code and FechaRegistro are never changed here; the row is located by code.
            await cn.ExecuteAsync(@"
                UPDATE Proveedores
                SET NombreCompleto = @NombreCompleto,
                    NombreHuerto = @NombreHuerto,
                    Domicilio = @Domicilio,
                    RFC = @RFC
                WHERE CodigoProveedor = @CodigoProveedor;",
                proveedor);
        }

        public async Task EliminarAsync(string codigoProveedor)
        {
            using var cn = _factory.Create();
            await cn.ExecuteAsync(
                "DELETE FROM Proveedores WHERE CodigoProveedor = @CodigoProveedor;",
                new { CodigoProveedor = (codigoProveedor ?? "").Trim() });
        }
    }
}
