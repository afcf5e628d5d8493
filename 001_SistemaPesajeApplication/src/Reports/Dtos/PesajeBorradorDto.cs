using System.Collections.Generic;

namespace SistemaPesaje.Application.Reports.Dtos
{
    /// <summary>
    /// Draft reception weighing for one station and lot, one detail per pallet.
    /// </summary>
    public sealed class PesajeBorradorDto
    {
        public int EstacionId { get; set; }
        public string FolioLote { get; set; } = "";
        public string CodigoProveedor { get; set; } = "";
        public string TipoMango { get; set; } = "";

        public List<PesajeBorradorDetalleDto> Detalles { get; set; } = new();
    }
}
