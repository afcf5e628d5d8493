/*
 * Nests a shipment draft: the draft holds its folio, destination and a list of pallet lines, and
 * each line lists the origin lots and the kilograms taken from each.
 */
using System.Collections.Generic;

namespace SistemaPesaje.Application.Reports.Dtos
{
    public sealed class EmbarqueBorradorDto
    {
        public int BorradorId { get; set; }
        public string FolioEmbarque { get; set; } = "";
        public string Destino { get; set; } = "";
        /// <summary>
        /// Defaults to true, so a new draft records box movements unless a caller turns this off.
        /// </summary>
        public bool RegistrarMovimientoCajas { get; set; } = true;

        public List<EmbarqueBorradorDetalleDto> Detalles { get; set; } = new();
    }

    public sealed class EmbarqueBorradorDetalleDto
    {
        public int CajaId { get; set; }
        public decimal PesoKg { get; set; }
        public int Cajas { get; set; }
        public decimal TaraKg { get; set; }
        public decimal PesoBrutoKg { get; set; }
        public decimal TarimaKg { get; set; }
        public string LoteEnvio { get; set; } = "";
        /// <summary>
        /// Text form of the origin lots, kept beside the structured Origenes list.
        /// </summary>
        public string LotesOrigenTexto { get; set; } = "";
        public string Pallet { get; set; } = "";

        public List<EmbarqueBorradorOrigenDto> Origenes { get; set; } = new();
    }

    public sealed class EmbarqueBorradorOrigenDto
    {
        public decimal PesoKg { get; set; }
        public string FolioLote { get; set; } = "";
    }
}
