/*
 * Plain data holders for one weighed item and its per-box-type breakdown. PesajeItemVm carries the
 * item's weights, lot, pallet and box counts, and CajasDetalle lists a PesajeItemCajaVm for each
 * box type.
 */
using System.Collections.Generic;

namespace SistemaPesaje.ViewModels.Pesaje
{
    public sealed class PesajeItemVm
    {
        public decimal PesoKg { get; set; }
        public int CajaId { get; set; }
        public int Cajas { get; set; }

        public string Lote { get; set; } = "";
        public string Pallet { get; set; } = "";
        public string CajaDescripcion { get; set; } = "";
        public decimal TaraKg { get; set; }
        public decimal PesoBrutoKg { get; set; }
        public decimal TarimaKg { get; set; }
        public List<PesajeItemCajaVm> CajasDetalle { get; set; } = new();

        /// <summary>
        /// Average kg per box. With zero or negative Cajas it returns 0 instead of dividing; for
        /// example, PesoKg 120 with Cajas 8 gives 15.
        /// </summary>
        public decimal KgPromCaja => Cajas <= 0 ? 0 : PesoKg / Cajas;

        public string Observaciones { get; set; } = "";
    }

    public sealed class PesajeItemCajaVm
    {
        public int CajaId { get; set; }
        public int Cantidad { get; set; }
        public string CajaDescripcion { get; set; } = "";
    }
}
