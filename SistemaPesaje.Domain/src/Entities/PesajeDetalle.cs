/*
 * One weighed pallet: net, tare, gross and pallet weights, the total box count and a breakdown per
 * box type in CajasDetalle.
 */
namespace SistemaPesaje.Domain.Entities;

public sealed class PesajeDetalle
{
    public decimal PesoKg { get; set; }
    public string? Observaciones { get; set; }
    public string Pallet { get; set; } = "";
    public int CajaId { get; set; }
    public int Cajas { get; set; }
    public decimal TaraKg { get; set; }
    public decimal PesoBrutoKg { get; set; }
    public decimal TarimaKg { get; set; }
    public List<PesajeDetalleCaja> CajasDetalle { get; set; } = new();
}
