/*
 * Helper members shared by the partial PesajeRepository read values out of query rows, coerce
 * loosely typed database values to int, merge per-box detail entries, build prefixed consecutive
 * numbers, and create or extend SQL Server tables. The row readers look up a column by name
 * case-insensitively in a dictionary view of the row first, then through a public property. The
 * schema methods check each table, column and index with OBJECT_ID, COL_LENGTH or sys.indexes
 * before changing it, so running them again changes nothing. EnsureCajaSchemaAsync runs its own
 * script first and then the two CajaInventarioHelper steps, all on the caller's connection and
 * optional transaction.
 */
using System.Linq.Expressions;
using Dapper;
using Microsoft.Data.SqlClient;
using SistemaPesaje.Application.Interfaces;
using SistemaPesaje.Domain.Entities;

namespace SistemaPesaje.Data.Repositories;

public sealed partial class PesajeRepository : IPesajeRepository
{
    /// <summary>
    /// Returns 0 when the column is not found or any step throws, so a stored 0 and a missing
    /// column look the same to the caller.
    /// </summary>
    private static int SafeInt(dynamic row, string name)
    {
        try
        {
            if (row is System.Collections.Generic.IDictionary<string, object> dict)
            {
                foreach (var kv in dict)
                {
                    if (string.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase))
                        return ToInt(kv.Value);
                }
            }

            // Reached when the row is not a dictionary or the dictionary has no matching key; the
            // property lookup ignores case here as well.
            var t = row.GetType();
            var p = t.GetProperty(
                name,
                System.Reflection.BindingFlags.IgnoreCase |
                System.Reflection.BindingFlags.Public |
                System.Reflection.BindingFlags.Instance);

            if (p is null) return 0;

            var raw = p.GetValue(row, null);
            return ToInt(raw);
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Unlike SafeInt this returns the raw value, including DBNull, and has no try/catch, so
    /// reflection errors reach the caller; its property fallback matches the name case-sensitively.
    /// </summary>
    private static object? GetDynamicValue(dynamic row, string name)
    {
        if (row == null) return null;

        if (row is System.Collections.Generic.IDictionary<string, object?> dict)
        {
            foreach (var kv in dict)
            {
                if (string.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase))
                    return kv.Value;
            }
        }

        var t = row.GetType();
        var p = t.GetProperty(name);
        if (p is null) return null;

        return p.GetValue(row, null);
    }

    /// <summary>
    /// Fractional numbers are truncated toward zero, so 12.9m gives 12 and -3.7 gives -3. A string
    /// is tried as an int, then as a decimal, so "7.5" gives 7 when the current culture reads the
    /// dot as a decimal point.
    /// </summary>
    private static int ToInt(object? value)
    {
        try
        {
            if (value is null || value == DBNull.Value) return 0;

            return value switch
            {
                int i => i,
                long l => Convert.ToInt32(l),
                short s => s,
                byte b => b,
                decimal d => Convert.ToInt32(decimal.Truncate(d)),
                double d => Convert.ToInt32(Math.Truncate(d)),
                float f => Convert.ToInt32(Math.Truncate(f)),
                string s when string.IsNullOrWhiteSpace(s) => 0,
                string s when int.TryParse(s, out var iv) => iv,
                string s when decimal.TryParse(s, out var dv) => Convert.ToInt32(decimal.Truncate(dv)),
                _ => Convert.ToInt32(value)
            };
        }
        catch
        {
            // Out-of-range or unconvertible values end here; for example, long 3000000000 makes
            // Convert.ToInt32 throw OverflowException, and the method returns 0.
            return 0;
        }
    }

    private static List<PesajeDetalleCaja> NormalizarCajasDetalle(PesajeDetalle detalle)
        => NormalizarCajasDetalle(detalle.CajaId, detalle.Cajas, detalle.CajasDetalle);

    /// <summary>
    /// Drops entries whose CajaId or Cantidad is not positive, merges duplicates by CajaId by
    /// summing their counts, and keeps the first description in each group. For example, (5,3),
    /// (5,2) and (7,0) become the single entry (5,5).
    /// </summary>
    private static List<PesajeDetalleCaja> NormalizarCajasDetalle(int cajaId, int cajas, IEnumerable<PesajeDetalleCaja>? cajasDetalle)
    {
        var lista = (cajasDetalle ?? Enumerable.Empty<PesajeDetalleCaja>())
            .Where(x => x.CajaId > 0 && x.Cantidad > 0)
            .GroupBy(x => x.CajaId)
            .Select(x => new PesajeDetalleCaja
            {
                CajaId = x.Key,
                Cantidad = x.Sum(y => Math.Max(0, y.Cantidad)),
                CajaDescripcion = x.FirstOrDefault()?.CajaDescripcion ?? ""
            })
            .ToList();

        // With no usable entries, the single CajaId/Cajas pair becomes the one entry: cajaId 4
        // with cajas 10 and a null list gives (4,10). If both are empty, the result is an empty
        // list, not null.
        if (lista.Count == 0 && cajaId > 0 && cajas > 0)
        {
            lista.Add(new PesajeDetalleCaja
            {
                CajaId = cajaId,
                Cantidad = cajas
            });
        }

        return lista;
    }

