/*
 * A shipment row for reports with date, year and week, client, pallet, box and kilogram totals,
 * and the origin lots as text.
 */
using System;

namespace SistemaPesaje.Application.Reports.Dtos
{
    public sealed class ReporteEmbarqueDto
    {
        public string FolioEmbarque { get; set; } = "";
        public DateTime FechaEmbarque { get; set; }
        public int Anio { get; set; }
        public int SemanaAnual { get; set; }
        /// <summary>
        /// Week number padded to two digits, e.g. week 7 gives "Semana 07".
        /// </summary>
        public string SemanaEtiqueta => $"Semana {SemanaAnual:00}";
        public string ClienteClave { get; set; } = "";
        public string ClienteNombre { get; set; } = "";
        /// <summary>
        /// A blank key shows only the name; otherwise key and name are joined by a dash.
        /// </summary>
        public string ClienteEtiqueta => string.IsNullOrWhiteSpace(ClienteClave)
            ? ClienteNombre
            : $"{ClienteClave} - {ClienteNombre}";
        public int TarimasTotal { get; set; }
        public int CajasTotal { get; set; }
        public decimal KgEmbarqueTotal { get; set; }
        public decimal KgPromCaja { get; set; }
        public string LotesOrigen { get; set; } = "";
    }
}
