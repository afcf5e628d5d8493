/*
 * Identifies a pending output draft by lot folio, output type and draft id.
 */
namespace SistemaPesaje.Application.Reports.Dtos
{
    public sealed class SalidasBorradorPendienteDto
    {
        public string FolioLote { get; set; } = "";
        public byte TipoSalida { get; set; }
        public int BorradorId { get; set; }
    }
}
