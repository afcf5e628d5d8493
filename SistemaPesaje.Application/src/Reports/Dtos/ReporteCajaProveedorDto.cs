/*
 * One report row of box stock by box type and supplier: box size, category, counts of own boxes in
 * the warehouse or with the supplier, supplier boxes in the plant or delivered, and the location
 * and supplier.
 */
using System;

namespace SistemaPesaje.Application.Reports.Dtos
{
    public sealed class ReporteCajaProveedorDto
    {
        public string CajaNombre { get; set; } = "";
        public decimal TamanoKg { get; set; }
        public string CategoriaCaja { get; set; } = "";

        /// <summary>
        /// Trimmed, case-insensitive "Proveedor" shows as "Proveedor"; anything else, including
        /// null or blank, shows as "Obvato".
        /// </summary>
        private static string ToCategoriaDisplay(string categoria)
        {
            var raw = (categoria ?? "").Trim();
            return string.Equals(raw, "Proveedor", StringComparison.OrdinalIgnoreCase)
                ? "Proveedor"
                : "Obvato";
        }

        /// <summary>
        /// Read-only display form of CategoriaCaja; for example " proveedor " shows as Proveedor,
        /// while an empty or null category shows as Obvato.
        /// </summary>
        public string CategoriaCajaMostrar => ToCategoriaDisplay(CategoriaCaja);
        public int CajasPropiasEnBodega { get; set; }
        public int CajasPropiasConProveedor { get; set; }
        public int CajasProveedorEnPlanta { get; set; }
        public int CajasProveedorEntregadas { get; set; }
        public string Ubicacion { get; set; } = "";
        public string CodigoProveedor { get; set; } = "";
        public string NombreCompleto { get; set; } = "";
    }
}
