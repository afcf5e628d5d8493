/*
 * Keeps a count of where reusable crates are, in SQL Server tables it creates itself, and keeps
 * that count in step with crate movements. Crates of category Propia are split into three counts:
 * warehouse stock, crates out with suppliers (also broken down per supplier code) and crates out
 * with customers. Crates of category Proveedor only count warehouse stock. Each Registrar method
 * makes sure the crate's row exists, reads its category and current counts, changes them in memory
 * and writes them back through GuardarInventarioAsync, all on the caller's transaction.
 * RebuildIfEmptyAsync refills both tables from the full movement history when the inventory table
 * is empty. EnsureSchemaAsync has to run before the rest, since every other method reads or writes
 * those tables.
 */
using Dapper;
using System.Data;

namespace SistemaPesaje.Data.Repositories;

internal static class CajaInventarioHelper
{
    /// <summary>
    /// Working copy of one CajaInventario row. Dapper maps the selected columns onto it by name,
    /// and the Registrar methods change it before it is saved.
    /// </summary>
    private sealed class CajaInventarioState
    {
        public int CajaId { get; set; }
        public int StockBodega { get; set; }
        public int CantidadConProveedor { get; set; }
        public int CantidadConCliente { get; set; }
        public int InventarioTotal { get; set; }
    }

    /// <summary>
    /// One crate from the Taras catalog; the query has already turned a null or empty CategoriaCaja
    /// into Propia.
    /// </summary>
    private sealed class CajaCatalogoState
    {
        public int CajaId { get; set; }
        public string CategoriaCaja { get; set; } = "Propia";
    }

    /// <summary>
    /// One CajaMovimientos row as read for the replay in RebuildIfEmptyAsync.
    /// </summary>
    private sealed class CajaMovimientoState
    {
        public int MovimientoId { get; set; }
        public string CodigoProveedor { get; set; } = "";
        public int CajaId { get; set; }
        public string TipoMovimiento { get; set; } = "";
        public int Cantidad { get; set; }
    }

    private const string TipoCaja = "Caja";
    private const string CategoriaPropia = "Propia";
    /// <summary>
    /// Supplier code that marks an opening-stock movement. In the replay it adds to the stock and
    /// total of a Propia crate whatever the movement type, and it is compared trimmed and ignoring
    /// case.
    /// </summary>
    private const string CodigoStockInicial = "STOCK-INICIAL";

    /// <summary>
    /// Each step checks for its table or column first, so repeated calls change nothing once the
    /// schema exists.
    /// </summary>
    public static async Task EnsureSchemaAsync(IDbConnection cn, IDbTransaction? tx = null)
    {
        // The ALTER step adds CantidadConCliente to a table that lacks it; because the column is
        // NOT NULL with a default, existing rows get 0. CajaInventarioProveedor is keyed by crate
        // and supplier code, so each pair has at most one balance row.
        await cn.ExecuteAsync("""
            IF OBJECT_ID('dbo.CajaInventario', 'U') IS NULL
            BEGIN
                CREATE TABLE dbo.CajaInventario
                (
                    CajaId INT NOT NULL PRIMARY KEY,
                    StockBodega INT NOT NULL CONSTRAINT DF_CajaInventario_StockBodega DEFAULT (0),
                    CantidadConProveedor INT NOT NULL CONSTRAINT DF_CajaInventario_CantidadConProveedor DEFAULT (0),
                    CantidadConCliente INT NOT NULL CONSTRAINT DF_CajaInventario_CantidadConCliente DEFAULT (0),
                    InventarioTotal INT NOT NULL CONSTRAINT DF_CajaInventario_InventarioTotal DEFAULT (0),
                    FechaActualizacion DATETIME2 NOT NULL CONSTRAINT DF_CajaInventario_FechaActualizacion DEFAULT (SYSDATETIME())
                );
            END;

            IF COL_LENGTH('dbo.CajaInventario', 'CantidadConCliente') IS NULL
            BEGIN
                ALTER TABLE dbo.CajaInventario
                ADD CantidadConCliente INT NOT NULL CONSTRAINT DF_CajaInventario_CantidadConCliente_Alter DEFAULT (0);
            END;

            IF OBJECT_ID('dbo.CajaInventarioProveedor', 'U') IS NULL
            BEGIN
                CREATE TABLE dbo.CajaInventarioProveedor
                (
                    CajaId INT NOT NULL,
                    CodigoProveedor NVARCHAR(30) NOT NULL,
                    CantidadConProveedor INT NOT NULL CONSTRAINT DF_CajaInventarioProveedor_Cantidad DEFAULT (0),
                    FechaActualizacion DATETIME2 NOT NULL CONSTRAINT DF_CajaInventarioProveedor_FechaActualizacion DEFAULT (SYSDATETIME()),
                    CONSTRAINT PK_CajaInventarioProveedor PRIMARY KEY (CajaId, CodigoProveedor)
                );
            END;
            """, transaction: tx);
    }

