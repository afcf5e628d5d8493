/*
 * Builds each report workbook in two steps. A public Exportar method passes GuardarAsync a
 * callback that adds the sheets, and GuardarAsync then saves the workbook to the path. The
 * "Resumen" sheet is always added first, so it opens as the first tab, and the list sheets follow
 * in call order. Each list sheet is declared as pairs of header text and a function that reads one
 * cell from an item. Hoja writes those pairs row by row. Sheet names within one export must
 * differ, because each Add creates a new named sheet.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ClosedXML.Excel;
using SistemaPesaje.Application.Reports.Dtos;

namespace SistemaPesaje.ViewModels.Reportes;

/// <summary>
/// Writes the reports to .xlsx with ClosedXML: a "Resumen" sheet with the title, period or filter
/// and summary figures, then one sheet per list with a header row and one row per item. Any
/// failure (for example a file open in Excel) is thrown to the caller.
/// </summary>
internal static class ReportesExcelExporter
{
    /// <summary>
    /// The summary figures come from FilasResumen for ReporteResumenDto. Both this report and the
    /// weekly one share HojaLotes for the per-lot sheet.
    /// </summary>
    public static Task ExportarProveedorAsync(
        string path, DateTime desde, DateTime hasta, string proveedor, ReporteResumenDto resumen,
        IReadOnlyList<ReporteProveedorDto> porProveedor, IReadOnlyList<ReporteProveedorLoteDto> detalle)
        => GuardarAsync(path, wb =>
        {
            Resumen(wb, "Reporte por proveedor", [Periodo(desde, hasta), $"Proveedor: {proveedor}"], FilasResumen(resumen));
            Hoja(wb, "Por proveedor", porProveedor,
                ("Código", x => x.CodigoProveedor), ("Proveedor", x => x.NombreCompleto), ("Lotes", x => x.TotalLotes),
                ("Kg recibidos", x => x.KgReciba), ("Kg rezaga 1", x => x.KgRezaga1), ("Kg rezaga 2", x => x.KgRezaga2),
                ("Kg salidas", x => x.KgSalidas), ("Kg exportación estimada", x => x.KgExportacionEstimada),
                ("Cajas", x => x.CajasTotal), ("Tarimas", x => x.TarimasTotal), ("Kg/caja", x => x.KgPromCaja),
                ("Rendimiento %", x => x.RendimientoGlobal));
            HojaLotes(wb, "Detalle por lote", detalle);
        });

    public static Task ExportarRezagaAsync(
        string path, DateTime desde, DateTime hasta, string proveedor, ReporteResumenDto resumen,
        IReadOnlyList<ReporteRezagaLoteDto> detalle)
        => GuardarAsync(path, wb =>
        {
            Resumen(wb, "Reporte de rezaga", [Periodo(desde, hasta), $"Proveedor: {proveedor}"], FilasResumen(resumen));
            Hoja(wb, "Rezaga por lote", detalle,
                ("Fecha", x => x.FechaReciba), ("Estación", x => x.EstacionId), ("Lote", x => x.FolioLote),
                ("Código", x => x.CodigoProveedor), ("Proveedor", x => x.NombreCompleto), ("Tipo de mango", x => x.TipoMango),
                ("Kg rezaga 1", x => x.KgRezaga1), ("Kg rezaga 2", x => x.KgRezaga2), ("Kg rezaga total", x => x.KgRezagaTotal),
                ("Kg rezaga embarcada", x => x.KgRezagaEmbarcada), ("Kg deshidratación capturada", x => x.KgDeshidratacionCapturada),
                ("Kg deshidratación", x => x.KgDeshidratacion), ("Deshidratación %", x => x.DeshidratacionPct));
        });

    public static Task ExportarEmbarquesAsync(
        string path, DateTime desde, DateTime hasta, string cliente, ReporteEmbarqueResumenDto resumen,
        IReadOnlyList<ReporteEmbarqueDto> detalle)
        => GuardarAsync(path, wb =>
        {
            Resumen(wb, "Reporte de embarques", [Periodo(desde, hasta), $"Cliente: {cliente}"], FilasResumen(resumen));
            Hoja(wb, "Embarques", detalle,
                ("Folio", x => x.FolioEmbarque), ("Fecha", x => x.FechaEmbarque), ("Semana", x => x.SemanaEtiqueta),
                ("Cliente", x => x.ClienteEtiqueta), ("Tarimas", x => x.TarimasTotal), ("Cajas", x => x.CajasTotal),
                ("Kg embarcados", x => x.KgEmbarqueTotal), ("Kg/caja", x => x.KgPromCaja), ("Lotes origen", x => x.LotesOrigen));
        });

    public static Task ExportarDetalleEmbarqueAsync(
        string path, string folio, ReporteEmbarqueResumenDto resumen, IReadOnlyList<ReporteEmbarqueDetalleFolioDto> detalle)
        => GuardarAsync(path, wb =>
        {
            Resumen(wb, "Detalle de embarque", [$"Folio: {folio}"], FilasResumen(resumen));
            Hoja(wb, "Detalle", detalle,
                ("Folio", x => x.FolioEmbarque), ("Fecha", x => x.FechaEmbarque), ("Cliente", x => x.Cliente),
                ("Pallet", x => x.Pallet), ("Lote origen", x => x.LoteOrigen), ("Kg asignados lote", x => x.KgAsignadosLote),
                ("Kg tarima", x => x.KgTarima), ("Cajas tarima", x => x.CajasTarima), ("Tara kg", x => x.TaraKg));
        });

    public static Task ExportarSituacionCajasAsync(
        string path, ReporteCajaResumenDto resumen, IReadOnlyList<ReporteCajaResumenLineaDto> porCaja,
        IReadOnlyList<ReporteCajaProveedorDto> porProveedor)
        => GuardarAsync(path, wb =>
        {
            // The date line is the time of the export, taken from the local clock, since this
            // report has no period filter.
            Resumen(wb, "Situación de cajas", [$"Fecha: {DateTime.Now:dd/MM/yyyy HH:mm}"],
            [
                ("Cajas propias con proveedor", resumen.CajasPropiasConProveedor),
                ("Cajas de proveedor en planta", resumen.CajasProveedorEnPlanta),
                ("Cajas propias en planta", resumen.CajasPropiasEnPlanta),
                ("Cajas recuperadas de cliente", resumen.CajasRecuperadasCliente)
            ]);
            Hoja(wb, "Por caja", porCaja,
                ("Caja", x => x.CajaNombre), ("Tamaño kg", x => x.TamanoKg), ("Categoría", x => x.CategoriaCajaMostrar),
                ("En bodega", x => x.CajasEnBodega), ("Con proveedor", x => x.CajasConProveedor));
            Hoja(wb, "Por proveedor", porProveedor,
                ("Código", x => x.CodigoProveedor), ("Proveedor", x => x.NombreCompleto), ("Caja", x => x.CajaNombre),
                ("Tamaño kg", x => x.TamanoKg), ("Categoría", x => x.CategoriaCajaMostrar), ("Ubicación", x => x.Ubicacion),
                ("Propias en bodega", x => x.CajasPropiasEnBodega), ("Propias con proveedor", x => x.CajasPropiasConProveedor),
                ("Proveedor en planta", x => x.CajasProveedorEnPlanta), ("Proveedor entregadas", x => x.CajasProveedorEntregadas));
        });

    public static Task ExportarSemanalAsync(
        string path, int anio, ReporteResumenDto resumen, IReadOnlyList<ReporteSemanaDto> porSemana,
        IReadOnlyList<ReporteProveedorLoteDto> detalle)
        => GuardarAsync(path, wb =>
        {
            Resumen(wb, "Reporte semanal", [$"Año: {anio}"], FilasResumen(resumen));
            Hoja(wb, "Por semana", porSemana,
                ("Año", x => x.Anio), ("Semana", x => x.SemanaEtiqueta), ("Lotes", x => x.TotalLotes),
                ("Kg recibidos", x => x.KgReciba), ("Kg rezaga 1", x => x.KgRezaga1), ("Kg rezaga 2", x => x.KgRezaga2),
                ("Kg salidas", x => x.KgSalidas), ("Kg exportación estimada", x => x.KgExportacionEstimada),
                ("Cajas", x => x.CajasTotal), ("Tarimas", x => x.TarimasTotal), ("Kg/caja", x => x.KgPromCaja),
                ("Rendimiento %", x => x.RendimientoGlobal));
            HojaLotes(wb, "Detalle por lote", detalle);
        });

    /// <summary>
    /// The build and save run on a thread-pool thread, so the caller's thread is not blocked while
    /// the file is written. An exception thrown while filling or saving faults the returned task.
    /// The workbook is disposed in both cases.
    /// </summary>
    private static Task GuardarAsync(string path, Action<XLWorkbook> llenar) => Task.Run(() =>
    {
        using var wb = new XLWorkbook();
        llenar(wb);
        wb.SaveAs(path);
    });

    /// <summary>
    /// Both dates are printed day first, for example 01/03/2024 - 31/03/2024; times of day are
    /// dropped.
    /// </summary>
    private static string Periodo(DateTime desde, DateTime hasta) => $"Periodo: {desde:dd/MM/yyyy} - {hasta:dd/MM/yyyy}";

    /// <summary>
    /// Chosen by overload on the DTO type. Each pair becomes one label row and one value row on the
    /// summary sheet, in this order.
    /// </summary>
    private static (string, object)[] FilasResumen(ReporteResumenDto r) =>
    [
        ("Lotes", r.TotalLotes), ("Kg recibidos", r.KgReciba), ("Kg rezaga 1", r.KgRezaga1), ("Kg rezaga 2", r.KgRezaga2),
        ("Kg rezaga embarcada", r.KgRezagaEmbarcada), ("Kg deshidratación capturada", r.KgDeshidratacionCapturada),
        ("Kg exportación estimada", r.KgExportacionEstimada), ("Cajas", r.CajasTotal), ("Tarimas", r.TarimasTotal),
        ("Kg/caja", r.KgPromCaja), ("Rendimiento promedio %", r.RendimientoPromedio)
    ];

    private static (string, object)[] FilasResumen(ReporteEmbarqueResumenDto r) =>
    [
        ("Embarques", r.TotalEmbarques), ("Tarimas", r.TarimasTotal), ("Cajas", r.CajasTotal),
        ("Kg embarcados", r.KgEmbarqueTotal), ("Kg/caja", r.KgPromCaja)
    ];

    /// <summary>
    /// Row 1 holds the title in bold at size 14, the filter lines follow from row 2, and one empty
    /// row separates them from the figures. For example, two filters fill rows 2 and 3, row 4 stays
    /// empty, and the first figure lands on row 5 with its label in column A and its value in
    /// column B.
    /// </summary>
    private static void Resumen(XLWorkbook wb, string titulo, string[] filtros, (string Nombre, object Valor)[] cifras)
    {
        var ws = wb.Worksheets.Add("Resumen");
        ws.Cell(1, 1).Value = titulo;
        ws.Cell(1, 1).Style.Font.Bold = true;
        ws.Cell(1, 1).Style.Font.FontSize = 14;
        var fila = 2;
        foreach (var filtro in filtros) ws.Cell(fila++, 1).Value = filtro;
        fila++;
        foreach (var (nombre, valor) in cifras)
        {
            ws.Cell(fila, 1).Value = nombre;
            // FromObject gives the cell a typed value from the boxed object, so numbers and dates
            // stay numbers and dates in Excel rather than text.
            ws.Cell(fila++, 2).Value = XLCellValue.FromObject(valor);
        }
        // Widths are fitted after every cell is written, so the longest label or value in each
        // column decides its width.
        ws.Columns().AdjustToContents();
    }

    /// <summary>
    /// One column layout for the per-lot detail, shared by the supplier and weekly exports.
    /// </summary>
    private static void HojaLotes(XLWorkbook wb, string nombre, IReadOnlyList<ReporteProveedorLoteDto> detalle)
        => Hoja(wb, nombre, detalle,
            ("Fecha", x => x.FechaReciba), ("Año", x => x.Anio), ("Semana", x => x.SemanaAnual), ("Estación", x => x.EstacionId),
            ("Lote", x => x.FolioLote), ("Código", x => x.CodigoProveedor), ("Proveedor", x => x.NombreCompleto),
            ("Tipo de mango", x => x.TipoMango), ("Tarimas", x => x.TarimasTotal), ("Cajas", x => x.CajasTotal),
            ("Kg recibidos", x => x.KgReciba), ("Kg rezaga 1", x => x.KgRezaga1), ("Kg rezaga 2", x => x.KgRezaga2),
            ("Kg salidas", x => x.KgSalidas), ("Kg exportación estimada", x => x.KgExportacionEstimada),
            ("Kg/caja", x => x.KgPromCaja), ("Rendimiento %", x => x.RendimientoPct));

    /// <summary>
    /// Headers go in row 1 in bold, in the order the columns are given. Item f goes in row f + 2,
    /// so the first item is on row 2. An empty list yields a sheet with only the header row. Each
    /// Valor function is called once per cell, and its boxed result is typed through FromObject.
    /// </summary>
    private static void Hoja<T>(XLWorkbook wb, string nombre, IReadOnlyList<T> filas, params (string Titulo, Func<T, object> Valor)[] columnas)
    {
        var ws = wb.Worksheets.Add(nombre);
        for (var c = 0; c < columnas.Length; c++)
        {
            ws.Cell(1, c + 1).Value = columnas[c].Titulo;
            ws.Cell(1, c + 1).Style.Font.Bold = true;
        }
        for (var f = 0; f < filas.Count; f++)
            for (var c = 0; c < columnas.Length; c++)
                ws.Cell(f + 2, c + 1).Value = XLCellValue.FromObject(columnas[c].Valor(filas[f]));
        ws.Columns().AdjustToContents();
    }
}
