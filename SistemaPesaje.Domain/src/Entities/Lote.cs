/*
 * A lot identified by folio and tied to a supplier, with total kilograms; new instances start
 * open.
 */
using SistemaPesaje.Domain.Enums;

namespace SistemaPesaje.Domain.Entities;

public sealed class Lote
{
    public string FolioLote { get; set; } = "";
    public string CodigoProveedor { get; set; } = "";
    public decimal KgTotales { get; set; }
    public EstatusLote Estatus { get; set; } = EstatusLote.Abierto;
    public DateTime FechaCaptura { get; set; }
}
