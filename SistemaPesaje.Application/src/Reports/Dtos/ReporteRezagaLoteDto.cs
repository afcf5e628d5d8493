/*
 * One lot row of the rezaga report: receipt date, station, lot and supplier, mango type, both
 * rezaga weights and their total, shipped and captured dehydration kilograms, and the dehydration
 * amount and percent. Every figure is stored as set and none is computed here.
 */
using System;

namespace SistemaPesaje.Application.Reports.Dtos
{
    public sealed class ReporteRezagaLoteDto
    {
        public DateTime FechaReciba { get; set; }
        public int EstacionId { get; set; }
        public string FolioLote { get; set; } = "";
        public string CodigoProveedor { get; set; } = "";
        public string NombreCompleto { get; set; } = "";
        public string TipoMango { get; set; } = "";
        public decimal KgRezaga1 { get; set; }
        public decimal KgRezaga2 { get; set; }
        public decimal KgRezagaTotal { get; set; }
        public decimal KgRezagaEmbarcada { get; set; }
        public decimal KgDeshidratacionCapturada { get; set; }
        public decimal KgDeshidratacion { get; set; }
        public decimal DeshidratacionPct { get; set; }
    }
}
