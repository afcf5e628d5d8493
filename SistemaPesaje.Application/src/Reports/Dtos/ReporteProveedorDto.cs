/*
 * Per-supplier totals for the supplier report; outputs are rezaga 1 plus rezaga 2, the net equals
 * the export estimate, and the per-box average and global yield are computed from the sums.
 */
namespace SistemaPesaje.Application.Reports.Dtos
{
    public sealed class ReporteProveedorDto
    {
        public string CodigoProveedor { get; set; } = "";
        public string NombreCompleto { get; set; } = "";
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
        /// Zero received kilograms gives 0 instead of dividing by zero.
        /// </summary>
        public decimal RendimientoGlobal => KgReciba <= 0 ? 0m : (KgExportacionEstimada / KgReciba) * 100m;
    }
}
