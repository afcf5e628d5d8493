using System;

/// <summary>
/// Proyección ligera por movimiento de lote para reportes (drill-down).
/// </summary>
public sealed class ReporteKardexMovimientoDto
{
    /// <summary>
    /// One row per lot movement for report drill-down. The string fields default to empty, so a
    /// report never reads null from them.
    /// </summary>
    public string         FolioLote      { get; set; } = "";
    public decimal        Kg             { get; set; }
    public string         TipoMovimiento { get; set; } = "";
    public string         TipoPesada     { get; set; } = "";
    public DateTime       FechaMovimiento { get; set; }
    public int            EstacionId     { get; set; }
}
