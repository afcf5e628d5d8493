/*
 * Two report shapes for box stock: a summary of four overall counts, and a per-box-type line with
 * size, category and counts in the warehouse and with suppliers.
 */
using System;

namespace SistemaPesaje.Application.Reports.Dtos
{
    public sealed class ReporteCajaResumenDto
    {
        public int CajasPropiasConProveedor { get; set; }
        public int CajasProveedorEnPlanta { get; set; }
        public int CajasPropiasEnPlanta { get; set; }
        public int CajasRecuperadasCliente { get; set; }
    }

    public sealed class ReporteCajaResumenLineaDto
    {
        public string CajaNombre { get; set; } = "";
        public decimal TamanoKg { get; set; }
        public string CategoriaCaja { get; set; } = "";

        /// <summary>
        /// Same mapping as the supplier report: only "Proveedor" ignoring case and spaces stays,
        /// and everything else shows as "Obvato".
        /// </summary>
        private static string ToCategoriaDisplay(string categoria)
        {
            var raw = (categoria ?? "").Trim();
            return string.Equals(raw, "Proveedor", StringComparison.OrdinalIgnoreCase)
                ? "Proveedor"
                : "Obvato";
        }

        /// <summary>
        /// Recomputed on every read, so changing CategoriaCaja changes it too; e.g. "PROVEEDOR"
        /// shows as Proveedor and "Propia" as Obvato.
        /// </summary>
        public string CategoriaCajaMostrar => ToCategoriaDisplay(CategoriaCaja);
        public int CajasEnBodega { get; set; }
        public int CajasConProveedor { get; set; }
    }
}
