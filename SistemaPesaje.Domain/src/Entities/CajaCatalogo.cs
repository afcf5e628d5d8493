namespace SistemaPesaje.Domain.Entities;

/// <summary>
/// A box type with its nominal fruit capacity and its own tare weight.
/// </summary>
public sealed class CajaCatalogo
{
    public int CajaId { get; set; }
    public string Nombre { get; set; } = "";
    public string CategoriaCaja { get; set; } = "Propia";
    public decimal TamanoKg { get; set; }
    public decimal PesoKg { get; set; }
    public bool Activa { get; set; } = true;
    public DateTime FechaRegistro { get; set; }

    /// <summary>
    /// Only "Proveedor", in any case and with spaces trimmed, shows as supplier; anything else,
    /// null included, shows as "Obvato".
    /// </summary>
    private static string ToCategoriaDisplay(string categoria)
    {
        return !string.Equals((categoria ?? "").Trim(), "Proveedor", StringComparison.OrdinalIgnoreCase)
            ? "Obvato"
            : "Proveedor";
    }

    public string CategoriaCajaMostrar => ToCategoriaDisplay(CategoriaCaja);

    /// <summary>
    /// Capacity shows without decimals, tare with two, e.g. "Caja 20kg (1.50 kg tara) - Proveedor".
    /// </summary>
    public string Descripcion =>
        $"{Nombre} {TamanoKg:N0}kg ({PesoKg:N2} kg tara) - {CategoriaCajaMostrar}";

    public string DescripcionSinCategoria =>
        $"{Nombre} {TamanoKg:N0}kg ({PesoKg:N2} kg tara)";
}
