/*
 * Sums box counts for one box and supplier and derives net figures from them.
 */
namespace SistemaPesaje.Domain.Entities;

public sealed class CajaStockResumen
{
    public int CajaId { get; set; }
    public string CodigoProveedor { get; set; } = "";
    public int EntradasGlobales { get; set; }
    public int SalidasGlobales { get; set; }
    public int EntradasProveedor { get; set; }
    public int SalidasProveedor { get; set; }

    public int StockGeneral => EntradasGlobales - SalidasGlobales;

    /// <summary>
    /// Outbound minus returned: 10 out and 4 back gives 6.
    /// </summary>
    public int PendienteConProveedor =>
        SalidasProveedor - EntradasProveedor;
}
