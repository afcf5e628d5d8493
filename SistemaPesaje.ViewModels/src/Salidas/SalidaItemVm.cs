namespace SistemaPesaje.ViewModels.Salidas
{
    /// <summary>
    /// One captured outgoing pallet (Rezaga 1 or 2). PesoKg is the net weight.
    /// </summary>
    public sealed class SalidaItemVm
    {
        public string Lote { get; set; } = "";
        public byte TipoSalidaValor { get; set; }
        public string TipoSalida { get; set; } = "";
        public string Pallet { get; set; } = "";
        public decimal PesoKg { get; set; }
        public decimal TaraKg { get; set; }
        public decimal PesoBrutoKg { get; set; }
        public int Cajas { get; set; }
        public decimal TarimaKg { get; set; }
    }
}
