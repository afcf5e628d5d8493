/*
 * One row of the per-folio shipment detail report: shipment folio, date and client, the pallet,
 * one origin lot with the kilograms assigned from it, and the pallet's weight, boxes and tare.
 */
using System;

namespace SistemaPesaje.Application.Reports.Dtos
{
    public sealed class ReporteEmbarqueDetalleFolioDto
    {
        public string FolioEmbarque { get; set; } = "";
        public DateTime FechaEmbarque { get; set; }
        public string Cliente { get; set; } = "";
        public string Pallet { get; set; } = "";
        public string LoteOrigen { get; set; } = "";
        public decimal KgAsignadosLote { get; set; }
        public decimal KgTarima { get; set; }
        public int CajasTarima { get; set; }
        public decimal TaraKg { get; set; }
    }
}
