/*
 * Tare catalog entry with a display text.
 */
namespace SistemaPesaje.Domain.Entities;

public sealed class TaraCatalogo
{
    public int TaraId { get; set; }
    public string TipoTara { get; set; } = "";
    public string Nombre { get; set; } = "";
    public decimal PesoKg { get; set; }
    public bool Activa { get; set; } = true;
    public DateTime FechaRegistro { get; set; }

    /// <summary>
    /// Two decimals in the current culture: name Tarima and weight 1.5 give "Tarima (1.50 kg)"
    /// where the separator is a dot.
    /// </summary>
    public string Descripcion => $"{Nombre} ({PesoKg:N2} kg)";
}
