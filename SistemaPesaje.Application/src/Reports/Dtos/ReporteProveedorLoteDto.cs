/*
 * One lot row of the supplier report with receipt date, year, week, station, supplier, mango type,
 * counts and kilograms.
 */
using System;

namespace SistemaPesaje.Application.Reports.Dtos
{
    public sealed class ReporteProveedorLoteDto
    {
        public DateTime FechaReciba { get; set; }
        public int Anio { get; set; }
        public int SemanaAnual { get; set; }
        public int EstacionId { get; set; }
        public string FolioLote { get; set; } = "";
        public string CodigoProveedor { get; set; } = "";
        public string NombreCompleto { get; set; } = "";
        public string TipoMango { get; set; } = "";
        public int TarimasTotal { get; set; }
        public int CajasTotal { get; set; }
        public decimal KgReciba { get; set; }
        public decimal KgRezaga1 { get; set; }
        public decimal KgRezaga2 { get; set; }
        public decimal KgExportacionEstimada { get; set; }
        /// <summary>
        /// Stored rather than computed, unlike the per-box averages of the summary rows, so whoever
        /// fills the row sets it.
        /// </summary>
        public decimal KgPromCaja { get; set; }
        public decimal RendimientoPct { get; set; }

        /// <summary>
        /// Sum of both rezaga weights.
        /// </summary>
        public decimal KgSalidas => KgRezaga1 + KgRezaga2;
    }
}
