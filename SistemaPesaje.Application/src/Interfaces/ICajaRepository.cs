/*
 * Data access contract for the box catalog and box stock by supplier. It covers catalog
 * maintenance, stock summaries and movement history, delivery folios, and recording deliveries to
 * a supplier or returns from a customer. It also reads a delivery ticket back by folio.
 */
using SistemaPesaje.Application.Reports.Dtos;
using SistemaPesaje.Domain.Entities;

namespace SistemaPesaje.Application.Interfaces;

public interface ICajaRepository
{
    Task<IEnumerable<CajaCatalogo>> ObtenerTodasAsync();
    Task<IEnumerable<CajaCatalogo>> ObtenerActivasAsync();
    Task<IEnumerable<CajaCatalogo>> ObtenerActivasParaProveedorAsync(string codigoProveedor);
    Task InsertarAsync(CajaCatalogo caja);
    Task ActualizarAsync(CajaCatalogo caja);
    Task EliminarAsync(int cajaId);
    Task<CajaStockResumen> ObtenerResumenStockAsync(string codigoProveedor, int? cajaId);
    /// <summary>
    /// The top parameter defaults to 200.
    /// </summary>
    Task<IEnumerable<CajaMovimiento>> ObtenerMovimientosAsync(string codigoProveedor, int? cajaId, int top = 200);
    Task<string> ObtenerSiguienteFolioEntregaAsync(string prefijo = "CE");
    Task RegistrarEntregaAsync(string folio, string codigoProveedor, int cajaId, int cantidad, int estacionId, string? observaciones);
    Task RegistrarRetornoClienteAsync(string folio, string codigoProveedor, string claveCliente, string nombreCliente, int cajaId, int cantidad, int estacionId, string? observaciones);
    Task<CajaEntregaTicketDto> ObtenerTicketEntregaAsync(string folio);
}
