/*
 * Describes a weighing station by code and name; location is optional.
 */
namespace SistemaPesaje.Domain.Entities;

public sealed class Estacion
{
    public int EstacionId { get; set; }
    public string Codigo { get; set; } = "";
    public string Nombre { get; set; } = "";
    public string? Ubicacion { get; set; }
}
