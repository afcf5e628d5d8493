/*
 * Reads and writes weighing lots in SQL Server through Dapper. It issues the next lot folio by
 * looking at saved lots and pending drafts, and forwards save, draft, delete and ticket calls to
 * other members of this partial class. It also lists the active deletion causes and appends rows
 * to the supervisor log. Each public method opens its own connection from the factory and disposes
 * it on return, so no connection is shared between calls. SafeStr and SafeDec read columns from
 * dynamic rows without throwing.
 */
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
        // The check runs after normalization, so it applies to the final prefix; with five padded
        // digits, a 15-character prefix gives a 20-character folio.
        if (prefijo.Length > 15) throw new InvalidOperationException("El prefijo del lote no puede exceder 15 caracteres.");

        using var cn = _factory.Create();

        // Matches every folio that starts with the prefix, for example "LT" matches "LT00041".
        var pattern = prefijo + "%";

        // Tomar TODOS los folios existentes con este prefijo en Lotes (cabecera guardada)
        var folios = (await cn.QueryAsync<string>(@"SELECT FolioLote
              FROM dbo.Lotes
              WHERE FolioLote LIKE @Pattern",
            new { Pattern = pattern })).ToList();

        // También considerar borradores PENDIENTES (no guardados aún) para no repetir folio
        try
        {
            var borradores = await cn.QueryAsync<string>(@"SELECT FolioLote
                  FROM dbo.PesajeBorradorLote
                  WHERE FolioLote LIKE @Pattern
                    AND Estatus = 'Pendiente'",
                new { Pattern = pattern });
            folios.AddRange(borradores);
        }
        catch (SqlException ex) when (ex.Number == 208) { /* tabla aún no existe: ignorar */ }

        var siguiente = ObtenerSiguienteConsecutivo(folios, prefijo);
        // The number is zero-padded to at least five digits, so 42 with prefix LT gives "LT00042";
        // a value above 99999 prints with all its digits.
        return $"{prefijo}{siguiente:00000}";
    }

    /// <summary>
    /// Final save of the lot: the fuller RegistrarPesajeAsync (note its estacionId, tipoMango
    /// order) writes lot, pallets, kardex and received boxes in one transaction.
    /// </summary>
    public Task GuardarLoteAsync(string folioLote, string codigoProveedor, string tipoMango, int estacionId, IEnumerable<PesajeDetalle> detalles)
        => RegistrarPesajeAsync(folioLote, codigoProveedor, estacionId, tipoMango, detalles);

    /// <summary>
    /// The arguments are reordered when forwarded: estacionId moves ahead of tipoMango.
    /// </summary>
    public Task GuardarBorradorAsync(string folioLote, string codigoProveedor, string tipoMango, int estacionId, string pallet, decimal pesoNetoKg, decimal taraKg, decimal pesoBrutoKg, int cajas, decimal tarimaKg, int cajaId, IEnumerable<PesajeDetalleCaja>? cajasDetalle = null)
        => SaveDraftDetailsAsync(folioLote, codigoProveedor, estacionId, tipoMango, pallet, pesoNetoKg, taraKg, pesoBrutoKg, cajas, tarimaKg, cajaId, cajasDetalle);

    public Task<PesajeBorradorDto?> ObtenerUltimoBorradorAsync(int estacionId)
        => GetUltimoBorradorPorEstacionAsync(estacionId);

    public Task BorrarBorradorDetalleAsync(string folioLote, int estacionId, string pallet)
        => BorrarBorradoresPorPalletAsync(folioLote, estacionId, pallet);

    public Task<PesajeTicketDto?> ObtenerTicketAsync(string folioLote)
        => GetTicketByLoteAsync(folioLote);

    public async Task<List<CausaBorradoDto>> ObtenerCausasBorradoAsync()
    {
        using var cn = _factory.Create();
        // The schema check runs before the SELECT on the same connection, so the query can count
        // on dbo.CausasBorrado existing.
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
        // Every value is sent as a Dapper parameter; exactly one row is inserted, with no
        // transaction around it.
        await cn.ExecuteAsync(sql, new { FolioLote = folioLote, EstacionId = estacionId, Pallet = pallet, PesoNetoKg = pesoNetoKg, TaraKg = taraKg, Cajas = cajas, CausaId = causaId, Usuario = usuario });
    }

    private static string SafeStr(dynamic row, string name)
    {
        try
        {
            // Dapper's dynamic rows implement IDictionary<string, object>, so the column is looked
            // up by name; a missing column or a null value returns an empty string.
            var d = (IDictionary<string, object?>)row;
            if (!d.TryGetValue(name, out var v) || v == null) return "";
            return v.ToString() ?? "";
        }
        catch
        {
            // If the cast fails, the name is read as a public property through reflection; a
            // missing property or any error here also returns an empty string.
            try { var v = row.GetType().GetProperty(name)?.GetValue(row, null); return v?.ToString() ?? ""; } catch { return ""; }
        }
    }

    private static decimal SafeDec(dynamic row, string name)
    {
        try
        {
            var d = (IDictionary<string, object?>)row;
            if (!d.TryGetValue(name, out var v) || v == null) return 0m;
            // If Convert.ToDecimal cannot handle the value, it throws into the catch below, so the
            // value is retried through reflection instead of returning zero at once.
            return Convert.ToDecimal(v);
        }
        catch
        {
            // Reflection fallback: a missing property or null value gives 0, and any exception
            // gives 0 as well.
            try { var v = row.GetType().GetProperty(name)?.GetValue(row, null); return v == null ? 0m : Convert.ToDecimal(v); } catch { return 0m; }
        }
    }
}
