/*
 * Reads and writes supplier records in dbo.Proveedores with Dapper, and each method opens and
 * disposes its own connection from the injected factory. Besides listing, inserting, updating and
 * deleting, it proposes the next supplier code. A prefix is normalized, every code matching it is
 * fetched, and the largest numeric suffix plus one is appended, padded to six digits.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Dapper;
using SistemaPesaje.Application.Interfaces;
using SistemaPesaje.Data.Sql;
using SistemaPesaje.Domain.Entities;

namespace SistemaPesaje.Data.Repositories
{
    public sealed class ProveedorRepository : IProveedorRepository
    {
        private readonly DbConnectionFactory _factory;

        public ProveedorRepository(DbConnectionFactory factory)
        {
            _factory = factory;
        }

        public async Task<string> ObtenerSiguienteCodigoAsync(string prefijo)
        {
            prefijo = NormalizarPrefijo(prefijo, "PRV");
            // The length check runs after trimming and defaulting, so a blank prefix always passes
            // as PRV.
            if (prefijo.Length > 12)
            {
                throw new InvalidOperationException("El prefijo del proveedor no puede exceder 12 caracteres.");
            }

            using var cn = _factory.Create();

            // Wildcard characters inside the prefix would widen the LIKE match; the StartsWith
            // check in ObtenerSiguienteConsecutivo filters the returned codes again.
            string patrón = prefijo + "%";
            IEnumerable<string> existentes = await cn.QueryAsync<string>(
                @"SELECT CodigoProveedor
              FROM dbo.Proveedores
              WHERE CodigoProveedor LIKE @Pattern",
                new { Pattern = patrón });

            int siguiente = ObtenerSiguienteConsecutivo(existentes, prefijo);
            // The 000000 format pads to at least six digits without truncating: 13 gives
            // PRV000013, while 1234567 gives PRV1234567.
            return $"{prefijo}{siguiente:000000}";
        }

        public async Task<IEnumerable<Proveedor>> ObtenerTodosAsync()
        {
            using var cn = _factory.Create();
            // Rows map to Proveedor by column name, sorted by NombreCompleto.
            return await cn.QueryAsync<Proveedor>(
                @"SELECT CodigoProveedor, NombreCompleto, NombreHuerto, Domicilio, RFC, FechaRegistro
              FROM dbo.Proveedores
              ORDER BY NombreCompleto");
        }

        public async Task InsertarAsync(Proveedor proveedor)
        {
            using var cn = _factory.Create();
            await cn.ExecuteAsync(
                @"INSERT INTO dbo.Proveedores
              (CodigoProveedor, NombreCompleto, NombreHuerto, Domicilio, RFC, FechaRegistro)
              VALUES (@CodigoProveedor, @NombreCompleto, @NombreHuerto, @Domicilio, @RFC, @FechaRegistro)",
                proveedor);
        }

        /// <summary>
        /// FechaRegistro is not in the SET list, so the registration date written at insert stays
        /// unchanged.
        /// </summary>
        public async Task ActualizarAsync(Proveedor proveedor)
        {
            using var cn = _factory.Create();
            await cn.ExecuteAsync(
                @"UPDATE dbo.Proveedores
              SET NombreCompleto = @NombreCompleto,
                  NombreHuerto = @NombreHuerto,
                  Domicilio = @Domicilio,
                  RFC = @RFC
              WHERE CodigoProveedor = @CodigoProveedor",
                proveedor);
        }

        public async Task EliminarAsync(string codigoProveedor)
        {
            using var cn = _factory.Create();
            await cn.ExecuteAsync(
                @"DELETE FROM dbo.Proveedores
              WHERE CodigoProveedor = @CodigoProveedor",
                new { CodigoProveedor = codigoProveedor });
        }

        private static string NormalizarPrefijo(string? prefijo, string predeterminado)
        {
            string valor = (prefijo ?? "").Trim();
            // Null, empty or whitespace-only prefixes become the default, and any other prefix
            // keeps its trimmed form, so " AB " becomes AB.
            return string.IsNullOrWhiteSpace(valor) ? predeterminado : valor;
        }

        /// <summary>
        /// Example with prefix PRV and returned codes PRV000007, prv12 and PRVX1: the comparison
        /// ignores case, so the suffixes 000007 and 12 parse to 7 and 12. X1 fails to parse and is
        /// skipped, so 13 is returned. With no matching codes the result is 1, giving PRV000001.
        /// </summary>
        private static int ObtenerSiguienteConsecutivo(IEnumerable<string> valores, string prefijo)
        {
            int actual = 0;
            foreach (string? valor in valores)
            {
                if (string.IsNullOrWhiteSpace(valor))
                {
                    continue;
                }

                if (!valor.StartsWith(prefijo, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                string restante = valor.Substring(prefijo.Length);
                // Only values above the running maximum replace it, so a zero or negative parsed
                // suffix never raises the result.
                if (int.TryParse(restante, out int numero) && numero > actual)
                {
                    actual = numero;
                }
            }

            return actual + 1;
        }
    }
}
