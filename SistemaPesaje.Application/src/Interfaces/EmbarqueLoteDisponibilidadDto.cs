/*
 * Two data shapes for lots: one gives how many kilograms of a lot's rezaga are still free to ship,
 * the other sums up a captured lot with its supplier, date, total weight, status and station.
 */
using SistemaPesaje.Application.Reports.Dtos;

namespace SistemaPesaje.Application.Interfaces;

public sealed class EmbarqueLoteDisponibilidadDto
{
    public string FolioLote { get; set; } = "";
    public decimal KgRezagaTotal { get; set; }
    public decimal KgEmbarcado { get; set; }
    public decimal KgDisponible { get; set; }
}

public sealed class LoteResumenDto
{
    public string FolioLote { get; set; } = "";
    public string CodigoProveedor { get; set; } = "";
    public string ProveedorNombre { get; set; } = "";
    public DateTime FechaCaptura { get; set; }
    public decimal KgTotales { get; set; }
    public string Estatus { get; set; } = "";
    public int EstacionId { get; set; }
}
