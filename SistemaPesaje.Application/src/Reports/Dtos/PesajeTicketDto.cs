/*
 * Receiving ticket data: a header with station, lot, supplier code and totals, per-pallet detail
 * rows, and per-box-type lines showing the supplier's box balance before and after this receipt. A
 * separate class holds a single box delivery ticket with its own folio, movement, client and
 * supplier, and the supplier inventory that results.
 */
using System.Collections.Generic;

namespace SistemaPesaje.Application.Reports.Dtos
{
    public sealed class PesajeTicketDto
    {
        public string Estacion { get; set; } = "";
        public string Lote { get; set; } = "";
        public string ProveedorCodigo { get; set; } = "";

        public int Tarimas { get; set; }
        public decimal KgNetos { get; set; }
        public decimal TaraKgTotal { get; set; }
        public int CajasTotal { get; set; }
        public List<PesajeTicketDetalleDto> Detalle { get; set; } = new();
        public List<CajaTicketResumenDto> CajasInventario { get; set; } = new();
    }

    public sealed class PesajeTicketDetalleDto
    {
        public string Pallet { get; set; } = "";
        public decimal KgNeto { get; set; }
        public int Cajas { get; set; }
        public decimal TaraKg { get; set; }
        /// <summary>
        /// Average net kilograms per box, 0 when Cajas is zero or less, so an empty pallet never
        /// divides by zero.
        /// </summary>
        public decimal KgPromCaja => Cajas <= 0 ? 0m : KgNeto / Cajas;
    }

    public sealed class CajaTicketResumenDto
    {
        public int CajaId { get; set; }
        public string CajaNombre { get; set; } = "";
        public string CategoriaCaja { get; set; } = "";
        public int InventarioInicialConProveedor { get; set; }
        public int CajasRecibidas { get; set; }
        public int InventarioConProveedor { get; set; }
        /// <summary>
        /// Just a second name for InventarioConProveedor; setting that property changes this one
        /// too.
        /// </summary>
        public int InventarioFinalConProveedor => InventarioConProveedor;
    }

    public sealed class CajaEntregaTicketDto
    {
        public string Folio { get; set; } = "";
        public string Estacion { get; set; } = "";
        /// <summary>
        /// Defaults to the local clock at construction time, not UTC.
        /// </summary>
        public DateTime Fecha { get; set; } = DateTime.Now;
        /// <summary>
        /// Starts as SalidaEntrega unless a caller sets another movement.
        /// </summary>
        public string Movimiento { get; set; } = "SalidaEntrega";
        public string ClienteNombre { get; set; } = "";
        public string CodigoProveedor { get; set; } = "";
        public string ProveedorNombre { get; set; } = "";
        public string CajaNombre { get; set; } = "";
        public string CategoriaCaja { get; set; } = "";
        public int CajasEntregadas { get; set; }
        public int InventarioConProveedor { get; set; }
        public string Observaciones { get; set; } = "";
    }
}
