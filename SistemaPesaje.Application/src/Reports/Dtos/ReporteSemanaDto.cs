/*
 * Weekly totals per year and week for reports, with outputs, net, per-box average and global yield
 * derived from the stored sums.
 */
namespace SistemaPesaje.Application.Reports.Dtos
{
    public sealed class ReporteSemanaDto
    {
        public int Anio { get; set; }
        public int Semana { get; set; }
        /// <summary>
        /// Two-digit week label, e.g. week 3 gives "Semana 03".
        /// </summary>
        public string SemanaEtiqueta => $"Semana {Semana:00}";
        public int TotalLotes { get; set; }
        public decimal KgReciba { get; set; }
        public decimal KgRezaga1 { get; set; }
        public decimal KgRezaga2 { get; set; }
        public decimal KgExportacionEstimada { get; set; }
        public int CajasTotal { get; set; }
        public int TarimasTotal { get; set; }
        public decimal RendimientoPromedio { get; set; }

        public decimal KgSalidas => KgRezaga1 + KgRezaga2;
        public decimal KgNeto => KgExportacionEstimada;
        public decimal KgPromCaja => CajasTotal <= 0 ? 0m : KgReciba / CajasTotal;
        /// <summary>
        /// Percent of received kilograms estimated for export, 0 when nothing was received.
        /// </summary>
        public decimal RendimientoGlobal => KgReciba <= 0 ? 0m : (KgExportacionEstimada / KgReciba) * 100m;
    }
}
