/*
 * Totals across shipments; the per-box average divides total kilograms by total boxes and is 0
 * when there are no boxes.
 */
namespace SistemaPesaje.Application.Reports.Dtos
{
    public sealed class ReporteEmbarqueResumenDto
    {
        public int TotalEmbarques { get; set; }
        public int TarimasTotal { get; set; }
        public int CajasTotal { get; set; }
        public decimal KgEmbarqueTotal { get; set; }
        public decimal KgPromCaja => CajasTotal <= 0 ? 0m : KgEmbarqueTotal / CajasTotal;
    }
}
