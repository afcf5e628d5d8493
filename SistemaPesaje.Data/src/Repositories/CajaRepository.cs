/*
 * Stores and reads returnable crates, which live in the shared tare table as rows of type "Caja",
 * and records crate movements: deliveries to suppliers and returns from clients, each with its own
 * folio. Every public method first awaits EnsureSchemaAsync, which runs once per instance until it
 * succeeds. It creates or extends the tables, hands inventory schema work to CajaInventarioHelper,
 * and seeds four base crates. The catalog, stock and movement queries accept only those four names
 * under their matching category. Both write operations check their input, then in one transaction
 * lock and check the folio, update inventory through the helper and insert the movement row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Data.SqlClient;
using SistemaPesaje.Application.Interfaces;
using SistemaPesaje.Application.Reports.Dtos;
using SistemaPesaje.Data.Sql;
using SistemaPesaje.Domain.Entities;

namespace SistemaPesaje.Data.Repositories
{
    public sealed class CajaRepository : ICajaRepository
    {
        /// <summary>
        /// Value of TipoTara that separates crate rows from other tare rows in dbo.Taras; every
        /// query and update here filters or writes with it.
        /// </summary>
        private const string TipoCaja = "Caja";
        /// <summary>
        /// Sentinel supplier code for ObtenerMovimientosAsync that selects movements whose supplier
        /// code is empty, such as client returns saved without a supplier.
        /// </summary>
        private const string FiltroSinProveedor = "__SIN_PROVEEDOR__";
        /// <summary>
        /// Supplier code marking opening-stock movements; the movement list hides these rows for
        /// supplier-category crates.
        /// </summary>
        private const string CodigoStockInicial = "STOCK-INICIAL";
        private readonly DbConnectionFactory _factory;
        /// <summary>
        /// Set only after the whole schema and seed sequence succeeds, so a failed attempt is
        /// retried on the next call.
        /// </summary>
        private bool _schemaEnsured;
        /// <summary>
        /// Single-slot semaphore so only one caller runs the schema setup at a time.
        /// </summary>
        private readonly SemaphoreSlim _schemaLock = new SemaphoreSlim(1, 1);

        public CajaRepository(DbConnectionFactory factory)
        {
            _factory = factory;
        }

        /// <summary>
        /// Returns the four base crates whether active or not, sorted by name; an empty
        /// CategoriaCaja is read as 'Propia', and rows with any other name are left out.
        /// </summary>
        public async Task<IEnumerable<CajaCatalogo>> ObtenerTodasAsync()
        {
            await EnsureSchemaAsync();
            using var cn = _factory.Create();
            var sql = @"SELECT
    TaraId AS CajaId,
    Nombre,
    COALESCE(TamanoKg, 0) AS TamanoKg,
    PesoKg,
    COALESCE(NULLIF(CategoriaCaja, ''), 'Propia') AS CategoriaCaja,
    Activa,
    FechaRegistro
FROM dbo.Taras
WHERE TipoTara = @TipoCaja
  AND (
      (COALESCE(NULLIF(CategoriaCaja, ''), 'Propia') = 'Propia' AND Nombre IN ('Caja Chica Obvato', 'Caja Grande Obvato'))
      OR (COALESCE(NULLIF(CategoriaCaja, ''), 'Propia') = 'Proveedor' AND Nombre IN ('Caja Chica Proveedor', 'Caja Grande Proveedor'))
  )
ORDER BY Nombre, TamanoKg, CajaId;";

            return await cn.QueryAsync<CajaCatalogo>(sql, new { TipoCaja });
        }

        /// <summary>
        /// Same catalog filter as ObtenerTodasAsync, limited to rows with Activa = 1.
        /// </summary>
        public async Task<IEnumerable<CajaCatalogo>> ObtenerActivasAsync()
        {
            await EnsureSchemaAsync();
            using var cn = _factory.Create();
            var sql = @"SELECT
    TaraId AS CajaId,
    Nombre,
    COALESCE(TamanoKg, 0) AS TamanoKg,
    PesoKg,
    COALESCE(NULLIF(CategoriaCaja, ''), 'Propia') AS CategoriaCaja,
    Activa,
    FechaRegistro
FROM dbo.Taras
WHERE TipoTara = @TipoCaja
  AND Activa = 1
  AND (
      (COALESCE(NULLIF(CategoriaCaja, ''), 'Propia') = 'Propia' AND Nombre IN ('Caja Chica Obvato', 'Caja Grande Obvato'))
      OR (COALESCE(NULLIF(CategoriaCaja, ''), 'Propia') = 'Proveedor' AND Nombre IN ('Caja Chica Proveedor', 'Caja Grande Proveedor'))
  )
ORDER BY Nombre, TamanoKg, CajaId;";

            return await cn.QueryAsync<CajaCatalogo>(sql, new { TipoCaja });
        }

        /// <summary>
        /// Lists the active crates a supplier currently holds, meaning a positive
        /// CantidadConProveedor for that supplier code.
        /// </summary>
        public async Task<IEnumerable<CajaCatalogo>> ObtenerActivasParaProveedorAsync(string codigoProveedor)
        {
            await EnsureSchemaAsync();
            var codigo = (codigoProveedor ?? "").Trim();
            // A null or blank supplier code means there is no supplier to filter on, so the full
            // active list is returned.
            if (string.IsNullOrWhiteSpace(codigo))
                return await ObtenerActivasAsync();

            using var cn = _factory.Create();
            var sql = @"SELECT
    t.TaraId AS CajaId,
    t.Nombre,
    COALESCE(t.TamanoKg, 0) AS TamanoKg,
    t.PesoKg,
    COALESCE(NULLIF(t.CategoriaCaja, ''), 'Propia') AS CategoriaCaja,
    t.Activa,
    t.FechaRegistro
FROM dbo.Taras t
INNER JOIN dbo.CajaInventarioProveedor s
    ON s.CajaId = t.TaraId
WHERE t.TipoTara = @TipoCaja
  AND t.Activa = 1
  AND (
      (COALESCE(NULLIF(t.CategoriaCaja, ''), 'Propia') = 'Propia' AND t.Nombre IN ('Caja Chica Obvato', 'Caja Grande Obvato'))
      OR (COALESCE(NULLIF(t.CategoriaCaja, ''), 'Propia') = 'Proveedor' AND t.Nombre IN ('Caja Chica Proveedor', 'Caja Grande Proveedor'))
  )
  AND s.CodigoProveedor = @CodigoProveedor
  AND s.CantidadConProveedor > 0
ORDER BY t.Nombre, t.TamanoKg, t.TaraId;";

            var rows = (await cn.QueryAsync<CajaCatalogo>(sql, new { CodigoProveedor = codigo, TipoCaja })).ToList();
            // If the supplier holds none of these crates, the caller still gets the full active
            // list instead of an empty one.
            return rows.Count > 0 ? rows : await ObtenerActivasAsync();
        }

        /// <summary>
        /// Inserts a crate row with a trimmed name and a category reduced to 'Proveedor' or
        /// 'Propia'. A name outside the four base names is stored, but the list queries do not
        /// return it, and the seed step marks it inactive whenever it next runs.
        /// </summary>
        public async Task InsertarAsync(CajaCatalogo caja)
        {
            await EnsureSchemaAsync();
            using var cn = _factory.Create();
            var sql = @"INSERT INTO dbo.Taras (TipoTara, Nombre, TamanoKg, PesoKg, CategoriaCaja, Activa)
VALUES (@TipoCaja, @Nombre, @TamanoKg, @PesoKg, @CategoriaCaja, @Activa);";

            await cn.ExecuteAsync(sql, new
            {
                TipoCaja,
                Nombre = (caja.Nombre ?? "").Trim(),
                caja.TamanoKg,
                caja.PesoKg,
                CategoriaCaja = NormalizarCategoria(caja.CategoriaCaja),
                caja.Activa
            });
        }

        public async Task ActualizarAsync(CajaCatalogo caja)
        {
            await EnsureSchemaAsync();
            using var cn = _factory.Create();
            var sql = @"UPDATE dbo.Taras
SET Nombre = @Nombre,
    TamanoKg = @TamanoKg,
    PesoKg = @PesoKg,
    CategoriaCaja = @CategoriaCaja,
    Activa = @Activa
WHERE TaraId = @CajaId
  AND TipoTara = @TipoCaja;";

            // The WHERE clause matches both CajaId and TipoTara, so a non-crate tare row is never
            // changed; an unknown id updates nothing and raises no error.
            await cn.ExecuteAsync(sql, new
            {
                caja.CajaId,
                TipoCaja,
                Nombre = (caja.Nombre ?? "").Trim(),
                caja.TamanoKg,
                caja.PesoKg,
                CategoriaCaja = NormalizarCategoria(caja.CategoriaCaja),
                caja.Activa
            });
        }

        /// <summary>
        /// A soft delete: the row stays in place so existing movements can still join to it, and
        /// only Activa is cleared.
        /// </summary>
        public async Task EliminarAsync(int cajaId)
        {
            await EnsureSchemaAsync();
            using var cn = _factory.Create();
            var sql = @"UPDATE dbo.Taras
SET Activa = 0
WHERE TaraId = @CajaId
  AND TipoTara = @TipoCaja;";

            await cn.ExecuteAsync(sql, new { CajaId = cajaId, TipoCaja });
        }

        /// <summary>
        /// Builds one summary row from three scalar subqueries over the base crates, each limited
        /// to one crate when cajaId is given. EntradasGlobales sums InventarioTotal and
        /// SalidasGlobales sums InventarioTotal minus StockBodega; for example, 100 total with 70
        /// in the warehouse gives 30. EntradasProveedor is always 0.
        /// </summary>
        public async Task<CajaStockResumen> ObtenerResumenStockAsync(string? codigoProveedor, int? cajaId)
        {
            await EnsureSchemaAsync();
            using var cn = _factory.Create();
            // COALESCE turns a subquery with no matching rows, where SUM is NULL, into 0. When
            // @CodigoProveedor is NULL the comparison ip.CodigoProveedor = NULL is never true, so
            // SalidasProveedor comes out 0.
            var sql = @"SELECT
    @CajaId AS CajaId,
    @CodigoProveedor AS CodigoProveedor,
    COALESCE(
        (
            SELECT SUM(i.InventarioTotal)
            FROM dbo.CajaInventario i
            INNER JOIN dbo.Taras t
                ON t.TaraId = i.CajaId
            WHERE t.TipoTara = @TipoCaja
              AND (
                  (COALESCE(NULLIF(t.CategoriaCaja, ''), 'Propia') = 'Propia' AND t.Nombre IN ('Caja Chica Obvato', 'Caja Grande Obvato'))
                  OR (COALESCE(NULLIF(t.CategoriaCaja, ''), 'Propia') = 'Proveedor' AND t.Nombre IN ('Caja Chica Proveedor', 'Caja Grande Proveedor'))
              )
              AND (@CajaId IS NULL OR i.CajaId = @CajaId)
        ),
        0
    ) AS EntradasGlobales,
    COALESCE(
        (
            SELECT SUM(i.InventarioTotal - i.StockBodega)
            FROM dbo.CajaInventario i
            INNER JOIN dbo.Taras t
                ON t.TaraId = i.CajaId
            WHERE t.TipoTara = @TipoCaja
              AND (
                  (COALESCE(NULLIF(t.CategoriaCaja, ''), 'Propia') = 'Propia' AND t.Nombre IN ('Caja Chica Obvato', 'Caja Grande Obvato'))
                  OR (COALESCE(NULLIF(t.CategoriaCaja, ''), 'Propia') = 'Proveedor' AND t.Nombre IN ('Caja Chica Proveedor', 'Caja Grande Proveedor'))
              )
              AND (@CajaId IS NULL OR i.CajaId = @CajaId)
        ),
        0
    ) AS SalidasGlobales,
    0 AS EntradasProveedor,
    COALESCE(
        (
            SELECT SUM(ip.CantidadConProveedor)
            FROM dbo.CajaInventarioProveedor ip
            INNER JOIN dbo.Taras t
                ON t.TaraId = ip.CajaId
            WHERE t.TipoTara = @TipoCaja
              AND (
                  (COALESCE(NULLIF(t.CategoriaCaja, ''), 'Propia') = 'Propia' AND t.Nombre IN ('Caja Chica Obvato', 'Caja Grande Obvato'))
                  OR (COALESCE(NULLIF(t.CategoriaCaja, ''), 'Propia') = 'Proveedor' AND t.Nombre IN ('Caja Chica Proveedor', 'Caja Grande Proveedor'))
              )
              AND (@CajaId IS NULL OR ip.CajaId = @CajaId)
              AND ip.CodigoProveedor = @CodigoProveedor
        ),
        0
    ) AS SalidasProveedor;";

            // A blank supplier code is sent as NULL instead of an empty string, which the SQL
            // treats as having no supplier filter.
            return await cn.QuerySingleAsync<CajaStockResumen>(sql, new
            {
                CajaId = cajaId,
                CodigoProveedor = string.IsNullOrWhiteSpace(codigoProveedor) ? null : codigoProveedor.Trim(),
                TipoCaja
            });
        }

        /// <summary>
        /// Returns the newest movements first, with MovimientoId breaking ties on the same
        /// timestamp. The supplier filter has three modes: null takes every row, FiltroSinProveedor
        /// takes rows with an empty code, and any other value takes an exact match.
        /// </summary>
        public async Task<IEnumerable<CajaMovimiento>> ObtenerMovimientosAsync(string? codigoProveedor, int? cajaId, int top = 200)
        {
            await EnsureSchemaAsync();
            using var cn = _factory.Create();
            // The supplier name falls back to the raw code when no matching supplier row exists,
            // then to an empty string, so the column is never NULL.
            var sql = @"SELECT TOP (@Top)
    m.MovimientoId,
    m.FechaMovimiento,
    m.CodigoProveedor,
    COALESCE(p.NombreCompleto, NULLIF(m.CodigoProveedor, ''), '') AS NombreProveedor,
    COALESCE(m.ClaveCliente, '') AS ClaveCliente,
    COALESCE(m.NombreCliente, '') AS NombreCliente,
    m.CajaId,
    t.Nombre AS CajaNombre,
    COALESCE(t.TamanoKg, 0) AS CajaTamanoKg,
    COALESCE(NULLIF(t.CategoriaCaja, ''), 'Propia') AS CategoriaCaja,
    m.TipoMovimiento,
    m.Cantidad,
    COALESCE(m.FolioLote, '') AS FolioLote,
    COALESCE(m.EstacionId, 0) AS EstacionId,
    COALESCE(m.Observaciones, '') AS Observaciones
FROM dbo.CajaMovimientos m
INNER JOIN dbo.Taras t
    ON t.TaraId = m.CajaId
LEFT JOIN dbo.Proveedores p
    ON p.CodigoProveedor = m.CodigoProveedor
WHERE (@CajaId IS NULL OR m.CajaId = @CajaId)
  AND (
      (COALESCE(NULLIF(t.CategoriaCaja, ''), 'Propia') = 'Propia' AND t.Nombre IN ('Caja Chica Obvato', 'Caja Grande Obvato'))
      OR (COALESCE(NULLIF(t.CategoriaCaja, ''), 'Propia') = 'Proveedor' AND t.Nombre IN ('Caja Chica Proveedor', 'Caja Grande Proveedor'))
  )
  AND NOT (
      m.CodigoProveedor = @CodigoStockInicial
      AND COALESCE(NULLIF(t.CategoriaCaja, ''), 'Propia') = 'Proveedor'
  )
  AND
  (
      @CodigoProveedor IS NULL
      OR (@CodigoProveedor = @FiltroSinProveedor AND COALESCE(NULLIF(m.CodigoProveedor, ''), '') = '')
      OR m.CodigoProveedor = @CodigoProveedor
  )
ORDER BY m.FechaMovimiento DESC, m.MovimientoId DESC;";

            // At least 20 rows are requested: top 5 becomes 20, and the default of 200 stays 200.
            return await cn.QueryAsync<CajaMovimiento>(sql, new
            {
                Top = Math.Max(20, top),
                CajaId = cajaId,
                CodigoProveedor = string.IsNullOrWhiteSpace(codigoProveedor) ? null : codigoProveedor.Trim(),
                FiltroSinProveedor,
                CodigoStockInicial
            });
        }

        /// <summary>
        /// Proposes the next delivery folio by scanning every folio that starts with the prefix and
        /// adding one to the largest numeric suffix. The value is only a proposal; uniqueness is
        /// enforced later by ValidarFolioDisponibleAsync when a movement is saved.
        /// </summary>
        public async Task<string> ObtenerSiguienteFolioEntregaAsync(string prefijo = "CE")
        {
            await EnsureSchemaAsync();
            var normalizedPrefix = string.IsNullOrWhiteSpace(prefijo) ? "CE" : prefijo.Trim();
            using var cn = _factory.Create();
            var sql = @"SELECT FolioLote
FROM dbo.CajaMovimientos
WHERE FolioLote LIKE @Pattern;";

            // The LIKE pattern narrows the rows in SQL; the loop below checks the prefix again and
            // parses each suffix.
            var rows = await cn.QueryAsync<string>(sql, new { Pattern = normalizedPrefix + "%" });
            var maxValue = 0;

            foreach (var folio in rows)
            {
                if (string.IsNullOrWhiteSpace(folio) || !folio.StartsWith(normalizedPrefix, StringComparison.OrdinalIgnoreCase))
                    continue;

                // With prefix "CE", the folio "CE000041" has the suffix "000041", which parses to
                // 41. A suffix that is not a number, such as "CE-A1", is skipped.
                var suffix = folio[normalizedPrefix.Length..].Trim();
                if (int.TryParse(suffix, out var parsed) && parsed > maxValue)
                    maxValue = parsed;
            }

            // The number is zero-padded to six digits: a maximum of 41 gives "CE000042", and with
            // no matching folios the result is "CE000001".
            return normalizedPrefix + (maxValue + 1).ToString("000000");
        }

        /// <summary>
        /// Records crates handed to a supplier. The folio, supplier and a positive quantity are
        /// checked before any connection is opened.
        /// </summary>
        public async Task RegistrarEntregaAsync(string folio, string codigoProveedor, int cajaId, int cantidad, int estacionId, string? observaciones)
        {
            await EnsureSchemaAsync();
            var folioMovimiento = (folio ?? "").Trim();
            if (string.IsNullOrWhiteSpace(folioMovimiento))
                throw new InvalidOperationException("Captura el folio de entrega de caja.");

            var codigo = (codigoProveedor ?? "").Trim();
            if (string.IsNullOrWhiteSpace(codigo))
                throw new InvalidOperationException("Selecciona un proveedor para registrar la entrega.");
            if (cantidad <= 0)
                throw new InvalidOperationException("La cantidad de cajas a entregar debe ser mayor a cero.");

            using var cn = _factory.Create();
            // The connection is opened explicitly because BeginTransaction needs an open
            // connection.
            await cn.OpenAsync();

            using var tx = cn.BeginTransaction();
            try
            {
                await ValidarFolioDisponibleAsync(cn, tx, folioMovimiento);
                // The inventory helper receives the same connection and transaction as the folio
                // check and the movement insert.
                await CajaInventarioHelper.RegistrarSalidaEntregaAsync(cn, tx, cajaId, codigo, cantidad);

                var sqlMov = @"INSERT INTO dbo.CajaMovimientos
(
    CodigoProveedor,
    CajaId,
    TipoMovimiento,
    Cantidad,
    FolioLote,
    EstacionId,
    Observaciones
)
VALUES
(
    @CodigoProveedor,
    @CajaId,
    'SalidaEntrega',
    @Cantidad,
    @FolioLote,
    @EstacionId,
    @Observaciones
);";

                await cn.ExecuteAsync(sqlMov, new
                {
                    CodigoProveedor = codigo,
                    CajaId = cajaId,
                    Cantidad = cantidad,
                    FolioLote = folioMovimiento,
                    EstacionId = estacionId,
                    Observaciones = (observaciones ?? "").Trim()
                }, tx);

                // Commit happens only after the folio check, the inventory change and the movement
                // insert have all completed without throwing.
                tx.Commit();
            }
            catch
            {
                // Any exception, including a duplicate folio, rolls back everything done in the
                // transaction and is then rethrown to the caller.
                tx.Rollback();
                throw;
            }
        }

        /// <summary>
        /// Records crates returned by a client. Unlike a delivery, the supplier code is optional
        /// and is stored as an empty string when missing, because the column is NOT NULL.
        /// </summary>
        public async Task RegistrarRetornoClienteAsync(
            string folio,
            string codigoProveedor,
            string claveCliente,
            string nombreCliente,
            int cajaId,
            int cantidad,
            int estacionId,
            string? observaciones)
        {
            await EnsureSchemaAsync();
            var folioMovimiento = (folio ?? "").Trim();
            if (string.IsNullOrWhiteSpace(folioMovimiento))
                throw new InvalidOperationException("Captura el folio de entrega de caja.");
            // Either the client key or the client name is enough; only both being blank is
            // rejected.
            if (string.IsNullOrWhiteSpace(claveCliente) && string.IsNullOrWhiteSpace(nombreCliente))
                throw new InvalidOperationException("Selecciona el cliente que devuelve las cajas.");
            if (cantidad <= 0)
                throw new InvalidOperationException("La cantidad de cajas a registrar debe ser mayor a cero.");

            using var cn = _factory.Create();
            await cn.OpenAsync();

            using var tx = cn.BeginTransaction();
            try
            {
                await ValidarFolioDisponibleAsync(cn, tx, folioMovimiento);
                // The return call takes no supplier code, unlike RegistrarSalidaEntregaAsync,
                // which is given one.
                await CajaInventarioHelper.RegistrarEntradaRetornoClienteAsync(cn, tx, cajaId, cantidad);

                var sqlMov = @"INSERT INTO dbo.CajaMovimientos
(
    CodigoProveedor,
    ClaveCliente,
    NombreCliente,
    CajaId,
    TipoMovimiento,
    Cantidad,
    FolioLote,
    EstacionId,
    Observaciones
)
VALUES
(
    @CodigoProveedor,
    @ClaveCliente,
    @NombreCliente,
    @CajaId,
    'EntradaRetornoCliente',
    @Cantidad,
    @FolioLote,
    @EstacionId,
    @Observaciones
);";

                await cn.ExecuteAsync(sqlMov, new
                {
                    CodigoProveedor = (codigoProveedor ?? "").Trim(),
                    ClaveCliente = (claveCliente ?? "").Trim(),
                    NombreCliente = (nombreCliente ?? "").Trim(),
                    CajaId = cajaId,
                    Cantidad = cantidad,
                    FolioLote = folioMovimiento,
                    EstacionId = estacionId,
                    Observaciones = (observaciones ?? "").Trim()
                }, tx);

                tx.Commit();
            }
            catch
            {
                tx.Rollback();
                throw;
            }
        }

        /// <summary>
        /// Folios are unique across all movement types, not per type. The count runs inside the
        /// caller's transaction, under an exclusive lock held until it ends, so two stations saving
        /// the same folio at once check it one after the other.
        /// </summary>
        private static async Task ValidarFolioDisponibleAsync(SqlConnection cn, SqlTransaction tx, string folio)
        {
            const string sql = @"EXEC sp_getapplock @Resource = 'CajaMovimientos_Folio', @LockMode = 'Exclusive', @LockOwner = 'Transaction';

SELECT COUNT(1)
FROM dbo.CajaMovimientos
WHERE FolioLote = @FolioLote;";

            // A count above zero means some movement of any type already uses this folio, and the
            // exception sends the caller to its rollback.
            var count = await cn.ExecuteScalarAsync<int>(sql, new { FolioLote = folio }, tx);
            if (count > 0)
                throw new InvalidOperationException($"Ya existe un movimiento de caja con el folio {folio}.");
        }

        /// <summary>
        /// Returns null when the folio is blank or when no delivery or client-return movement has
        /// that folio; QuerySingleOrDefault yields null for zero rows.
        /// </summary>
        public async Task<CajaEntregaTicketDto?> ObtenerTicketEntregaAsync(string folio)
        {
            await EnsureSchemaAsync();
            var normalizedFolio = (folio ?? "").Trim();
            if (string.IsNullOrWhiteSpace(normalizedFolio))
                return null;

            using var cn = _factory.Create();
            // Crate category is printed as 'Obvato' for own crates. The supplier's current
            // holding is shown only for own crates and is 0 for supplier crates. If several rows
            // share the folio, the newest one wins.
            var sql = @"SELECT TOP (1)
    COALESCE(m.FolioLote, '') AS Folio,
    COALESCE(est.Nombre, '') AS Estacion,
    m.FechaMovimiento AS Fecha,
    m.TipoMovimiento AS Movimiento,
    COALESCE(m.NombreCliente, '') AS ClienteNombre,
    m.CodigoProveedor,
    COALESCE(p.NombreCompleto, '') AS ProveedorNombre,
    COALESCE(t.Nombre, '') AS CajaNombre,
    CASE
        WHEN COALESCE(NULLIF(t.CategoriaCaja, ''), 'Propia') = 'Propia' THEN 'Obvato'
        ELSE 'Proveedor'
    END AS CategoriaCaja,
    m.Cantidad AS CajasEntregadas,
    CAST(CASE
        WHEN COALESCE(NULLIF(t.CategoriaCaja, ''), 'Propia') = 'Propia'
            THEN COALESCE(ip.CantidadConProveedor, 0)
        ELSE 0
    END AS int) AS InventarioConProveedor,
    COALESCE(m.Observaciones, '') AS Observaciones
FROM dbo.CajaMovimientos m
LEFT JOIN dbo.Proveedores p ON p.CodigoProveedor = m.CodigoProveedor
LEFT JOIN dbo.Taras t ON t.TaraId = m.CajaId
LEFT JOIN dbo.Estaciones est ON est.EstacionId = m.EstacionId
LEFT JOIN dbo.CajaInventarioProveedor ip
    ON ip.CajaId = m.CajaId
   AND ip.CodigoProveedor = m.CodigoProveedor
WHERE m.FolioLote = @Folio
  AND m.TipoMovimiento IN ('SalidaEntrega', 'EntradaRetornoCliente')
ORDER BY m.MovimientoId DESC;";

            // TOP (1) guarantees at most one row, so QuerySingleOrDefault cannot fail on duplicate
            // folios.
            return await cn.QuerySingleOrDefaultAsync<CajaEntregaTicketDto>(sql, new { Folio = normalizedFolio });
        }

        /// <summary>
        /// Double-checked setup. The unlocked check skips the semaphore once setup is done, and the
        /// check inside the lock stops a second waiter from running the DDL again after the first
        /// one finishes.
        /// </summary>
        private async Task EnsureSchemaAsync()
        {
            if (_schemaEnsured)
                return;

            await _schemaLock.WaitAsync();
            try
            {
                if (_schemaEnsured)
                    return;

                using var cn = _factory.Create();

                // Each step is guarded by an existence check, so the batch can run again against a
                // database that is already set up. COL_LENGTH returns bytes, so NVARCHAR(40)
                // reports 80, and any narrower TipoMovimiento column is widened to 40 characters.
                var sql = @"IF OBJECT_ID('dbo.Taras', 'U') IS NULL
BEGIN
    CREATE TABLE dbo.Taras
    (
        TaraId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        TipoTara NVARCHAR(20) NOT NULL,
        Nombre NVARCHAR(100) NOT NULL,
        PesoKg DECIMAL(10,3) NOT NULL,
        Activa BIT NOT NULL CONSTRAINT DF_Taras_Activa_Caja DEFAULT (1),
        FechaRegistro DATETIME2 NOT NULL CONSTRAINT DF_Taras_FechaRegistro_Caja DEFAULT (SYSDATETIME())
    );
END;

IF COL_LENGTH('dbo.Taras', 'TamanoKg') IS NULL
BEGIN
    ALTER TABLE dbo.Taras
    ADD TamanoKg DECIMAL(10,3) NULL;
END;

IF COL_LENGTH('dbo.Taras', 'CategoriaCaja') IS NULL
BEGIN
    ALTER TABLE dbo.Taras
    ADD CategoriaCaja NVARCHAR(20) NOT NULL CONSTRAINT DF_Taras_CategoriaCaja DEFAULT ('Propia');
END;

IF OBJECT_ID('dbo.CajaMovimientos', 'U') IS NULL
BEGIN
    CREATE TABLE dbo.CajaMovimientos
    (
        MovimientoId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        FechaMovimiento DATETIME2 NOT NULL CONSTRAINT DF_CajaMovimientos_Fecha DEFAULT (SYSDATETIME()),
        CodigoProveedor NVARCHAR(30) NOT NULL,
        ClaveCliente NVARCHAR(30) NOT NULL CONSTRAINT DF_CajaMovimientos_ClaveCliente DEFAULT (''),
        NombreCliente NVARCHAR(150) NOT NULL CONSTRAINT DF_CajaMovimientos_NombreCliente DEFAULT (''),
        CajaId INT NOT NULL,
        TipoMovimiento NVARCHAR(40) NOT NULL,
        Cantidad INT NOT NULL,
        FolioLote NVARCHAR(20) NULL,
        EstacionId INT NULL,
        Observaciones NVARCHAR(200) NULL
    );
END;

IF COL_LENGTH('dbo.CajaMovimientos', 'ClaveCliente') IS NULL
BEGIN
    ALTER TABLE dbo.CajaMovimientos
    ADD ClaveCliente NVARCHAR(30) NOT NULL CONSTRAINT DF_CajaMovimientos_ClaveCliente_Alter DEFAULT ('');
END;

IF COL_LENGTH('dbo.CajaMovimientos', 'NombreCliente') IS NULL
BEGIN
    ALTER TABLE dbo.CajaMovimientos
    ADD NombreCliente NVARCHAR(150) NOT NULL CONSTRAINT DF_CajaMovimientos_NombreCliente_Alter DEFAULT ('');
END;

IF COL_LENGTH('dbo.CajaMovimientos', 'TipoMovimiento') IS NOT NULL
   AND COL_LENGTH('dbo.CajaMovimientos', 'TipoMovimiento') < 80
BEGIN
    ALTER TABLE dbo.CajaMovimientos
    ALTER COLUMN TipoMovimiento NVARCHAR(40) NOT NULL;
END;

IF NOT EXISTS (
    SELECT 1
    FROM sys.indexes
    WHERE name = 'IX_CajaMovimientos_ProveedorCaja'
      AND object_id = OBJECT_ID('dbo.CajaMovimientos')
)
BEGIN
    CREATE INDEX IX_CajaMovimientos_ProveedorCaja
    ON dbo.CajaMovimientos(CodigoProveedor, CajaId, FechaMovimiento);
END;";

                // This batch must run before the seed, because the seed reads and writes the
                // TamanoKg and CategoriaCaja columns it may add.
                await cn.ExecuteAsync(sql);
                // The inventory tables are set up after dbo.Taras and dbo.CajaMovimientos exist
                // and before the seed runs.
                await CajaInventarioHelper.EnsureSchemaAsync(cn);
                await CajaInventarioHelper.RebuildIfEmptyAsync(cn);

                // The seed fills blank categories with 'Propia' and fixes the lower-case spelling
                // of one name. It then updates or inserts the four base crates with fixed sizes
                // and weights and marks them active, and finally deactivates every other crate
                // row.
                var seedSql = @"UPDATE dbo.Taras
SET CategoriaCaja = 'Propia'
WHERE TipoTara = 'Caja'
  AND COALESCE(NULLIF(CategoriaCaja, ''), '') = '';

UPDATE dbo.Taras
SET Nombre = 'Caja Chica Obvato'
WHERE TipoTara = 'Caja'
  AND Nombre = 'Caja chica Obvato';

DECLARE @CajasBase TABLE
(
    Nombre NVARCHAR(100) NOT NULL,
    TamanoKg DECIMAL(10,3) NOT NULL,
    PesoKg DECIMAL(10,3) NOT NULL,
    CategoriaCaja NVARCHAR(20) NOT NULL
);

INSERT INTO @CajasBase (Nombre, TamanoKg, PesoKg, CategoriaCaja)
VALUES
    ('Caja Chica Obvato', 20, 1.500, 'Propia'),
    ('Caja Grande Obvato', 30, 2.000, 'Propia'),
    ('Caja Chica Proveedor', 20, 1.500, 'Proveedor'),
    ('Caja Grande Proveedor', 30, 2.000, 'Proveedor');

UPDATE t
SET TamanoKg = b.TamanoKg,
    PesoKg = b.PesoKg,
    CategoriaCaja = b.CategoriaCaja,
    Activa = 1
FROM dbo.Taras t
INNER JOIN @CajasBase b
    ON b.Nombre = t.Nombre
WHERE t.TipoTara = 'Caja';

INSERT INTO dbo.Taras (TipoTara, Nombre, TamanoKg, PesoKg, CategoriaCaja, Activa)
SELECT 'Caja', b.Nombre, b.TamanoKg, b.PesoKg, b.CategoriaCaja, 1
FROM @CajasBase b
WHERE NOT EXISTS (
    SELECT 1
    FROM dbo.Taras t
    WHERE t.TipoTara = 'Caja'
      AND t.Nombre = b.Nombre
);

UPDATE t
SET Activa = 0
FROM dbo.Taras t
WHERE t.TipoTara = 'Caja'
  AND NOT EXISTS (
      SELECT 1
      FROM @CajasBase b
      WHERE b.Nombre = t.Nombre
  );";

                await cn.ExecuteAsync(seedSql);
                // The flag is set only here, so an exception in any earlier step leaves setup to
                // be tried again on the next call.
                _schemaEnsured = true;
            }
            finally
            {
                // Released in finally so a failed setup does not leave waiting callers blocked.
                _schemaLock.Release();
            }
        }

        /// <summary>
        /// Matches "Proveedor" case-insensitively after trimming, so " proveedor " gives
        /// "Proveedor". Null, blank or any other value gives "Propia".
        /// </summary>
        private static string NormalizarCategoria(string? categoria)
        {
            if (string.Equals((categoria ?? "").Trim(), "Proveedor", StringComparison.OrdinalIgnoreCase))
                return "Proveedor";
            return "Propia";
        }
    }
}
