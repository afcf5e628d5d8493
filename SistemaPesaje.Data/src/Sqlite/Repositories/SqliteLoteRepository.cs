/*
 * Reads one lot's summary from the SQLite Lotes table, joined with Proveedores so that a supplier
 * missing from the catalogue still gives the lot with an empty name.
 */
using Dapper;
using SistemaPesaje.Application.Interfaces;

namespace SistemaPesaje.Data.Sqlite.Repositories;

/// <summary>
/// Lot summary from the local SQLite demo database; an unknown folio gives null ("lot not found").
/// </summary>
public sealed class SqliteLoteRepository : ILoteRepository
{
    private readonly SqliteConnectionFactory _factory;
    public SqliteLoteRepository(SqliteConnectionFactory factory) => _factory = factory;

    public async Task<LoteResumenDto> ObtenerResumenAsync(string folioLote)
    {
        using var cn = _factory.Create();
        // Unlike the SQL Server query, KgTotales and Estatus are read as stored, without COALESCE
        // defaults. The null-forgiving operator only hides the possible null of an unknown folio.
        return (await cn.QuerySingleOrDefaultAsync<LoteResumenDto>(
            @"SELECT l.FolioLote, l.CodigoProveedor, COALESCE(p.NombreCompleto, '') AS ProveedorNombre,
                     l.FechaRegistro AS FechaCaptura, l.KgTotales, l.Estatus, l.EstacionId
              FROM Lotes l
              LEFT JOIN Proveedores p ON p.CodigoProveedor = l.CodigoProveedor
              WHERE l.FolioLote = @FolioLote;",
            new { FolioLote = folioLote }))!;
    }
}
