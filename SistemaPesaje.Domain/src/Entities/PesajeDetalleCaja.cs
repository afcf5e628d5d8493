/*
 * Count of one box type within a weighed pallet, with its description.
 */
namespace SistemaPesaje.Domain.Entities;

public sealed class PesajeDetalleCaja
{
    public int CajaId { get; set; }
    public int Cantidad { get; set; }
    public string CajaDescripcion { get; set; } = "";
}
