/*
 * Builds a landscape PDF report for one supplier entirely in memory and writes it to disk.
 * ExportarAsync lays out a title block, two rows of five summary cards, a yield box and a
 * lot-by-lot table, flowing onto extra pages as space runs out. SimplePdfPage collects raw
 * content-stream operators for text and rectangles. SimplePdf numbers the objects and writes the
 * page tree, cross-reference table and trailer. Coordinates are PDF points measured up from the
 * bottom-left corner, so the layout moves down the page by subtracting from y, and every drawing
 * call must precede Build.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using SistemaPesaje.Application.Reports.Dtos;

namespace SistemaPesaje.ViewModels.Expediente;

internal static class ExpedienteProveedorPdfExporter
{
    public static async Task ExportarAsync(
        string path,
        ReporteExpedienteProveedorResumenDto resumen,
        IReadOnlyList<ReporteExpedienteProveedorLoteDto> detalle,
        string periodo,
        decimal rendimientoGlobal,
        string evaluacion,
        string evaluacionDetalle)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var pdf = new SimplePdf();
        var page = pdf.AddPage();
        // 552 leaves a 60-point top margin on the 612-point-high page set by the MediaBox; each
        // section below subtracts its own height from y.
        var y = 552;

        page.Text(36, y, "ZalvoTec", 18, bold: true);
        page.Text(36, y - 22, "Expediente ejecutivo de proveedor", 14, bold: true);
        page.Text(36, y - 40, $"Periodo: {periodo}", 9);
        page.Text(36, y - 56, $"Proveedor: {resumen.CodigoProveedor} - {resumen.NombreCompleto}", 10, bold: true);
        page.Text(650, y, $"Version: {AppVersion}", 8);
        y -= 86;

        // Cards are 132 wide and start 142 apart, at x = 36, 178, 320, 462 and 604, so the last
        // one ends at 736, the same right edge as the 700-wide boxes that start at 36.
        Card(page, 36, y, 132, "Lotes", resumen.TotalLotes.ToString("N0"));
        Card(page, 178, y, 132, "Kg recibidos", resumen.KgReciba.ToString("N2"));
        Card(page, 320, y, 132, "Rezaga", resumen.KgRezagaTotal.ToString("N2"));
        Card(page, 462, y, 132, "Exp. estimada", resumen.KgExportacionEstimada.ToString("N2"));
        Card(page, 604, y, 132, "Kg/caja", resumen.KgPromCaja.ToString("N2"));
        y -= 76;

        Card(page, 36, y, 132, "Tarimas", resumen.TarimasTotal.ToString("N0"));
        Card(page, 178, y, 132, "Cajas fruta", resumen.CajasTotal.ToString("N0"));
        Card(page, 320, y, 132, "Caja entregada", resumen.CajaVaciaEntregada.ToString("N0"));
        Card(page, 462, y, 132, "Caja recibida", resumen.CajaRecibida.ToString("N0"));
        Card(page, 604, y, 132, "Deshidratacion", resumen.KgDeshidratacionEstimada.ToString("N2"));
        y -= 88;

        page.Rect(36, y - 18, 700, 64);
        page.Text(52, y + 26, "Rendimiento general", 10, bold: true);
        page.Text(52, y - 4, $"{resumen.RendimientoGeneral:N2}%", 28, bold: true);
        page.Text(210, y + 22, $"Evaluacion: {evaluacion}", 13, bold: true);
        page.Text(210, y + 2, $"Promedio global del periodo: {rendimientoGlobal:N2}%", 9);
        page.Text(210, y - 14, evaluacionDetalle, 8);
        y -= 58;

        page.Text(36, y, "Detalle lote por lote", 11, bold: true);
        y -= 18;
        Header(page, y);
        y -= 16;

        // On the first page the table's first row lands at y = 210, and the y < 48 test breaks the
        // page after 11 rows. Later pages start rows at 512, so the 16-row limit ends them at y =
        // 272.
        const int rowsPerPage = 16;
        var rows = 0;
        foreach (var item in detalle)
        {
            if (rows == rowsPerPage || y < 48)
            {
                page = pdf.AddPage();
                y = 552;
                page.Text(36, y, $"Expediente proveedor: {resumen.CodigoProveedor} - {resumen.NombreCompleto}", 11, bold: true);
                y -= 24;
                Header(page, y);
                y -= 16;
                rows = 0;
            }

            Row(page, y, item);
            y -= 16;
            rows++;
        }

        // With no lots, the notice takes the slot of the first row, just under the header on the
        // first page.
        if (detalle.Count == 0)
        {
            page.Text(36, y, "No hay lotes registrados para este proveedor en el periodo seleccionado.", 9);
        }

        // Serialization runs synchronously, and only the file write is awaited.
        await File.WriteAllBytesAsync(path, pdf.Build());
    }

    private static string AppVersion => typeof(ExpedienteProveedorPdfExporter).Assembly.GetName().Version?.ToString(3) ?? "1.5.4";

    /// <summary>
    /// The frame spans from y - 42 to y + 10, with the title near its top and the larger value 28
    /// points lower.
    /// </summary>
    private static void Card(SimplePdfPage page, double x, double y, double w, string title, string value)
    {
        page.Rect(x, y - 42, w, 52);
        page.Text(x + 10, y - 4, title, 8);
        page.Text(x + 10, y - 28, value, 15, bold: true);
    }

    private static void Header(SimplePdfPage page, double y)
    {
        page.Rect(36, y - 12, 700, 18);
        page.Text(42, y - 6, "Lote", 7, bold: true);
        page.Text(104, y - 6, "Fecha", 7, bold: true);
        page.Text(154, y - 6, "Mango", 7, bold: true);
        page.Text(224, y - 6, "Tar", 7, bold: true);
        page.Text(254, y - 6, "Cajas", 7, bold: true);
        page.Text(300, y - 6, "Kg reciba", 7, bold: true);
        page.Text(362, y - 6, "Rezaga", 7, bold: true);
        page.Text(424, y - 6, "Exp est", 7, bold: true);
        page.Text(486, y - 6, "Rend", 7, bold: true);
        page.Text(536, y - 6, "Deshid", 7, bold: true);
        page.Text(598, y - 6, "Embarques", 7, bold: true);
    }

    private static void Row(SimplePdfPage page, double y, ReporteExpedienteProveedorLoteDto item)
    {
        // Free-text cells are cut to a character count so they don't run into the next column.
        // Numbers use the current culture's N formats.
        page.Text(42, y, Cut(item.FolioLote, 10), 7);
        page.Text(104, y, item.FechaReciba.ToString("dd/MM/yy"), 7);
        page.Text(154, y, Cut(item.TipoMango, 13), 7);
        page.Text(224, y, item.TarimasTotal.ToString("N0"), 7);
        page.Text(254, y, item.CajasTotal.ToString("N0"), 7);
        page.Text(300, y, item.KgReciba.ToString("N1"), 7);
        page.Text(362, y, item.KgRezagaTotal.ToString("N1"), 7);
        page.Text(424, y, item.KgExportacionEstimada.ToString("N1"), 7);
        page.Text(486, y, item.RendimientoPct.ToString("N1") + "%", 7);
        page.Text(536, y, item.KgDeshidratacionEstimada.ToString("N1"), 7);
        page.Text(598, y, Cut(item.Embarques, 27), 7);
    }

    /// <summary>
    /// Null becomes empty, and the text is trimmed before cutting, so "  ABCDEFGHIJKL " with max 10
    /// yields "ABCDEFGHIJ".
    /// </summary>
    private static string Cut(string? text, int max)
    {
        text = (text ?? "").Trim();
        return text.Length <= max ? text : text[..max];
    }

    private sealed class SimplePdf
    {
        private readonly List<SimplePdfPage> _pages = new();

        public SimplePdfPage AddPage()
        {
            var page = new SimplePdfPage();
            _pages.Add(page);
            return page;
        }

        public byte[] Build()
        {
            var objects = new List<string>();
            var kids = new StringBuilder();
            // Object numbers are fixed: 1 is the catalog, 2 the page tree (a placeholder until the
            // page count is known), and 3 and 4 the regular and bold fonts referenced as F1 and
            // F2.
            objects.Add("<< /Type /Catalog /Pages 2 0 R >>");
            objects.Add("");
            objects.Add("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>");
            objects.Add("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold >>");
            var firstPageObjectNumber = objects.Count + 1;

            for (var i = 0; i < _pages.Count; i++)
            {
                // Each page takes two consecutive objects, its page dictionary and then its
                // content stream, so page i is object 5 + 2i. For example, the third page (i = 2)
                // is object 9 and its stream is 10.
                var pageObj = firstPageObjectNumber + (i * 2);
                var contentObj = pageObj + 1;
                kids.Append(CultureInfo.InvariantCulture, $"{pageObj} 0 R ");
                objects.Add(FormattableString.Invariant($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 792 612] /Resources << /Font << /F1 3 0 R /F2 4 0 R >> >> /Contents {contentObj} 0 R >>"));
                var content = _pages[i].Build();
                // Content holds only ASCII, since Escape drops anything above 127 and numbers use
                // the invariant culture, so the ASCII byte count is the exact stream length.
                objects.Add(FormattableString.Invariant($"<< /Length {Encoding.ASCII.GetByteCount(content)} >>\nstream\n{content}\nendstream"));
            }

            objects[1] = $"<< /Type /Pages /Kids [{kids}] /Count {_pages.Count} >>";
            var builder = new StringBuilder();
            // The leading 0 stands for object 0 so offsets[i] lines up with object i; the xref
            // loop skips it because entry 0 is written as the free-list head.
            var offsets = new List<int> { 0 };
            builder.Append("%PDF-1.4\n");
            for (var i = 0; i < objects.Count; i++)
            {
                // Measured before appending, so each offset points at the start of that object's
                // "n 0 obj" line.
                offsets.Add(Encoding.ASCII.GetByteCount(builder.ToString()));
                builder.Append(CultureInfo.InvariantCulture, $"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
            }

            var xref = Encoding.ASCII.GetByteCount(builder.ToString());
            // The section lists objects.Count + 1 entries, counting the free entry 0. Each entry
            // line is exactly 20 bytes long.
            builder.Append(CultureInfo.InvariantCulture, $"xref\n0 {objects.Count + 1}\n");
            builder.Append("0000000000 65535 f \n");
            for (var i = 1; i < offsets.Count; i++)
            {
                builder.Append(CultureInfo.InvariantCulture, $"{offsets[i]:0000000000} 00000 n \n");
            }

            // /Size repeats the xref entry count, and startxref gives the byte offset measured
            // just before "xref" was written.
            builder.Append(CultureInfo.InvariantCulture, $"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF");
            return Encoding.ASCII.GetBytes(builder.ToString());
        }
    }

    private sealed class SimplePdfPage
    {
        private readonly StringBuilder _content = new();

        public void Text(double x, double y, string text, int size, bool bold = false)
        {
            var font = bold ? "F2" : "F1";
            // Each call is a self-contained BT…ET text object placed absolutely with Td.
            // Coordinates print with up to two decimals in the invariant culture, so 52.5 gives
            // "52.5" and 36 gives "36".
            _content.Append(CultureInfo.InvariantCulture, $"BT /{font} {size} Tf {x:0.##} {y:0.##} Td ({Escape(text)}) Tj ET\n");
        }

        public void Rect(double x, double y, double w, double h)
        {
            // "re S" strokes only the rectangle's outline; nothing is filled.
            _content.Append(CultureInfo.InvariantCulture, $"{x:0.##} {y:0.##} {w:0.##} {h:0.##} re S\n");
        }

        public string Build() => _content.ToString();

        private static string Escape(string text)
        {
            // Backslashes are escaped first so the backslashes added before parentheses aren't
            // doubled again.
            return RemoveDiacritics(text ?? "")
                .Replace("\\", "\\\\", StringComparison.Ordinal)
                .Replace("(", "\\(", StringComparison.Ordinal)
                .Replace(")", "\\)", StringComparison.Ordinal);
        }

        private static string RemoveDiacritics(string text)
        {
            // FormD splits an accented letter into its base letter plus a combining mark, for
            // example "é" into "e" and U+0301. The mark is dropped and the base kept, while
            // characters with no ASCII base are dropped entirely.
            var normalized = text.Normalize(NormalizationForm.FormD);
            var sb = new StringBuilder();
            foreach (var ch in normalized)
            {
                if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark && ch <= 127)
                {
                    sb.Append(ch);
                }
            }
            return sb.ToString();
        }
    }
}