    /// <summary>
    /// Returns at once if CajaInventario has any row. Otherwise it replays every movement in
    /// memory, ordered by date and then by MovimientoId to break ties, and replaces both inventory
    /// tables with the result.
    /// </summary>
    public static async Task RebuildIfEmptyAsync(IDbConnection cn, IDbTransaction? tx = null)
    {
        var hasInventory = await cn.ExecuteScalarAsync<int>("SELECT COUNT(1) FROM dbo.CajaInventario;", transaction: tx) > 0;
        if (hasInventory) return;

        // Only Taras rows of type Caja count as crates; movements for any other CajaId are skipped
        // in the loop.
        var cajas = (await cn.QueryAsync<CajaCatalogoState>("""
            SELECT
                TaraId AS CajaId,
                COALESCE(NULLIF(CategoriaCaja, ''), @CategoriaPropia) AS CategoriaCaja
            FROM dbo.Taras
            WHERE TipoTara = @TipoCaja;
            """, new { TipoCaja, CategoriaPropia }, transaction: tx)).ToDictionary(x => x.CajaId);

        var movimientos = (await cn.QueryAsync<CajaMovimientoState>("""
            SELECT MovimientoId, CodigoProveedor, CajaId, TipoMovimiento, Cantidad
            FROM dbo.CajaMovimientos
            ORDER BY FechaMovimiento, MovimientoId;
            """, transaction: tx)).ToList();

        // Every catalog crate gets a state, so crates with no movements are still written back as
        // rows of zeros.
        var inventario = cajas.Values.ToDictionary(
            x => x.CajaId,
            x => new CajaInventarioState { CajaId = x.CajaId });

        // In-memory counterpart of CajaInventarioProveedor during the replay, keyed by crate and
        // trimmed supplier code. SumarProveedor and RestarProveedor keep only positive balances in
        // it.
        var porProveedor = new Dictionary<(int CajaId, string Codigo), int>();

        foreach (var mov in movimientos)
        {
            if (!cajas.TryGetValue(mov.CajaId, out var caja)) continue;

            var categoria = NormalizarCategoria(caja.CategoriaCaja);
            // Negative quantities count as zero, so no movement can push a count the wrong way.
            var cantidad = Math.Max(0, mov.Cantidad);
            // Trimmed, and null made empty, so padded codes land on the same per-supplier key.
            var proveedor = (mov.CodigoProveedor ?? "").Trim();
            var state = inventario[mov.CajaId];

            if (categoria == CategoriaPropia)
            {
                if (string.Equals(proveedor, CodigoStockInicial, StringComparison.OrdinalIgnoreCase))
                {
                    state.StockBodega += cantidad;
                    state.InventarioTotal += cantidad;
                    continue;
                }

                switch (mov.TipoMovimiento)
                {
                    // Crates sent to a supplier move from stock to the supplier count, leaving the
                    // total unchanged. Stock is floored at 0 here, where
                    // RegistrarSalidaEntregaAsync would throw instead.
                    case "SalidaEntrega":
                        state.StockBodega = Math.Max(0, state.StockBodega - cantidad);
                        state.CantidadConProveedor += cantidad;
                        SumarProveedor(porProveedor, mov.CajaId, proveedor, cantidad);
                        break;
                    case "EntradaReciba":
                        state.StockBodega += cantidad;
                        // Only what this supplier still owes is taken off the supplier count, and
                        // anything beyond it raises the total. Example: the supplier holds 10 and
                        // 12 come back, so the supplier count drops by 10, stock rises by 12 and
                        // the total rises by 2.
                        var porRecibir = RestarProveedor(porProveedor, mov.CajaId, proveedor, cantidad);
                        state.CantidadConProveedor = Math.Max(0, state.CantidadConProveedor - porRecibir);
                        if (cantidad > porRecibir) state.InventarioTotal += cantidad - porRecibir;
                        break;
                    // Shipped to a customer: stock moves to the customer count and the total is
                    // unchanged.
                    case "SalidaEmbarque":
                        state.StockBodega = Math.Max(0, state.StockBodega - cantidad);
                        state.CantidadConCliente += cantidad;
                        break;
                    case "EntradaRetornoCliente":
                        state.StockBodega += cantidad;
                        // Customers are not tracked one by one, so returns are matched against the
                        // crate's overall customer count. Example: with 5 at customers and 8
                        // returned, the customer count becomes 0, stock rises by 8 and the total
                        // by 3.
                        var devueltoCliente = Math.Min(state.CantidadConCliente, cantidad);
                        state.CantidadConCliente = Math.Max(0, state.CantidadConCliente - devueltoCliente);
                        if (cantidad > devueltoCliente) state.InventarioTotal += cantidad - devueltoCliente;
                        break;
                }
                // A movement type not listed above changes nothing for a Propia crate.
                continue;
            }

            // Grower-category crates are not tracked while away: SalidaEntrega removes them from
            // stock and total here in the replay, as RegistrarSalidaEntregaAsync does.
            switch (mov.TipoMovimiento)
            {
                // Entries raise stock and total by the full quantity, since there is no
                // outstanding balance to match them against.
                case "EntradaReciba":
                case "EntradaRetornoCliente":
                    state.StockBodega += cantidad;
                    state.InventarioTotal += cantidad;
                    break;
                case "SalidaEntrega":
                case "SalidaEmbarque":
                    // Total is floored at 0 like stock, so an exit larger than what was recorded
                    // leaves zero rather than a negative count.
                    state.StockBodega = Math.Max(0, state.StockBodega - cantidad);
                    state.InventarioTotal = Math.Max(0, state.InventarioTotal - cantidad);
                    break;
            }
        }

        // Supplier balances are cleared first, then the main table, and both are refilled from the
        // replay on tx. When a transaction is passed, its owner can roll back a failure part way
        // through.
        await cn.ExecuteAsync("DELETE FROM dbo.CajaInventarioProveedor;", transaction: tx);
        await cn.ExecuteAsync("DELETE FROM dbo.CajaInventario;", transaction: tx);

        foreach (var state in inventario.Values)
        {
            // The accumulated InventarioTotal is written as it stands, not recomputed from the
            // three counts as GuardarInventarioAsync does.
            await cn.ExecuteAsync("""
                INSERT INTO dbo.CajaInventario (CajaId, StockBodega, CantidadConProveedor, CantidadConCliente, InventarioTotal)
                VALUES (@CajaId, @StockBodega, @CantidadConProveedor, @CantidadConCliente, @InventarioTotal);
                """, new
            {
                state.CajaId,
                StockBodega = Math.Max(0, state.StockBodega),
                CantidadConProveedor = Math.Max(0, state.CantidadConProveedor),
                CantidadConCliente = Math.Max(0, state.CantidadConCliente),
                InventarioTotal = Math.Max(0, state.InventarioTotal),
            }, transaction: tx);
        }

        // Only positive balances are written, so a supplier whose crates all came back has no row,
        // matching what AjustarProveedorAsync leaves behind.
        foreach (var item in porProveedor.Where(x => x.Value > 0))
        {
            await cn.ExecuteAsync("""
                INSERT INTO dbo.CajaInventarioProveedor (CajaId, CodigoProveedor, CantidadConProveedor)
                VALUES (@CajaId, @CodigoProveedor, @CantidadConProveedor);
                """, new
            {
                item.Key.CajaId,
                CodigoProveedor = item.Key.Codigo,
                CantidadConProveedor = item.Value,
            }, transaction: tx);
        }
    }

