/*
 * Carries per-item shipment data and the origin lots that make it up, each with its own weight.
 * KgPromCaja derives average kilograms per box from the total weight and box count.
 */
namespace SistemaPesaje.ViewModels.Embarques;

public sealed class EmbarqueItemVm
{
    public int CajaId { get; set; }
    public decimal PesoKg { get; set; }
    public int Cajas { get; set; }
    public string LoteEnvio { get; set; } = "";
    public string LotesOrigenTexto { get; set; } = "";
    public List<EmbarqueOrigenItemVm> Origenes { get; set; } = new();

    /// <summary>
    /// With PesoKg 120 and Cajas 10 this gives 12. Zero or negative Cajas yields 0 instead of
    /// dividing by zero.
    /// </summary>
    public decimal KgPromCaja => Cajas <= 0 ? 0 : PesoKg / Cajas;
    public decimal TaraKg { get; set; }
    public decimal PesoBrutoKg { get; set; }
    public decimal TarimaKg { get; set; }
    public string Pallet { get; set; } = "";
   
}

public sealed class EmbarqueOrigenItemVm
{
    public string FolioLote { get; set; } = "";
    public decimal PesoKg { get; set; }
}