    /// <summary>
    /// Creates the table if it is absent, then adds any of the three later columns it lacks. Each
    /// NOT NULL column has a default so that it can be added to a table that already holds rows.
    /// The command runs with no transaction.
    /// </summary>
    private static Task EnsureCausasBorradoSchemaAsync(System.Data.IDbConnection cn)
    {
        const string sql = @"IF OBJECT_ID('dbo.CausasBorrado', 'U') IS NULL
BEGIN
    CREATE TABLE dbo.CausasBorrado
    (
        CausaId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        Nombre NVARCHAR(150) NOT NULL,
        Orden INT NOT NULL CONSTRAINT DF_CausasBorrado_Orden_Base DEFAULT (0),
        Activa BIT NOT NULL CONSTRAINT DF_CausasBorrado_Activa_Base DEFAULT (1),
        FechaRegistro DATETIME2 NOT NULL CONSTRAINT DF_CausasBorrado_FechaRegistro_Base DEFAULT (SYSDATETIME())
    );
END;

IF COL_LENGTH('dbo.CausasBorrado', 'Orden') IS NULL
BEGIN
    ALTER TABLE dbo.CausasBorrado
    ADD Orden INT NOT NULL CONSTRAINT DF_CausasBorrado_Orden_BaseAlt DEFAULT (0);
END;

IF COL_LENGTH('dbo.CausasBorrado', 'Activa') IS NULL
BEGIN
    ALTER TABLE dbo.CausasBorrado
    ADD Activa BIT NOT NULL CONSTRAINT DF_CausasBorrado_Activa_BaseAlt DEFAULT (1);
END;

IF COL_LENGTH('dbo.CausasBorrado', 'FechaRegistro') IS NULL
BEGIN
    ALTER TABLE dbo.CausasBorrado
    ADD FechaRegistro DATETIME2 NOT NULL CONSTRAINT DF_CausasBorrado_FechaRegistro_BaseAlt DEFAULT (SYSDATETIME());
END;";

        return cn.ExecuteAsync(new CommandDefinition(sql));
    }

    /// <summary>
    /// Trims the prefix, and a null or blank prefix falls back to predeterminado unchanged; for
    /// example, "  L- " becomes "L-".
    /// </summary>
    internal static string NormalizarPrefijo(string? prefijo, string predeterminado)
    {
        var valor = (prefijo ?? "").Trim();
        return string.IsNullOrWhiteSpace(valor) ? predeterminado : valor;
    }

    private static string NormalizarTipoMango(string? tipoMango)
        => (tipoMango ?? "").Trim();

    /// <summary>
    /// Only values that start with the prefix, compared case-insensitively, are counted, and only
    /// if what follows parses as an int. With prefix "L", the values "L001", "l007", "LX2" and "M9"
    /// give a maximum of 7, so the result is 8. An empty sequence gives 1.
    /// </summary>
    internal static int ObtenerSiguienteConsecutivo(IEnumerable<string> valores, string prefijo)
    {
        var maximo = 0;

        foreach (var valor in valores)
        {
            if (string.IsNullOrWhiteSpace(valor) || !valor.StartsWith(prefijo, StringComparison.OrdinalIgnoreCase))
                continue;

            var resto = valor[prefijo.Length..];
            if (int.TryParse(resto, out var numero) && numero > maximo)
                maximo = numero;
        }

        return maximo + 1;
    }

    /// <summary>
    /// Adds the nullable TipoMango column only to tables that already exist and lack it; it never
    /// creates Lotes or PesajeBorradorLote.
    /// </summary>
    private static async Task EnsureTipoMangoColumnsAsync(System.Data.Common.DbConnection cn, System.Data.IDbTransaction? tx = null)
    {
        const string sql = @"IF OBJECT_ID('dbo.Lotes', 'U') IS NOT NULL
   AND COL_LENGTH('dbo.Lotes', 'TipoMango') IS NULL
BEGIN
    ALTER TABLE dbo.Lotes
    ADD TipoMango NVARCHAR(100) NULL;
END;

IF OBJECT_ID('dbo.PesajeBorradorLote', 'U') IS NOT NULL
   AND COL_LENGTH('dbo.PesajeBorradorLote', 'TipoMango') IS NULL
BEGIN
    ALTER TABLE dbo.PesajeBorradorLote
    ADD TipoMango NVARCHAR(100) NULL;
END;";

        await cn.ExecuteAsync(new CommandDefinition(sql, transaction: tx));
    }

