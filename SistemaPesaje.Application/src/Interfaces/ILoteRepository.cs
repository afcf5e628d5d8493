/*
 * Reads a summary for one lot identified by its folio.
 */
namespace SistemaPesaje.Application.Interfaces;

public interface ILoteRepository
{
    Task<LoteResumenDto> ObtenerResumenAsync(string folioLote);
}