    /// <summary>
    /// Throws InvalidOperationException before changing any count when warehouse stock is below
    /// cantidad. The zero row EnsureRowAsync may have just added stays unless the caller rolls tx
    /// back.
    /// </summary>
    public static async Task RegistrarSalidaEntregaAsync(
        IDbConnection cn,
        IDbTransaction tx,
        int cajaId,
        string codigoProveedor,
        int cantidad)
    {
        // EnsureRowAsync must come before ObtenerInventarioAsync, whose QuerySingleAsync throws
        // when the crate has no row.
        await EnsureRowAsync(cn, tx, cajaId);
        var categoria = await ObtenerCategoriaAsync(cn, tx, cajaId);
        var state = await ObtenerInventarioAsync(cn, tx, cajaId);

        if (categoria == CategoriaPropia)
        {
            if (state.StockBodega < cantidad)
                throw new InvalidOperationException($"No hay suficientes cajas en stock. Disponible actual: {state.StockBodega}.");

            state.StockBodega -= cantidad;
            // Propia crates stay in the total; they only move from stock to the supplier count.
            state.CantidadConProveedor += cantidad;
        }
        else
        {
            if (state.StockBodega < cantidad)
                throw new InvalidOperationException($"No hay suficientes cajas en stock. Disponible actual: {state.StockBodega}.");

            state.StockBodega -= cantidad;
            state.InventarioTotal = Math.Max(0, state.InventarioTotal - cantidad);
        }

        await GuardarInventarioAsync(cn, tx, state, categoria);
        // The per-supplier balance is raised only for Propia crates with a non-blank code. With a
        // blank code the crate's supplier count still rises, but no supplier row records it.
        if (categoria == CategoriaPropia && !string.IsNullOrWhiteSpace(codigoProveedor))
            await AjustarProveedorAsync(cn, tx, cajaId, codigoProveedor, cantidad);
    }

