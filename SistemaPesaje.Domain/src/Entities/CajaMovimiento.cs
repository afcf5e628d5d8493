/*
 * Holds one box movement: which box and its size, supplier and client keys and names, movement
 * type, quantity, station and lot folio, plus a display form of the box category.
 */
namespace SistemaPesaje.Domain.Entities;

public sealed class CajaMovimiento
{
    public int MovimientoId { get; set; }
    public DateTime FechaMovimiento { get; set; }
    public int CajaId { get; set; }
    public decimal CajaTamanoKg { get; set; }
    public string CodigoProveedor { get; set; } = "";
    public string NombreProveedor { get; set; } = "";
    public string ClaveCliente { get; set; } = "";
    public string NombreCliente { get; set; } = "";
    public string CajaNombre { get; set; } = "";
    public string CategoriaCaja { get; set; } = "";
    /// <summary>
    /// Same display rule as the box catalog: only "Proveedor" maps to supplier, else "Obvato".
    /// </summary>
    private static string ToCategoriaDisplay(string categoria)
    {
        return !string.Equals((categoria ?? "").Trim(), "Proveedor", StringComparison.OrdinalIgnoreCase)
            ? "Obvato"
            : "Proveedor";
    }

    /// <summary>
    /// Recomputed on each read from CategoriaCaja, so " proveedor " shows as "Proveedor" and an
    /// empty category shows as "Obvato".
    /// </summary>
    public string CategoriaCajaMostrar => ToCategoriaDisplay(CategoriaCaja);
    /// <summary>
    /// This is free text, not the TipoMovimiento enum, and no value is checked here.
    /// </summary>
    public string TipoMovimiento { get; set; } = "";
    public int Cantidad { get; set; }
    public int EstacionId { get; set; }
    public string FolioLote { get; set; } = "";
    public string Observaciones { get; set; } = "";
}
