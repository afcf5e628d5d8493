/*
 * Pairs an origin lot folio with the kilograms taken from it.
 */
namespace SistemaPesaje.Domain.Entities;

public sealed class EmbarqueOrigenDetalle
{
    public string FolioLote { get; set; } = "";
    public decimal PesoKg { get; set; }
}
