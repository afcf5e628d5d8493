/*
 * Catalog entry for a mango type, with an active flag and registration date.
 */
namespace SistemaPesaje.Domain.Entities;

public sealed class TipoMangoCatalogo
{
    public int TipoMangoId { get; set; }
    public string Nombre { get; set; } = "";
    public bool Activa { get; set; } = true;
    public DateTime FechaRegistro { get; set; }
}
