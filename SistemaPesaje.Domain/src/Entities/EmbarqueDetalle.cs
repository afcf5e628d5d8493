/*
 * One pallet line of a shipment: box type and count, net, tare, gross and pallet weights, and the
 * origin lots it draws from.
 */
namespace SistemaPesaje.Domain.Entities;

public sealed class EmbarqueDetalle
{
    public string Pallet { get; set; } = "";
    public string LoteEnvio { get; set; } = "";
    public int CajaId { get; set; }
    public decimal PesoKg { get; set; }
    public int Cajas { get; set; }
    public decimal TaraKg { get; set; }
    public decimal PesoBrutoKg { get; set; }
    public decimal TarimaKg { get; set; }
    public string LotesOrigenTexto { get; set; } = "";
    public List<EmbarqueOrigenDetalle> Origenes { get; set; } = new();
}