    /// <summary>
    /// No stock check is needed here, since this movement only raises stock.
    /// </summary>
    public static async Task RegistrarEntradaRecibaAsync(
        IDbConnection cn,
        IDbTransaction tx,
        int cajaId,
        string codigoProveedor,
        int cantidad)
    {
        await EnsureRowAsync(cn, tx, cajaId);
        var categoria = await ObtenerCategoriaAsync(cn, tx, cajaId);
        var state = await ObtenerInventarioAsync(cn, tx, cajaId);

        if (categoria == CategoriaPropia)
        {
            state.StockBodega += cantidad;
            // AjustarProveedorAsync returns how many of these crates the supplier actually owed.
            // Example: the supplier owes 4 and 6 arrive, so its row drops to 0 and is deleted, 4
            // is returned, the supplier count falls by 4 and the other 2 raise the total. A blank
            // code returns 0, so all 6 count as extra.
            var recibidoDeProveedor = await AjustarProveedorAsync(cn, tx, cajaId, codigoProveedor, -cantidad);
            state.CantidadConProveedor = Math.Max(0, state.CantidadConProveedor - recibidoDeProveedor);
            if (cantidad > recibidoDeProveedor)
                state.InventarioTotal += (cantidad - recibidoDeProveedor);
        }
        else
        {
            state.StockBodega += cantidad;
            state.InventarioTotal += cantidad;
        }

        await GuardarInventarioAsync(cn, tx, state, categoria);
    }

    /// <summary>
    /// Like SalidaEntrega, this throws when stock is below cantidad, for either category.
    /// </summary>
    public static async Task RegistrarSalidaEmbarqueAsync(
        IDbConnection cn,
        IDbTransaction tx,
        int cajaId,
        int cantidad)
    {
        await EnsureRowAsync(cn, tx, cajaId);
        var categoria = await ObtenerCategoriaAsync(cn, tx, cajaId);
        var state = await ObtenerInventarioAsync(cn, tx, cajaId);

        if (state.StockBodega < cantidad)
            throw new InvalidOperationException($"No hay suficientes cajas en stock. Disponible actual: {state.StockBodega}.");

        state.StockBodega -= cantidad;
        if (categoria == CategoriaPropia)
            state.CantidadConCliente += cantidad;
        else
            state.InventarioTotal = Math.Max(0, state.InventarioTotal - cantidad);

        await GuardarInventarioAsync(cn, tx, state, categoria);
    }

