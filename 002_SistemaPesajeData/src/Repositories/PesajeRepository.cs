using Dapper;
using Microsoft.Data.SqlClient;
using SistemaPesaje.Application.Interfaces;
using SistemaPesaje.Application.Reports.Dtos;
using SistemaPesaje.Data.Sql;
using SistemaPesaje.Domain.Entities;

namespace SistemaPesaje.Data.Repositories;

public sealed partial class PesajeRepository : IPesajeRepository
{
    private readonly DbConnectionFactory _factory;

    public PesajeRepository(DbConnectionFactory factory) => _factory = factory;

    public async Task<string> ObtenerSiguienteLoteAsync(string prefijo)
    {
        prefijo = NormalizarPrefijo(prefijo, "LT");
        // The prefix is checked after normalization, so the limit applies to the value actually
        // used in the folio and the LIKE pattern.
        if (prefijo.Length > 15) throw new InvalidOperationException("El prefijo del lote no puede exceder 15 caracteres.");

        using var cn = _factory.Create();

        var pattern = prefijo + "%";

        // Tomar TODOS los folios existentes con este prefijo en Lotes (cabecera guardada)
        var folios = (await cn.QueryAsync<string>(@"SELECT FolioLote
              FROM dbo.Lotes
              WHERE FolioLote LIKE @Pattern",
            new { Pattern = pattern })).ToList();

        // También considerar borradores PENDIENTES (no guardados aún) para no repetir folio
        try
        {
            // Pending drafts are included so a folio already handed to an unsaved draft is not
            // issued again; only 'Pendiente' drafts count, so deleted or closed drafts free their
            // number.
            var borradores = await cn.QueryAsync<string>(@"SELECT FolioLote
                  FROM dbo.PesajeBorradorLote
                  WHERE FolioLote LIKE @Pattern
                    AND Estatus = 'Pendiente'",
                new { Pattern = pattern });
            // If the drafts table is missing, SQL error 208 (invalid object name) skips this step
            // and numbering falls back to saved lots alone.
            folios.AddRange(borradores);
        }
        catch (SqlException ex) when (ex.Number == 208) { /* tabla aún no existe: ignorar */ }

        // Every stored folio that starts with the prefix feeds the next consecutive, so two calls
        // made before either is saved can return the same folio.
        var siguiente = ObtenerSiguienteConsecutivo(folios, prefijo);
        // The number is zero-padded to at least five digits: prefix "LT" and highest consecutive
        // 41 give "LT00042"; beyond 99999 it simply grows wider.
        return $"{prefijo}{siguiente:00000}";
    }

    /// <summary>
    /// detalles is enumerated once per Sum and once more for CajaId, so a lazy sequence is
    /// evaluated six times.
    /// </summary>
    public async Task GuardarLoteAsync(string folioLote, string codigoProveedor, string tipoMango, int estacionId, IEnumerable<PesajeDetalle> detalles)
    {
        using var cn = _factory.Create();
        await cn.OpenAsync();
        using var tx = await cn.BeginTransactionAsync();

        // Only the lot header is written, with totals summed over every detail row; an empty
        // detail list stores zeros. The 'Estatus' value in the parameter object is not used
        // because the SQL hardcodes 'Activo'.
        await cn.ExecuteAsync(@"INSERT INTO dbo.Lotes (FolioLote, CodigoProveedor, TipoMango, EstacionId, PesoNetoKg, TaraKg, PesoBrutoKg, Cajas, TarimaKg, Estatus, CajaId)
              VALUES (@FolioLote, @CodigoProveedor, @TipoMango, @EstacionId, @PesoNetoKg, @TaraKg, @PesoBrutoKg, @Cajas, @TarimaKg, 'Activo', @CajaId);",
            new
            {
                FolioLote = folioLote,
                CodigoProveedor = codigoProveedor,
                TipoMango = tipoMango,
                EstacionId = estacionId,
                PesoNetoKg = detalles.Sum(x => x.PesoNetoKg),
                TaraKg = detalles.Sum(x => x.TaraKg),
                PesoBrutoKg = detalles.Sum(x => x.PesoBrutoKg),
                Cajas = detalles.Sum(x => x.Cajas),
                TarimaKg = detalles.Sum(x => x.TarimaKg),
                Estatus = "Activo",
                CajaId = detalles.FirstOrDefault()?.CajaId ?? 1
            },
            transaction: tx);

        await tx.CommitAsync();
    }

