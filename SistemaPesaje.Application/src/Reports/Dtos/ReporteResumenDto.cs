/*
 * Report-wide totals across lots, with outputs, net, per-box average, global yield and dehydration
 * derived on read.
 */
namespace SistemaPesaje.Application.Reports.Dtos
{
    public sealed class ReporteResumenDto
    {
        public int TotalLotes { get; set; }
        public decimal KgReciba { get; set; }
        public decimal KgRezaga1 { get; set; }
        public decimal KgRezaga2 { get; set; }
        public decimal KgRezagaEmbarcada { get; set; }
        public decimal KgDeshidratacionCapturada { get; set; }
        public decimal KgExportacionEstimada { get; set; }
        public int CajasTotal { get; set; }
        public int TarimasTotal { get; set; }
        public decimal RendimientoPromedio { get; set; }

        public decimal KgSalidas => KgRezaga1 + KgRezaga2;
        public decimal KgNeto => KgExportacionEstimada;
        public decimal KgPromCaja => CajasTotal <= 0 ? 0m : KgReciba / CajasTotal;
        public decimal RendimientoGlobal => KgReciba <= 0 ? 0m : (KgExportacionEstimada / KgReciba) * 100m;
        /// <summary>
        /// Rezaga kilograms that were not shipped, never below 0; e.g. outputs of 400 with 300
        /// shipped give 100.
        /// </summary>
        public decimal KgDeshidratacion => KgSalidas > KgRezagaEmbarcada ? KgSalidas - KgRezagaEmbarcada : 0m;
        /// <summary>
        /// Dehydration as a share of outputs, 0 when there are none; continuing the example, 100 of
        /// 400 gives 25.
        /// </summary>
        public decimal DeshidratacionPct => KgSalidas <= 0 ? 0m : (KgDeshidratacion / KgSalidas) * 100m;
    }
}
