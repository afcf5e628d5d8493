/*
 * Ticket data for a shipment: header totals for pallets, net and tare kilograms and boxes,
 * followed by one detail row per pallet.
 */
namespace SistemaPesaje.Application.Reports.Dtos
{
    public sealed class EmbarqueTicketDto
    {
        public string Estacion { get; set; } = "";
        public string Lote { get; set; } = "";
        public string Destino { get; set; } = "";

        public int Tarimas { get; set; }
        public decimal KgNetos { get; set; }
        public decimal TaraKgTotal { get; set; }
        public int CajasTotal { get; set; }

        public List<EmbarqueTicketDetalleDto> Detalle { get; set; } = new();
    }

    public sealed class EmbarqueTicketDetalleDto
    {
        public string Pallet { get; set; } = "";
        public string LotesOrigenTexto { get; set; } = "";
        public decimal KgNeto { get; set; }
        public int Cajas { get; set; }
        public decimal TaraKg { get; set; }
        /// <summary>
        /// Average net kilograms per box, 0 when the box count is zero or negative; e.g. 500 kg
        /// over 25 boxes gives 20.
        /// </summary>
        public decimal KgPromCaja => Cajas <= 0 ? 0m : KgNeto / Cajas;
    }
}