    public async Task GuardarBorradorAsync(string folioLote, string codigoProveedor, string tipoMango, int estacionId, string pallet, decimal pesoNetoKg, decimal taraKg, decimal pesoBrutoKg, int cajas, decimal tarimaKg, int cajaId, IEnumerable<PesajeDetalleCaja>? cajasDetalle = null)
    {
        using var cn = _factory.Create();
        // A draft is keyed by folio, station and pallet, with two NULL pallets treated as equal; a
        // repeat save updates the weights but keeps the original supplier, mango type and status.
        await cn.ExecuteAsync(@"MERGE dbo.PesajeBorradorLote AS t
USING (VALUES (@FolioLote, @CodigoProveedor, @TipoMango, @EstacionId, @Pallet, @PesoNetoKg, @TaraKg, @PesoBrutoKg, @Cajas, @TarimaKg, @CajaId, @CajasDetalle)) AS s
(FolioLote, CodigoProveedor, TipoMango, EstacionId, Pallet, PesoNetoKg, TaraKg, PesoBrutoKg, Cajas, TarimaKg, CajaId, CajasDetalle)
ON t.FolioLote = s.FolioLote AND t.EstacionId = s.EstacionId AND (t.Pallet = s.Pallet OR (t.Pallet IS NULL AND s.Pallet IS NULL))
WHEN MATCHED THEN UPDATE SET
    PesoNetoKg = s.PesoNetoKg, TaraKg = s.TaraKg, PesoBrutoKg = s.PesoBrutoKg, Cajas = s.Cajas, TarimaKg = s.TarimaKg, CajaId = s.CajaId, CajasDetalle = s.CajasDetalle, UpdatedAt = SYSUTCDATETIME()
WHEN NOT MATCHED THEN INSERT (FolioLote, CodigoProveedor, TipoMango, EstacionId, Pallet, PesoNetoKg, TaraKg, PesoBrutoKg, Cajas, TarimaKg, Estatus, CajaId, CajasDetalle)
VALUES (s.FolioLote, s.CodigoProveedor, s.TipoMango, s.EstacionId, s.Pallet, s.PesoNetoKg, s.TaraKg, s.PesoBrutoKg, s.Cajas, s.TarimaKg, 'Pendiente', s.CajaId, s.CajasDetalle);",
            new
            {
                FolioLote = folioLote,
                CodigoProveedor = codigoProveedor,
                TipoMango = tipoMango,
                EstacionId = estacionId,
                Pallet = pallet,
                PesoNetoKg = pesoNetoKg,
                TaraKg = taraKg,
                PesoBrutoKg = pesoBrutoKg,
                Cajas = cajas,
                TarimaKg = tarimaKg,
                CajaId = cajaId,
                CajasDetalle = cajasDetalle != null ? System.Text.Json.JsonSerializer.Serialize(cajasDetalle) : null
            });
    }

