/*
 * Data for one weighing ticket: station, lot, supplier, gross, tare and net kilograms, pallet
 * count and a list of concepts with their kilograms.
 */
using System.Collections.Generic;

namespace SistemaPesaje.ViewModels.Pesaje
{
    public sealed class PesajeTicket
    {
        public string Estacion { get; set; } = "";
        public string Lote { get; set; } = "";
        public string ProveedorCodigo { get; set; } = "";
        public string ProveedorNombre { get; set; } = "";

        public decimal KgBrutos { get; set; }
        public decimal KgTara { get; set; }
        public decimal KgNetos { get; set; }

        public int Tarimas { get; set; }

        /// <summary>
        /// Value-tuple pairs kept in list order, so the same concept may appear more than once.
        /// </summary>
        public List<(string Concepto, decimal Kg)> Detalle { get; set; } = new();
    }
}
