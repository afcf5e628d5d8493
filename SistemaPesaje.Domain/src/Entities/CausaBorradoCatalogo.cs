/*
 * Catalog entry for a deletion cause, with a sort order and an active flag.
 */
namespace SistemaPesaje.Domain.Entities;

public sealed class CausaBorradoCatalogo
{
    public int CausaId { get; set; }
    public string Nombre { get; set; } = "";
    public int Orden { get; set; }
    public bool Activa { get; set; } = true;
    public DateTime FechaRegistro { get; set; }
}