    /// <summary>
    /// When a station has several pending drafts, the most recently updated one is returned; null
    /// means the station has nothing pending.
    /// </summary>
    public async Task<PesajeBorradorDto?> ObtenerUltimoBorradorAsync(int estacionId)
    {
        using var cn = _factory.Create();
        var fila = await cn.QueryFirstOrDefaultAsync<PesajeBorradorDto>(@"SELECT FolioLote, CodigoProveedor, TipoMango, EstacionId, Pallet, PesoNetoKg, TaraKg, PesoBrutoKg, Cajas, TarimaKg, CajaId, CajasDetalle AS CajasJson
              FROM dbo.PesajeBorradorLote
              WHERE EstacionId = @EstacionId AND Estatus = 'Pendiente'
              ORDER BY UpdatedAt DESC;", new { EstacionId = estacionId });
        return fila;
    }

    /// <summary>
    /// Removes every draft row for the folio at this station, whatever its pallet or status.
    /// </summary>
    public async Task BorrarBorradorAsync(string folioLote, int estacionId)
    {
        using var cn = _factory.Create();
        await cn.ExecuteAsync(@"DELETE FROM dbo.PesajeBorradorLote WHERE FolioLote = @FolioLote AND EstacionId = @EstacionId;",
            new { FolioLote = folioLote, EstacionId = estacionId });
    }

    public async Task BorrarBorradorDetalleAsync(string folioLote, int estacionId, string? pallet)
    {
        using var cn = _factory.Create();
        // With '=' on Pallet, a null pallet matches no row, so drafts saved without a pallet are
        // not removed here.
        await cn.ExecuteAsync(@"DELETE FROM dbo.PesajeBorradorLote WHERE FolioLote = @FolioLote AND EstacionId = @EstacionId AND Pallet = @Pallet;",
            new { FolioLote = folioLote, EstacionId = estacionId, Pallet = pallet });
    }

    public async Task<PesajeTicketDto?> ObtenerTicketAsync(string folioLote)
    {
        const string sql = @"SELECT
    l.FolioLote             AS FolioLote,
    l.EstacionId             AS EstacionId,
    p.Codigo                 AS CodigoProveedor,
    p.Nombre                 AS ProveedorNombre,
    l.TipoMango              AS TipoMango,
    l.CajaId                 AS CajaId,
    cc.Nombre                AS Caja,
    l.Cajas                  AS Cajas,
    l.Estatus                AS Estatus,
    l.PesoBrutoKg            AS PesoBrutoKg,
    l.PesoNetoKg             AS PesoNetoKg,
    l.TaraKg                 AS TaraKg,
    l.FechaCreacion          AS FechaCreacion
FROM dbo.Lotes l
INNER JOIN dbo.Proveedores p  ON p.Codigo  = l.CodigoProveedor
LEFT  JOIN dbo.CajasConfig cc ON cc.CajaId = l.CajaId
WHERE l.FolioLote = @FolioLote;";

        using var cn = _factory.Create();
        // The INNER JOIN means a lot whose supplier code has no Proveedores row returns null, just
        // like an unknown folio; a missing box configuration only leaves Caja null.
        return await cn.QuerySingleOrDefaultAsync<PesajeTicketDto>(
            new CommandDefinition(sql, new { FolioLote = folioLote }));
    }

    public async Task<List<CausaBorradoDto>> ObtenerCausasBorradoAsync()
    {
        using var cn = _factory.Create();
        // The schema check runs before the query so the SELECT can rely on CausasBorrado being
        // present.
        await EnsureCausasBorradoSchemaAsync(cn);
        var sql = @"SELECT CausaId, Nombre
              FROM dbo.CausasBorrado
              WHERE Activa = 1
              ORDER BY Orden, Nombre;";
        var lista = await cn.QueryAsync<CausaBorradoDto>(sql);
        return lista.ToList();
    }

    public async Task InsertarSupLogAsync(string folioLote, int estacionId, string pallet, decimal pesoNetoKg, decimal taraKg, int cajas, int causaId, string usuario)
    {
        using var cn = _factory.Create();
        var sql = @"INSERT INTO dbo.SupLog (FolioLote, EstacionId, Pallet, PesoNetoKg, TaraKg, Cajas, CausaId, Usuario)
              VALUES (@FolioLote, @EstacionId, @Pallet, @PesoNetoKg, @TaraKg, @Cajas, @CausaId, @Usuario);";
        await cn.ExecuteAsync(sql, new { FolioLote = folioLote, EstacionId = estacionId, Pallet = pallet, PesoNetoKg = pesoNetoKg, TaraKg = taraKg, Cajas = cajas, CausaId = causaId, Usuario = usuario });
    }

    /// <summary>
    /// Reads a column from a Dapper dynamic row through its dictionary view, falling back to
    /// reflection for other objects; a missing, null or unreadable value gives "".
    /// </summary>
    private static string SafeStr(dynamic row, string name)
    {
        try
        {
            var d = (IDictionary<string, object?>)row;
            if (!d.TryGetValue(name, out var v) || v == null) return "";
            return v.ToString() ?? "";
        }
        catch
        {
            try { var v = row.GetType().GetProperty(name)?.GetValue(row, null); return v?.ToString() ?? ""; } catch { return ""; }
        }
    }

    /// <summary>
    /// Same lookup as SafeStr but converts to decimal; a missing, null or non-convertible value
    /// gives 0.
    /// </summary>
    private static decimal SafeDec(dynamic row, string name)
    {
        try
        {
            var d = (IDictionary<string, object?>)row;
            if (!d.TryGetValue(name, out var v) || v == null) return 0m;
            return Convert.ToDecimal(v);
        }
        catch
        {
            try { var v = row.GetType().GetProperty(name)?.GetValue(row, null); return v == null ? 0m : Convert.ToDecimal(v); } catch { return 0m; }
        }
    }
}
