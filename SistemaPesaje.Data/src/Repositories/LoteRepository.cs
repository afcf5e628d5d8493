/*
 * Reads one lot's summary from dbo.Lotes, joined with dbo.Proveedores for the supplier name. A
 * supplier missing from the catalogue still yields the lot, with an empty name.
 */
using Dapper;
using SistemaPesaje.Application.Interfaces;
using SistemaPesaje.Data.Sql;

namespace SistemaPesaje.Data.Repositories;

/// <summary>
/// Lot summary from SQL Server; an unknown folio gives null ("lot not found").
/// </summary>
public sealed class LoteRepository : ILoteRepository
{
    private readonly DbConnectionFactory _factory;

    public LoteRepository(DbConnectionFactory factory) => _factory = factory;

    public async Task<LoteResumenDto> ObtenerResumenAsync(string folioLote)
    {
        using var cn = _factory.Create();
        // COALESCE gives KgTotales 0 and the texts empty when those columns are NULL. The
        // null-forgiving operator only hides the possible null of an unknown folio from the
        // compiler.
        return (await cn.QuerySingleOrDefaultAsync<LoteResumenDto>(
            @"SELECT l.FolioLote, l.CodigoProveedor, COALESCE(p.NombreCompleto, '') AS ProveedorNombre,
                     l.FechaRegistro AS FechaCaptura, COALESCE(l.KgTotales, 0) AS KgTotales,
                     COALESCE(l.Estatus, '') AS Estatus, l.EstacionId
              FROM dbo.Lotes l
              LEFT JOIN dbo.Proveedores p ON p.CodigoProveedor = l.CodigoProveedor
              WHERE l.FolioLote = @FolioLote;",
            new { FolioLote = folioLote }))!;
    }
}
