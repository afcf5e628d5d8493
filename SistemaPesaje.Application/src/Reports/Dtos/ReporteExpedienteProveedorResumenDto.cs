/*
 * Totals for one supplier's file report, with rezaga, dehydration, average per box and overall
 * yield derived on read from the stored sums.
 */
namespace SistemaPesaje.Application.Reports.Dtos
{
    public sealed class ReporteExpedienteProveedorResumenDto
    {
        public string CodigoProveedor { get; set; } = "";
        public string NombreCompleto { get; set; } = "";
        public int TotalLotes { get; set; }
        public decimal KgReciba { get; set; }
        public decimal KgRezaga1 { get; set; }
        public decimal KgRezaga2 { get; set; }
        public decimal KgRezagaEmbarcada { get; set; }
        public decimal KgDeshidratacionCapturada { get; set; }
        public decimal KgExportacionEstimada { get; set; }
        public int CajasTotal { get; set; }
        public int TarimasTotal { get; set; }
        public int CajaVaciaEntregada { get; set; }
        public int CajaRecibida { get; set; }
        public decimal RendimientoPromedio { get; set; }

        public decimal KgRezagaTotal => KgRezaga1 + KgRezaga2;
        /// <summary>
        /// Rezaga not covered by shipments, floored at 0; e.g. 300 kg of rezaga with 250 shipped
        /// gives 50, while 250 with 300 shipped gives 0.
        /// </summary>
        public decimal KgDeshidratacionEstimada => KgRezagaTotal > KgRezagaEmbarcada ? KgRezagaTotal - KgRezagaEmbarcada : 0m;
        public decimal KgPromCaja => CajasTotal <= 0 ? 0m : KgReciba / CajasTotal;
        /// <summary>
        /// Export estimate as a percent of received kilograms, 0 when nothing was received; e.g.
        /// 800 of 1000 gives 80.
        /// </summary>
        public decimal RendimientoGeneral => KgReciba <= 0 ? 0m : (KgExportacionEstimada / KgReciba) * 100m;
    }
}