    /// <summary>
    /// Uses the same rule as the EntradaRetornoCliente case of the replay: returns are matched only
    /// up to the outstanding customer count, and any excess raises the total.
    /// </summary>
    public static async Task RegistrarEntradaRetornoClienteAsync(
        IDbConnection cn,
        IDbTransaction tx,
        int cajaId,
        int cantidad)
    {
        await EnsureRowAsync(cn, tx, cajaId);
        var categoria = await ObtenerCategoriaAsync(cn, tx, cajaId);
        var state = await ObtenerInventarioAsync(cn, tx, cajaId);

        state.StockBodega += cantidad;
        if (categoria == CategoriaPropia)
        {
            var devueltoCliente = Math.Min(state.CantidadConCliente, cantidad);
            state.CantidadConCliente = Math.Max(0, state.CantidadConCliente - devueltoCliente);
            if (cantidad > devueltoCliente)
                state.InventarioTotal += (cantidad - devueltoCliente);
        }
        else
        {
            state.InventarioTotal += cantidad;
        }

        await GuardarInventarioAsync(cn, tx, state, categoria);
    }

    /// <summary>
    /// A crate missing from Taras makes ExecuteScalarAsync return null, and NormalizarCategoria
    /// turns that into Propia, as it does any value other than Proveedor.
    /// </summary>
    private static async Task<string> ObtenerCategoriaAsync(IDbConnection cn, IDbTransaction tx, int cajaId)
    {
        var categoria = await cn.ExecuteScalarAsync<string?>("""
            SELECT COALESCE(NULLIF(CategoriaCaja, ''), @CategoriaPropia)
            FROM dbo.Taras
            WHERE TaraId = @CajaId;
            """, new { CajaId = cajaId, CategoriaPropia }, transaction: tx);

        return NormalizarCategoria(categoria);
    }

    /// <summary>
    /// Inserts a row of zeros only when the crate has none; an existing row is left untouched.
    /// </summary>
    private static async Task EnsureRowAsync(IDbConnection cn, IDbTransaction tx, int cajaId)
    {
        await cn.ExecuteAsync("""
            IF NOT EXISTS (SELECT 1 FROM dbo.CajaInventario WHERE CajaId = @CajaId)
            BEGIN
                INSERT INTO dbo.CajaInventario (CajaId, StockBodega, CantidadConProveedor, CantidadConCliente, InventarioTotal)
                VALUES (@CajaId, 0, 0, 0, 0);
            END;
            """, new { CajaId = cajaId }, transaction: tx);
    }

    private static async Task<CajaInventarioState> ObtenerInventarioAsync(IDbConnection cn, IDbTransaction tx, int cajaId)
    {
        return await cn.QuerySingleAsync<CajaInventarioState>("""
            SELECT CajaId, StockBodega, CantidadConProveedor, CantidadConCliente, InventarioTotal
            FROM dbo.CajaInventario
            WHERE CajaId = @CajaId;
            """, new { CajaId = cajaId }, transaction: tx);
    }

    /// <summary>
    /// The InventarioTotal held in state is not written; the stored total is recomputed as stock
    /// plus supplier plus customer counts for Propia, and stock alone otherwise. Example: a Propia
    /// crate with 7, 3 and 2 gets a total of 12. Every count is floored at 0 and FechaActualizacion
    /// is stamped.
    /// </summary>
    private static async Task GuardarInventarioAsync(IDbConnection cn, IDbTransaction tx, CajaInventarioState state, string categoria)
    {
        var total = categoria == CategoriaPropia
            ? Math.Max(0, state.StockBodega) + Math.Max(0, state.CantidadConProveedor) + Math.Max(0, state.CantidadConCliente)
            : Math.Max(0, state.StockBodega);

        await cn.ExecuteAsync("""
            UPDATE dbo.CajaInventario
            SET StockBodega = @StockBodega,
                CantidadConProveedor = @CantidadConProveedor,
                CantidadConCliente = @CantidadConCliente,
                InventarioTotal = @InventarioTotal,
                FechaActualizacion = SYSDATETIME()
            WHERE CajaId = @CajaId;
            """, new
        {
            state.CajaId,
            StockBodega = Math.Max(0, state.StockBodega),
            CantidadConProveedor = Math.Max(0, state.CantidadConProveedor),
            CantidadConCliente = Math.Max(0, state.CantidadConCliente),
            InventarioTotal = total,
        }, transaction: tx);
    }

