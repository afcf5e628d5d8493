/*
 * One lot row of a supplier's file report: receipt date, mango type, pallet and box counts,
 * received, rezaga, export, shipped and dehydration kilograms, yield percent and the list of
 * shipments.
 */
using System;

namespace SistemaPesaje.Application.Reports.Dtos
{
    public sealed class ReporteExpedienteProveedorLoteDto
    {
        public DateTime FechaReciba { get; set; }
        public string FolioLote { get; set; } = "";
        public string TipoMango { get; set; } = "";
        public int TarimasTotal { get; set; }
        public int CajasTotal { get; set; }
        public decimal KgReciba { get; set; }
        public decimal KgRezaga1 { get; set; }
        public decimal KgRezaga2 { get; set; }
        public decimal KgExportacionEstimada { get; set; }
        public decimal RendimientoPct { get; set; }
        public decimal KgRezagaEmbarcada { get; set; }
        public decimal KgDeshidratacionCapturada { get; set; }
        public decimal KgDeshidratacionEstimada { get; set; }
        public string Embarques { get; set; } = "";

        public decimal KgRezagaTotal => KgRezaga1 + KgRezaga2;
        /// <summary>
        /// Received kilograms per box, 0 when there are no boxes; e.g. 1200 kg in 60 boxes gives
        /// 20.
        /// </summary>
        public decimal KgPromCaja => CajasTotal <= 0 ? 0m : KgReciba / CajasTotal;
    }
}
