/*
 * Describes one weighed pallet of a receiving draft with its net, tare, gross and pallet
 * kilograms, plus a breakdown of how many boxes of each box type it holds.
 */
using System.Collections.Generic;

namespace SistemaPesaje.Application.Reports.Dtos
{
    public sealed class PesajeBorradorDetalleDto
    {
        public int CajaId { get; set; }
        public decimal PesoNetoKg { get; set; }
        public decimal TaraKg { get; set; }
        public decimal PesoBrutoKg { get; set; }
        public int Cajas { get; set; }
        public decimal TarimaKg { get; set; }
        public string Pallet { get; set; } = "";

        public List<PesajeBorradorCajaDto> CajasDetalle { get; set; } = new();
    }

    public sealed class PesajeBorradorCajaDto
    {
        public int CajaId { get; set; }
        public int Cantidad { get; set; }
    }
}
