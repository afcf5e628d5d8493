/*
 * Ticket data for one output of a lot: a header with station, lot, supplier, output type and
 * totals, plus one row per pallet.
 */
namespace SistemaPesaje.Application.Reports.Dtos
{
    public sealed class SalidasTicketDto
    {
        public string Estacion { get; set; } = "";
        public string Lote { get; set; } = "";
        public string ProveedorCodigo { get; set; } = "";
        public byte TipoSalida { get; set; }

        /// <summary>
        /// Type 1 reads Rezaga 1; every other value, including 0, reads Rezaga 2.
        /// </summary>
        public string TipoSalidaTexto => TipoSalida == 1 ? "Rezaga 1" : "Rezaga 2";

        public int Tarimas { get; set; }
        public int CajasTotal { get; set; }
        public decimal TaraKgTotal { get; set; }
        public decimal KgSalida { get; set; }

        public List<SalidasTicketDetalleDto> Detalle { get; set; } = new();
    }

    public sealed class SalidasTicketDetalleDto
    {
        public decimal KgNeto { get; set; }
        public int Cajas { get; set; }
        public decimal TaraKg { get; set; }
        public string Pallet { get; set; } = "";
    }
}
