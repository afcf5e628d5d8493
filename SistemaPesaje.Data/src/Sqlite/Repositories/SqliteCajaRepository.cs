/*
 * Reads and writes the crate catalog (Cajas) and the crate movement log (CajaMovimientos) in
 * SQLite through Dapper, and each method creates and disposes its own connection from the shared
 * factory. The two registration methods open a transaction, run the demo row-limit check, look up
 * the crate (and for deliveries the supplier), then hand everything to InsertarMovimientoAsync.
 * That helper copies the crate's name, size and category into the movement row, so later reads
 * need no join. The folio is generated separately and passed in by the caller. The stock summary,
 * movement list and ticket read those rows back.
 */
using Dapper;
using SistemaPesaje.Application.Interfaces;
using SistemaPesaje.Application.Reports.Dtos;
using SistemaPesaje.Domain.Entities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace SistemaPesaje.Data.Sqlite.Repositories
{
    public sealed class SqliteCajaRepository : ICajaRepository
    {
        /// <summary>
        /// Only the factory is kept, so no connection or transaction outlives a single call.
        /// </summary>
        private readonly SqliteConnectionFactory _factory;

        public SqliteCajaRepository(SqliteConnectionFactory factory) => _factory = factory;

        public async Task<IEnumerable<CajaCatalogo>> ObtenerTodasAsync()
        {
            using var cn = _factory.Create();
            // Ordering by name then size keeps same-named crates of different sizes next to each
            // other.
            return await cn.QueryAsync<CajaCatalogo>(@"SELECT CajaId, Nombre, TamanoKg, PesoKg, CategoriaCaja, Activa, FechaRegistro FROM Cajas ORDER BY Nombre, TamanoKg;");
        }

        public async Task<IEnumerable<CajaCatalogo>> ObtenerActivasAsync()
        {
            using var cn = _factory.Create();
            return await cn.QueryAsync<CajaCatalogo>(@"SELECT CajaId, Nombre, TamanoKg, PesoKg, CategoriaCaja, Activa, FechaRegistro FROM Cajas WHERE Activa = 1 ORDER BY Nombre, TamanoKg;");
        }

        /// <summary>
        /// The supplier code is ignored: every supplier gets exactly the list from
        /// ObtenerActivasAsync.
        /// </summary>
        public Task<IEnumerable<CajaCatalogo>> ObtenerActivasParaProveedorAsync(string codigoProveedor) => ObtenerActivasAsync();

        public async Task InsertarAsync(CajaCatalogo caja)
        {
            using var cn = _factory.Create();
            // Throws InvalidOperationException before the INSERT when Cajas already has 50 rows;
            // the connection is not opened here, so Dapper opens and closes it for each call.
            await SqliteDemoLimits.EnsureCanInsertAsync(cn, "Cajas");
            // CajaId is left to the database, and caja.FechaRegistro is ignored in favour of
            // SQLite's CURRENT_TIMESTAMP (UTC text).
            await cn.ExecuteAsync(@"INSERT INTO Cajas (Nombre, TamanoKg, PesoKg, CategoriaCaja, Activa, FechaRegistro)
VALUES (@Nombre, @TamanoKg, @PesoKg, @CategoriaCaja, @Activa, CURRENT_TIMESTAMP);", caja);
        }

        public async Task ActualizarAsync(CajaCatalogo caja)
        {
            using var cn = _factory.Create();
            // Every editable column is overwritten from caja while FechaRegistro is kept; an
            // unknown CajaId updates zero rows without raising an error.
            await cn.ExecuteAsync(@"UPDATE Cajas
SET Nombre = @Nombre,
    TamanoKg = @TamanoKg,
    PesoKg = @PesoKg,
    CategoriaCaja = @CategoriaCaja,
    Activa = @Activa
WHERE CajaId = @CajaId;", caja);
        }

        public async Task EliminarAsync(int cajaId)
        {
            using var cn = _factory.Create();
            // A physical delete, unlike the clients and causes, which are only deactivated;
            // existing movement rows keep their own copy of the crate's name, size and category.
            await cn.ExecuteAsync("DELETE FROM Cajas WHERE CajaId = @CajaId;", new { CajaId = cajaId });
        }

        /// <summary>
        /// A null cajaId becomes 0, which the WHERE treats as all crates. Global totals ignore the
        /// supplier; only the Proveedor columns filter by it, so an empty code yields zero for
        /// those. A client return is left out of the supplier's entries, as on SQL Server.
        /// </summary>
        public async Task<CajaStockResumen> ObtenerResumenStockAsync(string codigoProveedor, int? cajaId)
        {
            using var cn = _factory.Create();
            // With no GROUP BY the aggregate always yields exactly one row, and COALESCE turns the
            // NULL sum of no matches into 0. Example for supplier A: rows EntradaReciba 10 (A),
            // SalidaEntrega 4 (A) and EntradaRetornoCliente 3 (B) give EntradasGlobales 13,
            // SalidasGlobales 4, EntradasProveedor 10 and SalidasProveedor 4.
            const string sql = @"SELECT
    @CajaId AS CajaId,
    @CodigoProveedor AS CodigoProveedor,
    COALESCE(SUM(CASE WHEN TipoMovimiento IN ('EntradaReciba', 'EntradaRetornoCliente') THEN Cantidad ELSE 0 END), 0) AS EntradasGlobales,
    COALESCE(SUM(CASE WHEN TipoMovimiento IN ('SalidaEntrega', 'SalidaEmbarque') THEN Cantidad ELSE 0 END), 0) AS SalidasGlobales,
    COALESCE(SUM(CASE WHEN CodigoProveedor = @CodigoProveedor AND TipoMovimiento = 'EntradaReciba' THEN Cantidad ELSE 0 END), 0) AS EntradasProveedor,
    COALESCE(SUM(CASE WHEN CodigoProveedor = @CodigoProveedor AND TipoMovimiento IN ('SalidaEntrega', 'SalidaEmbarque') THEN Cantidad ELSE 0 END), 0) AS SalidasProveedor
FROM CajaMovimientos
WHERE (@CajaId = 0 OR CajaId = @CajaId);";
            return await cn.QuerySingleAsync<CajaStockResumen>(sql, new { CodigoProveedor = (codigoProveedor ?? "").Trim(), CajaId = cajaId ?? 0 });
        }

        /// <summary>
        /// Empty supplier code or null cajaId disables that filter; newest first by MovimientoId.
        /// The "__SIN_PROVEEDOR__" code selects the movements with no supplier.
        /// </summary>
        public async Task<IEnumerable<CajaMovimiento>> ObtenerMovimientosAsync(string codigoProveedor, int? cajaId, int top = 200)
        {
            using var cn = _factory.Create();
            // The supplier filter has three branches: an empty code matches every row, a real code
            // matches equal codes, and the sentinel matches rows stored with an empty code. Rows
            // are trimmed on insert, so they compare against the trimmed parameter.
            const string sql = @"SELECT MovimientoId, FechaMovimiento, CodigoProveedor, NombreProveedor, ClaveCliente, NombreCliente,
       CajaId, CajaNombre, CajaTamanoKg, CategoriaCaja, TipoMovimiento, Cantidad, FolioLote, EstacionId, Observaciones
FROM CajaMovimientos
WHERE (@CodigoProveedor = '' OR CodigoProveedor = @CodigoProveedor OR (@CodigoProveedor = @FiltroSinProveedor AND CodigoProveedor = ''))
  AND (@CajaId = 0 OR CajaId = @CajaId)
ORDER BY MovimientoId DESC
LIMIT @Top;";
            // Math.Max makes a top of 0 or below return one row rather than none.
            return await cn.QueryAsync<CajaMovimiento>(sql, new { CodigoProveedor = (codigoProveedor ?? "").Trim(), CajaId = cajaId ?? 0, Top = Math.Max(1, top), FiltroSinProveedor = "__SIN_PROVEEDOR__" });
        }

        /// <summary>
        /// The number is the highest numeric suffix of the folios starting with the prefix plus
        /// one, e.g. "CE00007" and "CE00012" give "CE00013". Two callers asking before either
        /// inserts get the same folio.
        /// </summary>
        public async Task<string> ObtenerSiguienteFolioEntregaAsync(string prefijo = "CE")
        {
            using var cn = _factory.Create();
            // The LIKE pattern uses the trimmed prefix, but the returned folio uses it untrimmed;
            // a null prefix reads "CE" yet returns only the digits. The suffix starts right after
            // the prefix, at the position of the pattern's '%'.
            var maximo = await cn.ExecuteScalarAsync<int>("SELECT COALESCE(MAX(CAST(SUBSTR(FolioLote, LENGTH(@Pattern)) AS INTEGER)), 0) FROM CajaMovimientos WHERE FolioLote LIKE @Pattern;", new { Pattern = $"{(prefijo ?? "CE").Trim()}%" });
            // The format pads to five digits; past 99999 it simply grows, e.g. 100000.
            return $"{prefijo}{maximo + 1:00000}";
        }

        public async Task RegistrarEntregaAsync(string folio, string codigoProveedor, int cajaId, int cantidad, int estacionId, string observaciones)
        {
            using var cn = _factory.Create();
            // BeginTransaction needs an open connection, so it is opened explicitly here.
            await cn.OpenAsync();
            using var tx = cn.BeginTransaction();
            // The count runs on the same transaction.
            await SqliteDemoLimits.EnsureCanInsertAsync(cn, "CajaMovimientos", tx);
            // A missing crate leaves caja null, and the movement is then stored with CajaId 0 and
            // empty crate fields.
            var caja = await cn.QuerySingleOrDefaultAsync<CajaCatalogo>("SELECT CajaId, Nombre, TamanoKg, PesoKg, CategoriaCaja, Activa, FechaRegistro FROM Cajas WHERE CajaId = @CajaId;", new { CajaId = cajaId }, tx);
            var proveedor = await cn.QuerySingleOrDefaultAsync<Proveedor>("SELECT CodigoProveedor, NombreCompleto FROM Proveedores WHERE CodigoProveedor = @CodigoProveedor;", new { CodigoProveedor = (codigoProveedor ?? "").Trim() }, tx);
            // When the supplier exists, its stored code and name are used; otherwise the code as
            // passed and an empty name. The client fields stay empty for a delivery.
            await InsertarMovimientoAsync(cn, tx, folio, proveedor?.CodigoProveedor ?? codigoProveedor, proveedor?.NombreCompleto ?? "", "", "", caja, "SalidaEntrega", cantidad, estacionId, observaciones);
            // Any exception before this line disposes the transaction uncommitted, so nothing is
            // written.
            tx.Commit();
        }

        public async Task RegistrarRetornoClienteAsync(string folio, string codigoProveedor, string claveCliente, string nombreCliente, int cajaId, int cantidad, int estacionId, string observaciones)
        {
            using var cn = _factory.Create();
            await cn.OpenAsync();
            using var tx = cn.BeginTransaction();
            await SqliteDemoLimits.EnsureCanInsertAsync(cn, "CajaMovimientos", tx);
            var caja = await cn.QuerySingleOrDefaultAsync<CajaCatalogo>("SELECT CajaId, Nombre, TamanoKg, PesoKg, CategoriaCaja, Activa, FechaRegistro FROM Cajas WHERE CajaId = @CajaId;", new { CajaId = cajaId }, tx);
            // No supplier lookup here: the code is stored as given (trimmed) with an empty
            // supplier name.
            await InsertarMovimientoAsync(cn, tx, folio, codigoProveedor ?? "", "", claveCliente, nombreCliente, caja, "EntradaRetornoCliente", cantidad, estacionId, observaciones);
            tx.Commit();
        }

        public async Task<CajaEntregaTicketDto?> ObtenerTicketEntregaAsync(string folio)
        {
            using var cn = _factory.Create();
            // Estacion is always blank and InventarioConProveedor always 0. A NULL, empty or
            // 'Propia' category maps to one fixed label and any other value to 'Proveedor'. When
            // several rows share a folio, the newest is used; no match returns null.
            const string sql = @"SELECT
    FolioLote AS Folio,
    '' AS Estacion,
    FechaMovimiento AS Fecha,
    TipoMovimiento AS Movimiento,
    NombreCliente AS ClienteNombre,
    CodigoProveedor,
    NombreProveedor AS ProveedorNombre,
    CajaNombre,
    CASE WHEN COALESCE(NULLIF(CategoriaCaja, ''), 'Propia') = 'Propia' THEN 'Obvato' ELSE 'Proveedor' END AS CategoriaCaja,
    Cantidad AS CajasEntregadas,
    0 AS InventarioConProveedor,
    Observaciones
FROM CajaMovimientos
WHERE FolioLote = @Folio
ORDER BY MovimientoId DESC
LIMIT 1;";
            return await cn.QuerySingleOrDefaultAsync<CajaEntregaTicketDto>(sql, new { Folio = (folio ?? "").Trim() });
        }

        /// <summary>
        /// Returns the Dapper task without awaiting it, so the caller must await it before
        /// committing tx. Text values are trimmed with null as empty, except Observaciones, which
        /// is not trimmed; a null caja gives 0 and empty strings.
        /// </summary>
        internal static Task InsertarMovimientoAsync(
            Microsoft.Data.Sqlite.SqliteConnection cn,
            Microsoft.Data.Sqlite.SqliteTransaction tx,
            string folio,
            string? codigoProveedor,
            string? nombreProveedor,
            string? claveCliente,
            string? nombreCliente,
            CajaCatalogo? caja,
            string tipoMovimiento,
            int cantidad,
            int estacionId,
            string? observaciones)
        {
            const string sql = @"INSERT INTO CajaMovimientos
(CodigoProveedor, NombreProveedor, ClaveCliente, NombreCliente, CajaId, CajaNombre, CajaTamanoKg, CategoriaCaja, TipoMovimiento, Cantidad, FolioLote, EstacionId, Observaciones)
VALUES
(@CodigoProveedor, @NombreProveedor, @ClaveCliente, @NombreCliente, @CajaId, @CajaNombre, @CajaTamanoKg, @CategoriaCaja, @TipoMovimiento, @Cantidad, @FolioLote, @EstacionId, @Observaciones);";

            return cn.ExecuteAsync(sql,
                new
                {
                    CodigoProveedor = (codigoProveedor ?? "").Trim(),
                    NombreProveedor = (nombreProveedor ?? "").Trim(),
                    ClaveCliente = (claveCliente ?? "").Trim(),
                    NombreCliente = (nombreCliente ?? "").Trim(),
                    CajaId = caja?.CajaId ?? 0,
                    CajaNombre = caja?.Nombre ?? "",
                    CajaTamanoKg = caja?.TamanoKg ?? 0,
                    CategoriaCaja = caja?.CategoriaCaja ?? "",
                    TipoMovimiento = tipoMovimiento,
                    Cantidad = cantidad,
                    FolioLote = (folio ?? "").Trim(),
                    EstacionId = estacionId,
                    Observaciones = observaciones ?? ""
                }, tx);
        }
    }
}
