/*
 * One kardex entry: kilograms moving in or out of a lot, tagged with the weighing kind and date.
 */
using SistemaPesaje.Domain.Enums;

namespace SistemaPesaje.Domain.Entities;

public sealed class MovimientoKardex
{
    public int Id { get; set; }
    public string FolioLote { get; set; } = "";
    public TipoPesada TipoPesada { get; set; }
    public TipoMovimiento TipoMovimiento { get; set; }
    public decimal Kg { get; set; }
    public DateTime FechaMovimiento { get; set; }
}