    /// <summary>
    /// Adds delta to the balance of one crate and supplier code, creating the row at 0 when missing
    /// and deleting it when the result is 0; the balance never goes below 0. It returns delta when
    /// adding, and for a removal only the part the supplier held: a balance of 4 with delta -6
    /// returns 4. A blank code changes nothing and returns 0.
    /// </summary>
    private static async Task<int> AjustarProveedorAsync(
        IDbConnection cn,
        IDbTransaction tx,
        int cajaId,
        string codigoProveedor,
        int delta)
    {
        var codigo = (codigoProveedor ?? "").Trim();
        if (string.IsNullOrWhiteSpace(codigo)) return 0;

        await cn.ExecuteAsync("""
            IF NOT EXISTS (SELECT 1 FROM dbo.CajaInventarioProveedor WHERE CajaId = @CajaId AND CodigoProveedor = @CodigoProveedor)
            BEGIN
                INSERT INTO dbo.CajaInventarioProveedor (CajaId, CodigoProveedor, CantidadConProveedor)
                VALUES (@CajaId, @CodigoProveedor, 0);
            END;
            """, new { CajaId = cajaId, CodigoProveedor = codigo }, transaction: tx);

        var actual = await cn.ExecuteScalarAsync<int>("""
            SELECT CantidadConProveedor
            FROM dbo.CajaInventarioProveedor
            WHERE CajaId = @CajaId
              AND CodigoProveedor = @CodigoProveedor;
            """, new { CajaId = cajaId, CodigoProveedor = codigo }, transaction: tx);

        var nuevo = Math.Max(0, actual + delta);
        await cn.ExecuteAsync("""
            UPDATE dbo.CajaInventarioProveedor
            SET CantidadConProveedor = @CantidadConProveedor,
                FechaActualizacion = SYSDATETIME()
            WHERE CajaId = @CajaId
              AND CodigoProveedor = @CodigoProveedor;
            """, new { CajaId = cajaId, CodigoProveedor = codigo, CantidadConProveedor = nuevo }, transaction: tx);

        if (nuevo == 0)
        {
            await cn.ExecuteAsync("""
                DELETE FROM dbo.CajaInventarioProveedor
                WHERE CajaId = @CajaId
                  AND CodigoProveedor = @CodigoProveedor
                  AND CantidadConProveedor = 0;
                """, new { CajaId = cajaId, CodigoProveedor = codigo }, transaction: tx);
        }

        return delta < 0 ? Math.Min(actual, Math.Abs(delta)) : delta;
    }

    /// <summary>
    /// In-memory counterpart of a positive AjustarProveedorAsync call for the replay. Blank codes
    /// and non-positive amounts are ignored.
    /// </summary>
    private static void SumarProveedor(
        Dictionary<(int CajaId, string Codigo), int> store,
        int cajaId,
        string codigoProveedor,
        int cantidad)
    {
        var codigo = (codigoProveedor ?? "").Trim();
        if (string.IsNullOrWhiteSpace(codigo) || cantidad <= 0) return;

        var key = (cajaId, codigo);
        store[key] = store.TryGetValue(key, out var actual) ? actual + cantidad : cantidad;
    }

    /// <summary>
    /// In-memory counterpart of a negative AjustarProveedorAsync call. It removes at most the
    /// stored balance, drops the key at zero and returns what it removed. Example: a balance of 3
    /// with cantidad 5 returns 3 and removes the key.
    /// </summary>
    private static int RestarProveedor(
        Dictionary<(int CajaId, string Codigo), int> store,
        int cajaId,
        string codigoProveedor,
        int cantidad)
    {
        var codigo = (codigoProveedor ?? "").Trim();
        if (string.IsNullOrWhiteSpace(codigo) || cantidad <= 0) return 0;

        var key = (cajaId, codigo);
        if (!store.TryGetValue(key, out var actual) || actual <= 0) return 0;

        var aplicado = Math.Min(actual, cantidad);
        var nuevo = actual - aplicado;
        if (nuevo <= 0) store.Remove(key);
        else store[key] = nuevo;
        return aplicado;
    }

    /// <summary>
    /// Any value other than Proveedor, compared trimmed and ignoring case, maps to Propia,
    /// including null or blank, so the comparisons elsewhere only ever see these two strings.
    /// </summary>
    private static string NormalizarCategoria(string? categoria)
        => string.Equals((categoria ?? "").Trim(), "Proveedor", StringComparison.OrdinalIgnoreCase)
            ? "Proveedor"
            : CategoriaPropia;
}