    /// <summary>
    /// Creates the box tables and their indexes when they are missing. It adds TamanoKg and
    /// CategoriaCaja (default 'Propia') to Taras, and a nullable CajaId to the detail tables when
    /// those tables exist. COL_LENGTH returns bytes, so the TipoMovimiento check against 80 finds
    /// columns narrower than NVARCHAR(40) and widens them to 40 characters.
    /// </summary>
    private static async Task EnsureCajaSchemaAsync(System.Data.Common.DbConnection cn, System.Data.IDbTransaction? tx = null)
    {
        const string sql = @"IF OBJECT_ID('dbo.Taras', 'U') IS NULL
BEGIN
    CREATE TABLE dbo.Taras
    (
        TaraId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        TipoTara NVARCHAR(20) NOT NULL,
        Nombre NVARCHAR(100) NOT NULL,
        PesoKg DECIMAL(10,3) NOT NULL,
        Activa BIT NOT NULL CONSTRAINT DF_Taras_Activa_Pesaje DEFAULT (1),
        FechaRegistro DATETIME2 NOT NULL CONSTRAINT DF_Taras_FechaRegistro_Pesaje DEFAULT (SYSDATETIME())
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
    ADD CategoriaCaja NVARCHAR(20) NOT NULL CONSTRAINT DF_Taras_CategoriaCaja_Pesaje DEFAULT ('Propia');
END;

IF OBJECT_ID('dbo.CajaMovimientos', 'U') IS NULL
BEGIN
    CREATE TABLE dbo.CajaMovimientos
    (
        MovimientoId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        FechaMovimiento DATETIME2 NOT NULL CONSTRAINT DF_CajaMovimientos_Fecha_Pesaje DEFAULT (SYSDATETIME()),
        CodigoProveedor NVARCHAR(30) NOT NULL,
        CajaId INT NOT NULL,
        TipoMovimiento NVARCHAR(40) NOT NULL,
        Cantidad INT NOT NULL,
        FolioLote NVARCHAR(20) NULL,
        EstacionId INT NULL,
        Observaciones NVARCHAR(200) NULL
    );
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
END;

IF COL_LENGTH('dbo.CajaMovimientos', 'TipoMovimiento') IS NOT NULL
   AND COL_LENGTH('dbo.CajaMovimientos', 'TipoMovimiento') < 80
BEGIN
    ALTER TABLE dbo.CajaMovimientos
    ALTER COLUMN TipoMovimiento NVARCHAR(40) NOT NULL;
END;

IF OBJECT_ID('dbo.PesajeDetalle', 'U') IS NOT NULL
   AND COL_LENGTH('dbo.PesajeDetalle', 'CajaId') IS NULL
BEGIN
    ALTER TABLE dbo.PesajeDetalle
    ADD CajaId INT NULL;
END;

IF OBJECT_ID('dbo.PesajeBorradorDetalle', 'U') IS NOT NULL
   AND COL_LENGTH('dbo.PesajeBorradorDetalle', 'CajaId') IS NULL
BEGIN
    ALTER TABLE dbo.PesajeBorradorDetalle
    ADD CajaId INT NULL;
END;

IF OBJECT_ID('dbo.PesajeDetalleCajas', 'U') IS NULL
BEGIN
    CREATE TABLE dbo.PesajeDetalleCajas
    (
        PesajeDetalleCajaId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        FolioLote NVARCHAR(20) NOT NULL,
        Pallet NVARCHAR(20) NOT NULL,
        CajaId INT NOT NULL,
        Cantidad INT NOT NULL,
        FechaRegistro DATETIME2 NOT NULL CONSTRAINT DF_PesajeDetalleCajas_Fecha DEFAULT (SYSDATETIME())
    );
END;

IF NOT EXISTS (
    SELECT 1
    FROM sys.indexes
    WHERE name = 'IX_PesajeDetalleCajas_LotePallet'
      AND object_id = OBJECT_ID('dbo.PesajeDetalleCajas')
)
BEGIN
    CREATE INDEX IX_PesajeDetalleCajas_LotePallet
    ON dbo.PesajeDetalleCajas(FolioLote, Pallet, CajaId);
END;

IF OBJECT_ID('dbo.PesajeBorradorDetalleCajas', 'U') IS NULL
BEGIN
    CREATE TABLE dbo.PesajeBorradorDetalleCajas
    (
        BorradorDetalleCajaId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
        BorradorId INT NOT NULL,
        Pallet NVARCHAR(20) NOT NULL,
        CajaId INT NOT NULL,
        Cantidad INT NOT NULL,
        FechaRegistro DATETIME2 NOT NULL CONSTRAINT DF_PesajeBorradorDetalleCajas_Fecha DEFAULT (SYSDATETIME())
    );
END;

IF NOT EXISTS (
    SELECT 1
    FROM sys.indexes
    WHERE name = 'IX_PesajeBorradorDetalleCajas_BorradorPallet'
      AND object_id = OBJECT_ID('dbo.PesajeBorradorDetalleCajas')
)
BEGIN
    CREATE INDEX IX_PesajeBorradorDetalleCajas_BorradorPallet
    ON dbo.PesajeBorradorDetalleCajas(BorradorId, Pallet, CajaId);
END;";

        // The order of these three awaits is kept: this script first, then the
        // CajaInventarioHelper schema step, then its rebuild step, all on the same connection and
        // transaction.
        await cn.ExecuteAsync(new CommandDefinition(sql, transaction: tx));
        await CajaInventarioHelper.EnsureSchemaAsync(cn, tx);
        await CajaInventarioHelper.RebuildIfEmptyAsync(cn, tx);
    }
}
